// The example program: runs the example host once for a span of game time (first argument, seconds; default 120).
using System;
using System.Globalization;

namespace ObnoTec.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = 120f;
            if (args.Length > 0 && !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                Console.Error.WriteLine("usage: Example [game seconds to run, default 120]");
                return 2;
            }
            using (ExampleHost host = ExampleHost.StartAll())
            {
                host.RunWithStatus(seconds);
                host.EndSession();
            }
            return 0;
        }
    }
}
