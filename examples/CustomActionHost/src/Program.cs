// The host's part of Windows Installer, no more: builds a session (stubs/WindowsInstaller) from the command
// line, fills its Binary table from files, calls one [CustomAction] method as msiexec would (an exception
// counts as Failure), and prints the log lines, the result, the modes set and the properties the action changed.
// Usage: mono CustomActionHost.exe <custom-action dll> <Class.Method> [Name=Value ...] [--binary Name=file ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActionHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CustomActionHost.exe <custom-action dll> <Class.Method> [Name=Value ...] [--binary Name=file ...]");
                return 2;
            }
            var properties = new Dictionary<string, string>();
            var binary = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++)
            {
                bool isBinary = args[i] == "--binary" && i + 1 < args.Length;
                string pair = isBinary ? args[++i] : args[i];
                int eq = pair.IndexOf('=');
                (isBinary ? binary : properties)[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }

            Session session = new Session(properties);
            foreach (var row in binary)
            {
                session.Database.Binary[row.Key] = File.ReadAllBytes(row.Value);
            }

            ActionResult result = Invoke(Assembly.LoadFrom(args[0]), args[1], session);

            foreach (string line in session.LogLines)
            {
                Console.WriteLine("log: " + line);
            }
            Console.WriteLine("result: " + result + " (" + (int)result + ")");
            foreach (var mode in session.Modes)
            {
                Console.WriteLine("mode: " + mode.Key + "=" + mode.Value);
            }
            foreach (var property in session.Properties.Where(p => !properties.ContainsKey(p.Key) || properties[p.Key] != p.Value))
            {
                Console.WriteLine("property: " + property.Key + "=" + property.Value);
            }
            return result == ActionResult.Success ? 0 : 1;
        }

        /// <summary>Calls the [CustomAction] method "Class.Method"; an exception counts as Failure, as with the real host.</summary>
        public static ActionResult Invoke(Assembly assembly, string entry, Session session)
        {
            int dot = entry.LastIndexOf('.');
            Type type = assembly.GetTypes().First(t => t.FullName == entry.Substring(0, dot) || t.Name == entry.Substring(0, dot));
            MethodInfo method = type.GetMethod(entry.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static);
            if (method == null || !method.IsDefined(typeof(CustomActionAttribute), false))
            {
                throw new ArgumentException("No [CustomAction] method " + entry);
            }
            try
            {
                return (ActionResult)method.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException e)
            {
                session.Log("Custom action " + entry + " threw: " + e.InnerException);
                return ActionResult.Failure;
            }
        }
    }
}
