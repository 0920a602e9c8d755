namespace Pylon.Setup.Model
{
    using System.Collections.Generic;

    /// <summary>How the setup shows itself.</summary>
    public enum DisplayMode
    {
        /// <summary>The wizard.</summary>
        Interactive,

        /// <summary>The help screen.</summary>
        Help,

        /// <summary>Silent automatic installation, no window.</summary>
        Full,

        /// <summary>Layout creation.</summary>
        Layout,

        /// <summary>The wizard runs by itself (passive), messages are shown.</summary>
        Unattended
    }

    /// <summary>What the setup does with the bundle.</summary>
    public enum InstallMode
    {
        Install,
        Modify,
        Repair,
        Uninstall
    }

    /// <summary>How an installed legacy pylon is updated.</summary>
    public enum UpdateStrategy
    {
        None,
        UpOnce,
        CrossGen
    }

    /// <summary>Win32 error codes used as exit codes.</summary>
    public static class SetupConstants
    {
        public const int ERROR_INSTALL_USEREXIT = 1602;
        public const int ERROR_INSTALL_ALREADY_RUNNING = 1618;
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        public const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
    }

    /// <summary>A unit (feature) of the product.</summary>
    public class ProductUnit
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    /// <summary>The product's custom installation profile.</summary>
    public class CustomProfile
    {
        public List<ProductUnit> Units { get; } = new List<ProductUnit>();
    }
}

namespace Pylon.Setup.Model.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>Builds the text of the help screen.</summary>
    public static class HelpMessageHelper
    {
        public static string GenerateMessage(IEnumerable<ProductUnit> units)
        {
            var text = new StringBuilder();
            text.AppendLine("Usage: setup.exe [options]");
            text.AppendLine();
            text.AppendLine("  /help, /?                Show this help.");
            text.AppendLine("  /quiet                   Install silently, without any window.");
            text.AppendLine("  /passive                 Show the progress only; no questions asked.");
            text.AppendLine("  /norestart               Do not restart; exit with 3010 when a restart is required.");
            text.AppendLine("  /modify, /repair, /uninstall   Change, repair or remove the installation.");
            text.AppendLine("  /layout [folder]         Create a layout of the bundle.");
            text.AppendLine("  /log <file>              Write the setup log to the file.");
            text.AppendLine("  -installdir <folder>     Install into the folder.");
            text.AppendLine("  -updatestrategy <value>  Update an existing legacy pylon: " + string.Join(", ", Enum.GetNames(typeof(UpdateStrategy))) + ".");
            text.AppendLine();
            text.AppendLine("Units of the product:");
            foreach (var unit in units)
            {
                text.AppendLine(string.Format("  {0,-24} {1}", unit.Name, unit.Description));
            }

            return text.ToString();
        }
    }

    /// <summary>General extensions.</summary>
    public static class ObjectExtensions
    {
        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }
    }
}
