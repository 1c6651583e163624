/*
 * Entry point that dispatches the first command-line argument to one of the Action objects in
 * Actions and passes it the remaining arguments. Main loads config.xml before dispatch. When too
 * few arguments follow the action name, it prints that action's Help instead of running it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WGPatcher
{
    public static class Program
    {
        /// <summary>
        /// apply and patch map to separate Patch instances, and help and usage map to separate
        /// Usage instances.
        /// </summary>
        internal static readonly Dictionary<string, Action> Actions = new Dictionary<string, Action>
        {
            {"apply", new WGPatcher.Actions.Patch()},         // Same thing, just better keyword
            {"diff", new WGPatcher.Actions.Diff()},           // Writes the changes between two archives
            {"dump", new WGPatcher.Actions.Dump()},
            {"index", new WGPatcher.Actions.Index()},         // Catalogs files
            {"help", new WGPatcher.Actions.Usage()},          // Simple alias
            {"patch", new WGPatcher.Actions.Patch()},
            {"usage", new WGPatcher.Actions.Usage()},         // Tells users how to use this
            {"version", new WGPatcher.Actions.Version()},     // Just displays version number and quits
        };

        public static void Main(string[] args)
        {
            // A missing or unknown action falls back to the help action's list of every key.
            if (args.Length == 0 || !Actions.ContainsKey(args[0]))
            {
                PrintHelp(Actions["help"].Help());
                return;
            }

            // Try to load configuration file
            if (!Config.Load())
            {
                Console.WriteLine("WARNING: Unable to load config.xml. Program will continue with internal defaults only!");
            }
            // For example, index C:\data gives actionName index and a restOfArgs holding only
            // C:\data.
            string actionName = args[0].ToLower();
            string[] restOfArgs = new string[args.Length-1];
            Array.Copy(args, 1, restOfArgs, 0, args.Length - 1);

            if (restOfArgs.Length < Actions[actionName].RequiredArgCount)
            {
                PrintHelp(Actions[actionName].Help());
                return;
            }

            Actions[actionName].Apply(restOfArgs);
        }

        internal static void PrintHelp(IList<string> help)
        {
            foreach (var s in help)
            {
                Console.WriteLine(s);
            }
        }
    }
}
