/*
 * Static helpers shared by the library. Tracing sends messages to one of three sinks chosen by a
 * process-wide setting. AR version strings are mapped to one profiler format flag, and dotted
 * module versions are compared part by part as numbers. Numbers are byte-reversed, and strings are
 * converted through one fixed Latin-1 encoding. The setting starts at Trace, and only
 * DefineOutputLocation changes it, to Logger, so call that before tracing if log output is wanted.
 */
using System;
using System.Diagnostics;
using System.Text;
using VALVINOR.AN.BRModules;

namespace VALVINOR.AN.Diagnostics
{
  /// <summary>
  /// Shared helpers of the library: tracing, AR version features, module version comparison, byte swapping and string conversion.
  /// </summary>
  public static class Statics
  {
    #region Enums

    public enum OutputLocation
    {
      None,    // Debug output only
      Trace,   // System.Diagnostics.Trace
      Logger   // VALVINOR.Core logger (log file and Trace)
    }

    /// <summary>
    /// Although declared as flags, GetARVersionFeatures returns exactly one of these values or
    /// None, never a combination.
    /// </summary>
    [Flags]
    public enum AutomationRuntimeFeatures
    {
      None = 0,
      ProfilerVersion2000 = 0x0001,
      ProfilerVersion3000 = 0x0002,
      ProfilerVersion4000 = 0x0004,
      ProfilerVersion4001 = 0x0008,
      ProfilerVersion4002 = 0x0010
    }

    #endregion

    #region Members

    private const string LoggerName = "VALVINOR.AN.Diagnostics";
    /// <summary>
    /// The default used by the one-argument tracing methods; no member switches it back to Trace or
    /// None once DefineOutputLocation has run.
    /// </summary>
    private static OutputLocation outputLocation = OutputLocation.Trace;
    /// <summary>
    /// Latin-1 gives one byte per character, so the byte array is as long as the string.
    /// </summary>
    private static readonly Encoding stringEncoding = Encoding.GetEncoding("iso-8859-1");

    #endregion

    #region Tracing

    public static void DefineOutputLocation()
    {
      outputLocation = OutputLocation.Logger;
    }

    public static void TraceException(Exception pException)
    {
      TraceException(pException, outputLocation);
    }

    public static void TraceException(Exception pException, OutputLocation pLocation)
    {
      // A null exception is dropped without any output.
      if (pException == null)
        return;

      Write("Exception: " + pException, pLocation);
    }

    public static void TraceError(string pMessage)
    {
      Write(pMessage, outputLocation);
    }

    private static void Write(string pMessage, OutputLocation pLocation)
    {
      switch (pLocation)
      {
        case OutputLocation.Logger:
          // Every message goes to the logger at Error level, whatever its content.
          VALVINOR.Core.Logger.GetLogger(LoggerName).Write(pMessage, VALVINOR.Core.LoggingType.Error);
          break;

        case OutputLocation.Trace:
          Trace.WriteLine(pMessage, LoggerName);
          break;

        // Reached for None and for any value outside the enum.
        default:
          Debug.WriteLine(pMessage, LoggerName);
          break;
      }
    }

    #endregion

    #region Versions

    /// <summary>
    /// The profiler format an AR version writes: 2.60 → 2.00.0, 2.70 → 3.00.0, 2.85 → 4.00.0 (SGC: 4.00.1), 3.00 → 4.00.2.
    /// </summary>
    public static AutomationRuntimeFeatures GetARVersionFeatures(string pARVersion, TargetType pTargetType)
    {
      if (string.IsNullOrEmpty(pARVersion))
        return AutomationRuntimeFeatures.None;

      // A version without a dot that is longer than two characters gets a dot after its second
      // character, e.g. "0300" becomes "03.00".
      if (pARVersion.IndexOf('.') < 0 && pARVersion.Length > 2)
        pARVersion = pARVersion.Insert(2, ".");

      ARVersion version = new ARVersion(pARVersion);
      // Major 2 and Minor 85 give 285, so each threshold below compares one integer.
      int number = version.Major * 100 + version.Minor;
      // Thresholds are tested from the highest down, so the first match wins: 285 gives 4001 on
      // SGC and 4000 elsewhere, and anything under 260 gives None.
      if (number >= 300)
        return AutomationRuntimeFeatures.ProfilerVersion4002;
      if (number >= 285)
        return (pTargetType == TargetType.SGC) ? AutomationRuntimeFeatures.ProfilerVersion4001 : AutomationRuntimeFeatures.ProfilerVersion4000;
      if (number >= 270)
        return AutomationRuntimeFeatures.ProfilerVersion3000;
      if (number >= 260)
        return AutomationRuntimeFeatures.ProfilerVersion2000;
      return AutomationRuntimeFeatures.None;
    }

