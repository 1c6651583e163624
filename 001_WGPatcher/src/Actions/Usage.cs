/*
 * Prints help: Apply shows the Help lines of the action named in args[0], and Help lists every key
 * in Program.Actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WGPatcher.Actions
{
    public class Usage : Action
    {
        public Usage() : base(1) {  }

        public override void Apply(string[] args)
        {
            // The dictionary lookup is case-sensitive, so an unknown or differently cased name
            // only prints a message.
            if (!Program.Actions.ContainsKey(args[0]))
            {
                Console.WriteLine("Unknown action {0}", args[0]);
                return;
            }
            Program.PrintHelp(Program.Actions[args[0]].Help());
        }

        public override IList<string> Help()
        {
            List<string> help = new List<string>();
            help.Add("Usage: WGPatcher.exe action");
            help.Add("action can be any of the following:");
            var builder = new StringBuilder("  ");
            foreach (var k in Program.Actions)
            {
                builder.Append(k.Key);
                builder.Append(" ");
            }
            help.Add(builder.ToString());
            help.Add("For more information, use WGPatcher.exe help action");
            return help;
        }
    }
}
