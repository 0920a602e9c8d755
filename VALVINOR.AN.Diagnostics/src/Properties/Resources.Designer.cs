using System.Globalization;
using System.Resources;

namespace VALVINOR.AN.Diagnostics.Properties
{
  /// <summary>
  /// Strongly typed access to Resources.resx (embedded as VALVINOR.AN.Diagnostics.Properties.Resources.resources).
  /// </summary>
  internal class Resources
  {
    private static ResourceManager resourceManager;

    internal static ResourceManager ResourceManager
    {
      get
      {
        if (resourceManager == null)
        {
          resourceManager = new ResourceManager("VALVINOR.AN.Diagnostics.Properties.Resources", typeof(Resources).Assembly);
        }
        return resourceManager;
      }
    }

    internal static CultureInfo Culture
    {
      get;
      set;
    }

    internal static string ExceptionNotImplemented
    {
      get { return ResourceManager.GetString("ExceptionNotImplemented", Culture); }
    }

    internal static string Language
    {
      get { return ResourceManager.GetString("Language", Culture); }
    }
  }
}