    /// <summary>
    /// Compares two module versions "M.mm.p": &lt;0, 0 or &gt;0.
    /// </summary>
    public static int CompareModuleVersions(string pVersion1, string pVersion2)
    {
      string[] parts1 = (pVersion1 ?? string.Empty).Split('.');
      string[] parts2 = (pVersion2 ?? string.Empty).Split('.');
      // The loop runs to the longer part count and missing parts count as 0, so "1.2" equals
      // "1.2.0".
      for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
      {
        int value1 = 0, value2 = 0;
        if (i < parts1.Length)
          int.TryParse(parts1[i], out value1);
        if (i < parts2.Length)
          int.TryParse(parts2[i], out value2);
        // The first differing part decides, numerically: "4.10.0" against "4.9.5" is positive
        // because 10 > 9.
        if (value1 != value2)
          return value1.CompareTo(value2);
      }
      return 0;
    }

    #endregion

    #region Byte swapping

    public static short SwapShort(short pValue)
    {
      return (short)SwapUShort((ushort)pValue);
    }

    public static ushort SwapUShort(ushort pValue)
    {
      // The shift works on an int, and the cast drops the bits above 16, so 0x1234 becomes 0x3412.
      return (ushort)((pValue >> 8) | (pValue << 8));
    }

    public static int SwapInt(int pValue)
    {
      return (int)SwapUInt((uint)pValue);
    }

    public static uint SwapUInt(uint pValue)
    {
      // The masks keep the two middle bytes in place, so 0x12345678 becomes 0x78563412.
      return (pValue >> 24) | ((pValue >> 8) & 0x0000FF00) | ((pValue << 8) & 0x00FF0000) | (pValue << 24);
    }

    public static float SwapFloat(float pValue)
    {
      byte[] bytes = BitConverter.GetBytes(pValue);
      // Reversing all bytes swaps the byte order regardless of the host's endianness.
      Array.Reverse(bytes);
      return BitConverter.ToSingle(bytes, 0);
    }

    public static double SwapDouble(double pValue)
    {
      byte[] bytes = BitConverter.GetBytes(pValue);
      Array.Reverse(bytes);
      return BitConverter.ToDouble(bytes, 0);
    }

    #endregion

    #region Strings

    /// <summary>
    /// Single-byte (Latin-1) bytes of the string, without terminator.
    /// </summary>
    public static byte[] ConvertStringToByteArray(string pValue)
    {
      // Null and empty both give an empty array.
      if (string.IsNullOrEmpty(pValue))
        return new byte[0];
      return stringEncoding.GetBytes(pValue);
    }

    /// <summary>
    /// The string of the first pLength bytes, without trailing NUL characters.
    /// </summary>
    public static string ConvertByteArrayToString(byte[] pBuffer, int pLength)
    {
      if (pBuffer == null || pLength <= 0)
        return string.Empty;
      // The length is clamped to the buffer, so a larger pLength does not throw; only trailing
      // NULs go, so "AB\0\0" gives "AB".
      return stringEncoding.GetString(pBuffer, 0, Math.Min(pLength, pBuffer.Length)).TrimEnd('\0');
    }

    #endregion
  }
}
