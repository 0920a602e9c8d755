using System.Globalization;
using System.Resources;

namespace VALVINOR.AN.Diagnostics.Properties
{
  /// <summary>
  /// Strongly typed access to ProfilerResources.resx (embedded as VALVINOR.AN.Diagnostics.Properties.ProfilerResources.resources).
  /// </summary>
  internal class ProfilerResources
  {
    private static ResourceManager resourceManager;

    internal static ResourceManager ResourceManager
    {
      get
      {
        if (resourceManager == null)
        {
          resourceManager = new ResourceManager("VALVINOR.AN.Diagnostics.Properties.ProfilerResources", typeof(ProfilerResources).Assembly);
        }
        return resourceManager;
      }
    }

    internal static CultureInfo Culture
    {
      get;
      set;
    }

    internal static string ErrorNoBrModule
    {
      get { return ResourceManager.GetString("ErrorNoBrModule", Culture); }
    }

    internal static string ErrorNoProfilerConfigurationModule
    {
      get { return ResourceManager.GetString("ErrorNoProfilerConfigurationModule", Culture); }
    }

    internal static string ErrorNoValidDataInModule
    {
      get { return ResourceManager.GetString("ErrorNoValidDataInModule", Culture); }
    }

    internal static string ErrorReadingInProgress
    {
      get { return ResourceManager.GetString("ErrorReadingInProgress", Culture); }
    }

    internal static string ErrorReadingXMLFile
    {
      get { return ResourceManager.GetString("ErrorReadingXMLFile", Culture); }
    }

    internal static string ErrorVersionNotSupported
    {
      get { return ResourceManager.GetString("ErrorVersionNotSupported", Culture); }
    }

    internal static string ErrorWritingInProgress
    {
      get { return ResourceManager.GetString("ErrorWritingInProgress", Culture); }
    }

    internal static string ErrorWrongFileExtention
    {
      get { return ResourceManager.GetString("ErrorWrongFileExtention", Culture); }
    }
  }
}
