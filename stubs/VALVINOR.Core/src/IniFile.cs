// Stand-in for the maker's core library VALVINOR.Core (not to be had outside the maker): IniFile reads INI
// files for real, as Windows' GetPrivateProfileInt does (implemented managed in VALVINOR.Core.Interop).
using VALVINOR.Core.Interop;

namespace VALVINOR.Core
{
    public static class IniFile
    {
        /// <summary>The integer value of [section] key in file, else defaultValue (as GetPrivateProfileInt: unsigned).</summary>
        public static uint GetIntValue(string file, string section, string key, int defaultValue)
        {
            return Kernel32.GetPrivateProfileInt(section, key, defaultValue, file);
        }
    }
}

namespace VALVINOR.Core.Interop
{
    using System;
    using System.IO;

    /// <summary>Managed form of the Windows profile API the core library wraps.</summary>
    public static class Kernel32
    {
        public static uint GetPrivateProfileInt(string section, string key, int defaultValue, string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return unchecked((uint)defaultValue);

            bool inSection = false;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (!inSection || equals <= 0 || !string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    continue;

                string value = line.Substring(equals + 1).Trim();
                int length = 0;
                while (length < value.Length && (char.IsDigit(value[length]) || (length == 0 && value[0] == '-')))
                    length++;
                int result;
                return int.TryParse(value.Substring(0, length), out result) ? unchecked((uint)result) : 0;
            }
            return unchecked((uint)defaultValue);
        }
    }
}
