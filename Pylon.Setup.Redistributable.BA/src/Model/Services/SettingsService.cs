/*
 * Derives this run's display and install modes, restart option, update strategy name and install
 * folder from the engine command and the raw arguments. All values stay unset until Load runs.
 */
namespace Pylon.Setup.Model.Services
{
    using System;
    using Pylon.Setup.Model.Engine;
    using Wix = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// The settings of this run: the engine's command (display, action, restart) and the options of the command line.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly ISetupEngine setupEngine;

        public SettingsService(ISetupEngine setupEngine)
        {
            this.setupEngine = setupEngine;
        }

        public DisplayMode StartupDisplayMode { get; private set; }

        public InstallMode StartupInstallMode { get; private set; }

        public UpdateStrategy StartupUpdateStrategy { get; set; }

        public string UpdateStrategyName { get; private set; }

        public string InstallFolder { get; set; }

        public bool IsRebootMode { get; set; }

        public bool NoRestart { get; private set; }

        public void Load()
        {
            var command = this.setupEngine.Command;

            // Action beats display: a help or layout action sets the mode whatever the display.
            // After that, passive maps to Unattended, full to Interactive, and any other display,
            // as in a quiet run, to Full.
            if (command.Action == Wix.LaunchAction.Help)
            {
                this.StartupDisplayMode = DisplayMode.Help;
            }
            else if (command.Action == Wix.LaunchAction.Layout)
            {
                this.StartupDisplayMode = DisplayMode.Layout;
            }
            else if (command.Display == Wix.Display.Passive)
            {
                this.StartupDisplayMode = DisplayMode.Unattended;
            }
            else if (command.Display == Wix.Display.Full)
            {
                this.StartupDisplayMode = DisplayMode.Interactive;
            }
            else
            {
                this.StartupDisplayMode = DisplayMode.Full;
            }

            switch (command.Action)
            {
                case Wix.LaunchAction.Modify: this.StartupInstallMode = InstallMode.Modify; break;
                case Wix.LaunchAction.Repair: this.StartupInstallMode = InstallMode.Repair; break;
                case Wix.LaunchAction.Uninstall: this.StartupInstallMode = InstallMode.Uninstall; break;
                // Install, Help, Layout and any other action give InstallMode.Install.
                default: this.StartupInstallMode = InstallMode.Install; break;
            }

            this.NoRestart = command.Restart == Wix.Restart.Never;

            var args = this.setupEngine.CommandLineArgs;
            // The loop stops one short of the end so that args[++i] stays in range. For
            // -installdir D:\x at indexes 0 and 1, i is 0 and reads index 1. A switch given last
            // with no value is ignored, and a repeated switch keeps its last value.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "-updatestrategy", StringComparison.OrdinalIgnoreCase))
                {
                    // Kept as raw text; Load does not set StartupUpdateStrategy.
                    this.UpdateStrategyName = args[++i];
                }
                else if (string.Equals(args[i], "-installdir", StringComparison.OrdinalIgnoreCase))
                {
                    this.InstallFolder = args[++i];
                }
            }
        }
    }
}
