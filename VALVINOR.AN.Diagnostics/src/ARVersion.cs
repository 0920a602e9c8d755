/*
 * Parses an Automation Runtime version string leniently into a letter, major and minor. The < and
 * > operators build directly on CompareTo.
 */
using System;
using System.Text.RegularExpressions;

namespace VALVINOR.AN.Diagnostics
{
  /// <summary>
  /// An Automation Runtime version "&lt;release letter&gt;&lt;major&gt;.&lt;minor&gt;", e.g. "A4.08", "V2.60", "B04.45".
  /// Ordered by major, minor and then the release letter.
  /// </summary>
  internal class ARVersion : IComparable<ARVersion>
  {
    /// <summary>
    /// Both the letter and the minor part are optional, and only the start of the string has to
    /// match, so "V2.60 SP" parses and the trailing text is ignored.
    /// </summary>
    private static readonly Regex versionPattern = new Regex(@"^\s*([A-Za-z]*)\s*(\d+)(?:\.(\d+))?");

    #region Properties

    public char Release
    {
      get;
      private set;
    }

    public int Major
    {
      get;
      private set;
    }

    public int Minor
    {
      get;
      private set;
    }

    #endregion

    #region Constructors

    public ARVersion(string pVersion)
    {
      Match match = versionPattern.Match(pVersion ?? string.Empty);
      // When there is no match, such as null or "abc", every property keeps its default: release
      // '\0', major 0, minor 0.
      if (!match.Success)
        return;

      // For example, "a4.8" gives release 'A', major 4 and minor 8, which prints as "A4.08"; a
      // missing letter becomes a space, which ToString trims.
      this.Release = (match.Groups[1].Value.Length > 0) ? char.ToUpperInvariant(match.Groups[1].Value[0]) : ' ';
      this.Major = int.Parse(match.Groups[2].Value);
      this.Minor = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
    }

    #endregion

    #region Methods

    public int CompareTo(ARVersion pOther)
    {
      if (ReferenceEquals(pOther, null))
        return 1;
      if (this.Major != pOther.Major)
        return this.Major.CompareTo(pOther.Major);
      if (this.Minor != pOther.Minor)
        return this.Minor.CompareTo(pOther.Minor);
      return this.Release.CompareTo(pOther.Release);
    }

    public static bool operator <(ARVersion pLeft, ARVersion pRight)
    {
      return pLeft.CompareTo(pRight) < 0;
    }

    public static bool operator >(ARVersion pLeft, ARVersion pRight)
    {
      return pLeft.CompareTo(pRight) > 0;
    }

    public override string ToString()
    {
      return string.Format("{0}{1}.{2:00}", this.Release, this.Major, this.Minor).Trim();
    }

    #endregion
  }
}
