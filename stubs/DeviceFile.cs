// Device-state file shared by the device stand-ins in stubs/ (cameras, PLCs): it stands for the devices
// that are not attached to this machine. The environment variable STUB_DEVICE_FILE names a text file of
// key=value lines; no file means no device. Stand-ins read it each time they are polled and write back
// what the program writes, so a tester changes a signal by editing the file while the program runs.
// Each project links this one file (<Compile Include="../DeviceFile.cs" />); each stand-in lists its keys at its top.
using System;
using System.Collections.Generic;
using System.IO;

namespace StubDevices
{
    internal static class DeviceFile
    {
        static readonly object sync = new object();

        public static string Path { get { return Environment.GetEnvironmentVariable("STUB_DEVICE_FILE"); } }

        public static bool Exists { get { return !string.IsNullOrEmpty(Path) && File.Exists(Path); } }

        public static Dictionary<string, string> ReadAll()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            lock (sync)
            {
                if (!Exists) return values;
                foreach (string line in Lines())
                {
                    int i = line.IndexOf('=');
                    if (i > 0 && !line.TrimStart().StartsWith("#")) values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            return values;
        }

        // Opened so that the tester's editor, the other stand-ins and the replace in Set are never refused.
        static string[] Lines()
        {
            using (var reader = new StreamReader(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd().TrimEnd('\r', '\n').Split('\n');
            }
        }

        /// <summary>The value of key, or null when there is no file or no such key.</summary>
        public static string Get(string key)
        {
            string value;
            return ReadAll().TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Writes key=value into the file (replacing the key's line, else appending); no file, no write.</summary>
        public static void Set(string key, string value)
        {
            lock (sync)
            {
                if (!Exists) return;
                var lines = new List<string>(Lines());
                int at = lines.FindIndex(l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                if (at >= 0) lines[at] = key + "=" + value; else lines.Add(key + "=" + value);
                // a whole new file in place of the old, so that a reader never sees half of it
                File.WriteAllLines(Path + ".new", lines);
                File.Replace(Path + ".new", Path, null);
            }
        }
    }
}
