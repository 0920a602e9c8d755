// The one short example of VALVINOR.AN.Diagnostics:
//   DiagnosticsExample.exe profiler <file.br|.pc|.xpc> <outdir>   loads a profiler configuration, prints its
//                                                                sections, saves it as .xpc and .pc into outdir
//   DiagnosticsExample.exe online ...                             see OnlineDemo.cs
// The library joins Windows paths with '\\': run it under Mono with MONO_IOMAP=all.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using VALVINOR.AN.Diagnostics;
using VALVINOR.AN.Diagnostics.Helpers;

namespace DiagnosticsExample
{
    /// <summary>
    /// The exit codes are 0 for success, 1 for any failure and 2 for wrong arguments.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // "online" is checked first and accepts any number of arguments; its exit code is
            // always 0.
            if (args.Length > 0 && args[0] == "online")
            {
                OnlineDemo.Run(args);
                return 0;
            }
            if (args.Length == 3 && args[0] == "profiler")
            {
                return RunProfiler(args[1], args[2]);
            }
            Console.WriteLine("usage: DiagnosticsExample.exe profiler <file.br|.pc|.xpc> <outdir>");
            Console.WriteLine("       DiagnosticsExample.exe online ...");
            return 2;
        }

        private static int RunProfiler(string file, string outDir)
        {
            // The configuration XML must lie beside the executable; it also feeds the section list
            // that is printed below.
            string configuration = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProfilerConfiguration.xml");
            var module = new Profiler.DefinitionModule(configuration);
            var finished = new ManualResetEvent(false);
            int mainThread = Thread.CurrentThread.ManagedThreadId;
            bool ok = false;

            module.FileError += (s, e) =>
            {
                Console.WriteLine("error ({0}): {1}: {2}", e.Position, e.FilePath, e.ProgressText);
                // An error on the calling thread means the load or save was refused synchronously,
                // so this handler ends the wait itself; errors from another thread are only
                // printed, and FileRead or FileWritten is relied on to end the wait.
                if (Thread.CurrentThread.ManagedThreadId == mainThread) { ok = false; finished.Set(); } // refused before the worker started
            };
            module.FileReadingProgress += (s, e) => { if (e.Position % 25 == 0) Console.WriteLine("reading {0}%", e.Position); };
            module.FileWriteProgress += (s, e) => { if (e.Position % 25 == 0) Console.WriteLine("writing {0}%", e.Position); };
            // The captured ok is shared with Run; an operation counts as successful only if its
            // completion reports Position 100.
            module.FileRead += (s, e) => { ok = e.Position == 100; Console.WriteLine("read {0}: {1}", e.FilePath, ok ? "ok" : "failed"); finished.Set(); };
            module.FileWritten += (s, e) => { ok = e.Position == 100; Console.WriteLine("written {0}: {1}", e.FilePath, ok ? "ok" : "failed"); finished.Set(); };

            if (!File.Exists(file))
            {
                Console.WriteLine("no such file: " + file);
                return 1;
            }
            if (!Run(() => module.LoadFile(file), finished, ref ok))
                return 1;

            Console.WriteLine("profiler version {0}, system generation {1}", module.Version, module.SystemGeneration);
            // Sections are listed in the order of the configuration's "Configuration" module for
            // the loaded version; a section the module has no records for is skipped.
            SectionList sections = new IntelliBinReaderWriter(configuration, module.Version).Modules["Configuration"];
            foreach (string name in sections.Keys)
            {
                Console.WriteLine("[{0}] (module section {1})", name, sections[name].SectionNumber);
                RecordList records = module[name];
                if (records == null)
                    continue;
                // Ids are sorted as strings, so "10" comes before "2".
                var ids = new ArrayList(records.Keys);
                ids.Sort();
                foreach (string id in ids)
                    Console.WriteLine("  {0} = {1}", id, Text(records[id]));
            }

            string baseName = Path.GetFileNameWithoutExtension(file);
            // The .xpc file is saved before the .pc file, and the first failure stops the run with
            // exit code 1.
            foreach (string extension in new[] { ".xpc", ".pc" })
            {
                string target = outDir.TrimEnd('/', '\\') + "\\" + baseName + extension; // the library splits the folder off at '\\'
                if (!Run(() => module.SaveFile(target), finished, ref ok))
                    return 1;
            }
            return 0;
        }

        private static bool Run(Action start, ManualResetEvent finished, ref bool ok)
        {
            // The event is reset before starting, so a Set left over from the previous step cannot
            // end this wait at once.
            finished.Reset();
            start();
            // After one minute without an answer the step fails, whatever value ok holds.
            if (!finished.WaitOne(TimeSpan.FromMinutes(1)))
            {
                Console.WriteLine("no answer");
                return false;
            }
            Thread.Sleep(100); // let the worker's last events print
            return ok;
        }

        private static string Text(object value)
        {
            // StringCollection is tested first because it is also IEnumerable; {"a","b"} prints as
            // "a b" in quotes.
            if (value is StringCollection)
            {
                var strings = new string[((StringCollection)value).Count];
                ((StringCollection)value).CopyTo(strings, 0);
                return "\"" + string.Join(" ", strings) + "\"";
            }
            // Strings are excluded because they enumerate as characters; nested collections
            // recurse, so an int[] {1, 2} prints as [1, 2].
            if (value is IEnumerable && !(value is string))
            {
                var parts = new ArrayList();
                foreach (object item in (IEnumerable)value)
                    parts.Add(Text(item));
                return "[" + string.Join(", ", (string[])parts.ToArray(typeof(string))) + "]";
            }
            // A null value gives an empty string.
            return Convert.ToString(value);
        }
    }
}
