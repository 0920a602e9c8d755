// Stand-in for the maker's module-file library VALVINOR.AN.BRModules: the module version "M.mm.p"
// ("0.00.0" … "9.99.9"); text that does not parse is Empty, which no valid version equals.
using System;
using System.Text.RegularExpressions;

namespace VALVINOR.AN.BRModules
{
    public class BRModuleVersion
    {
        private static readonly Regex pattern = new Regex(@"^\s*(\d)\.(\d{1,2})\.(\d)\s*$");
        public static readonly BRModuleVersion Empty = new BRModuleVersion(null);

        private readonly int value = -1;

        public BRModuleVersion(string version)
        {
            Match match = pattern.Match(version ?? string.Empty);
            if (match.Success)
            {
                Major = int.Parse(match.Groups[1].Value);
                Minor = int.Parse(match.Groups[2].Value);
                Patch = int.Parse(match.Groups[3].Value);
                value = Major * 1000 + Minor * 10 + Patch;
            }
        }

        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int Patch { get; private set; }

        private static int Value(BRModuleVersion version)
        {
            return ReferenceEquals(version, null) ? -1 : version.value;
        }

        public static bool operator ==(BRModuleVersion left, BRModuleVersion right) { return Value(left) == Value(right); }
        public static bool operator !=(BRModuleVersion left, BRModuleVersion right) { return Value(left) != Value(right); }
        public static bool operator >=(BRModuleVersion left, BRModuleVersion right) { return Value(left) >= Value(right); }
        public static bool operator <=(BRModuleVersion left, BRModuleVersion right) { return Value(left) <= Value(right); }

        public override bool Equals(object obj)
        {
            return (obj is BRModuleVersion) && Value((BRModuleVersion)obj) == value;
        }

        public override int GetHashCode()
        {
            return value;
        }

        public override string ToString()
        {
            return value < 0 ? string.Empty : string.Format("{0}.{1:00}.{2}", Major, Minor, Patch);
        }
    }
}
