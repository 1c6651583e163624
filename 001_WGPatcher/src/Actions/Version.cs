/*
 * Reports the program's assembly name and version and the name of the modding library assembly.
 * Its required argument count is Int16.MaxValue, so Main only calls Apply when given 32767 or more
 * arguments; running version normally prints these Help lines instead.
 */
using moddingSuite.BL;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WGPatcher.Actions
{
    public class Version : Action
    {
        public Version() : base(Int16.MaxValue) { }

        public override void Apply(string[] args)
        {
            // s'all folks
        }

        public override IList<string> Help()
        {
            List<string> lines = new List<string>();
            lines.Add(String.Format("{0} version {1} by Lena Marsh", Assembly.GetAssembly(typeof(Program)).GetName().Name, Assembly.GetAssembly(typeof(Program)).GetName().Version));
            lines.Add(String.Format("Uses {0} version {1} by Omar Keel", Assembly.GetAssembly(typeof(EdataManager)).GetName().Name, "21-Feb-2015"));
            return lines;
        }
    }
}
