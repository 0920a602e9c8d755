// Host part of the bootstrapper example: what setup.exe (the Burn engine) does around the managed BA.
// The Burn engine itself is a native Windows program; stubs/BurnEngine stands in for it (see the top of
// BurnStandIn.cs for the bundle and state file formats).
//   mono BurnHost.exe <bundle.xml> <state file> [/help /quiet /passive /modify /repair /uninstall /norestart ...]
// builds the Command from the switches, creates the BA of this folder (BootstrapperCore.config names it) through
// the real BootstrapperApplicationFactory with the stand-in engine, runs it until it quits, prints the engine log
// and the exit code, and exits with that code.
using System;
using System.Linq;
using BurnEngine;

namespace BurnHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono BurnHost.exe <bundle.xml> <state file> [setup.exe switches]");
                return 87;
            }
            string commandLine = string.Join(" ", args.Skip(2).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            var engine = new BurnStandIn(args[0], args[1], commandLine);
            int exitCode;
            try
            {
                exitCode = engine.Run(AppDomain.CurrentDomain.BaseDirectory);
            }
            finally
            {
                foreach (string line in engine.LogLines) Console.WriteLine(line);
            }
            Console.WriteLine("Exit code: {0} (0x{0:x})", exitCode);
            return exitCode;
        }
    }
}
