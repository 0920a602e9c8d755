/*
 * Provides the startup checks that derived pylon bootstrapper applications run through the shared
 * setupEngine, which they must assign before any check: command-line validation, settings
 * completion, a machine-wide single-instance mutex, a scan for blocking processes and the
 * follow-up after a legacy pylon uninstall. Failures are logged through the engine. The
 * command-line and legacy paths also quit through the install service with a Windows error code,
 * while the other checks return a flag for the caller to act on. A mutex created by
 * CheckNotRunningParallel is held until OnShutdown releases it. ISetupBootstrapper declares no
 * members.
 */
namespace Pylon.Setup.Model.Application
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Pylon.Setup.Model.Engine;
    using Pylon.Setup.Model.Services;
    using LogLevel = Pylon.Setup.Model.Engine.LogLevel;

    /// <summary>A setup bootstrapper application.</summary>
    public interface ISetupBootstrapper
    {
    }

    /// <summary>
    /// The checks shared by the pylon bootstrapper applications: command line, settings, parallel setups, blocking processes, legacy pylon.
    /// </summary>
    public abstract class AbstractPylonBootstrapperApplication : BootstrapperApplication
    {
        /// <summary>
        /// The Global\ prefix makes the mutex visible across all sessions, so setups started by
        /// different users also exclude each other.
        /// </summary>
        private const string SetupMutexName = @"Global\Basler.Pylon.Setup";

        /// <summary>
        /// Names are compared after the leading / or - is dropped and the rest is lowercased.
        /// </summary>
        private static readonly string[] BurnSwitches = { "?", "h", "help", "q", "quiet", "s", "silent", "passive", "norestart", "forcerestart", "promptrestart", "layout", "l", "log", "install", "modify", "repair", "uninstall" };

        /// <summary>
        /// These options take the following argument as their value.
        /// </summary>
        private static readonly string[] ValueOptions = { "updatestrategy", "installdir" };

        protected ISetupEngine setupEngine;

        private Mutex setupMutex;

        /// <summary>Reports an unknown switch or an option without value and quits with ERROR_INVALID_PARAMETER.</summary>
        protected bool ValidateCommandLine(IInstallService installService)
        {
            var args = this.setupEngine.CommandLineArgs;
            for (int i = 0; i < args.Length; i++)
            {
                // Arguments that do not start with / or -, and a lone / or -, are not switches and
                // pass unchecked.
                if (args[i].Length < 2 || (args[i][0] != '/' && args[i][0] != '-'))
                {
                    continue;
                }

                string name = args[i].Substring(1).ToLowerInvariant();
                string error = null;
                if (ValueOptions.Contains(name))
                {
                    // Incrementing i consumes the value so it is not checked as a switch. The
                    // value itself is not inspected, so "/installdir /q" takes "/q" as the folder.
                    // When nothing follows, args[i - 1] names the option in the message.
                    if (++i >= args.Length)
                    {
                        error = string.Format("The command line option '{0}' needs a value.", args[i - 1]);
                    }
                }
                else if (!BurnSwitches.Contains(name) && !name.StartsWith("burn."))
                {
                    error = string.Format("Unknown command line switch '{0}'. Run setup with /help for the valid options.", args[i]);
                }

                if (error != null)
                {
                    this.setupEngine.Log(LogLevel.Error, error);
                    // A message box appears only when setup runs with a UI; quiet runs rely on the
                    // log alone.
                    if (this.Command.Display == Display.Full || this.Command.Display == Display.Passive)
                    {
                        MessageBox.Show(error, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    installService.Quit(87);
                    return false;
                }
            }

            return true;
        }

        /// <summary>Checks the settings against the product and completes them; with applyToEngine they go into the engine's variables.</summary>
        protected bool SettingsInitialization(ISettingsService settingsService, IProductService productService, bool applyToEngine)
        {
            if (settingsService.UpdateStrategyName != null)
            {
                UpdateStrategy strategy;
                // TryParse ignores case and also accepts numeric strings. A number that matches no
                // member still parses successfully, so IsDefined rejects it.
                if (!Enum.TryParse(settingsService.UpdateStrategyName, true, out strategy) || !Enum.IsDefined(typeof(UpdateStrategy), strategy))
                {
                    this.setupEngine.Log(LogLevel.Error, "The update strategy '{0}' is not valid.", settingsService.UpdateStrategyName);
                    return false;
                }

                settingsService.StartupUpdateStrategy = strategy;
            }

            if (settingsService.InstallFolder == null)
            {
                // With no explicit folder, a folder already stored in the engine wins; otherwise
                // the product's default is used with environment variables such as %ProgramFiles%
                // expanded.
                string folder = this.setupEngine.GetVariable("InstallFolder");
                settingsService.InstallFolder = string.IsNullOrEmpty(folder) ? Environment.ExpandEnvironmentVariables(productService.DefaultInstallFolder) : folder;
            }
            else if (settingsService.InstallFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(settingsService.InstallFolder))
            {
                this.setupEngine.Log(LogLevel.Error, "The installation folder '{0}' is not a valid absolute path.", settingsService.InstallFolder);
                return false;
            }

            if (applyToEngine)
            {
                this.setupEngine.SetVariable("InstallFolder", settingsService.InstallFolder);
            }

            return true;
        }

        /// <summary>Returns false when another pylon setup holds the setup mutex.</summary>
        protected bool CheckNotRunningParallel(ISettingsService settingsService)
        {
            bool createdNew;
            this.setupMutex = new Mutex(false, SetupMutexName, out createdNew);
            // createdNew false means a mutex of that name already exists in another process. The
            // handle is closed at once so this process does not keep it alive, and OnShutdown then
            // has nothing to release.
            if (!createdNew)
            {
                this.setupMutex.Dispose();
                this.setupMutex = null;
            }

            return createdNew;
        }

        /// <summary>Returns true (with the message) when an application of the product's blocking list runs.</summary>
        protected bool CheckForRunningProcesses(IInstallService installService, ref string message)
        {
            // Keys are process names as GetProcessesByName expects them, without extension; values
            // are the names shown to the user.
            var running = installService.ProductService.BlockingProcesses
                .Where(p => Process.GetProcessesByName(p.Key).Length > 0)
                .Select(p => p.Value)
                .ToList();
            // message is left untouched when nothing blocks.
            if (running.Count == 0)
            {
                return false;
            }

            message = "Please close the following applications and run setup again: " + string.Join(", ", running);
            this.setupEngine.Log(LogLevel.Error, message);
            return true;
        }

        /// <summary>Goes on with the installation after the legacy pylon was removed, else quits with the uninstaller's code.</summary>
        protected void LegacyPylonUninstalledShared(LegacyUninstallCompletedEventArgs args, IInstallService installService, IUninstallService uninstallService)
        {
            if (args.Succeeded)
            {
                this.setupEngine.Log(LogLevel.Information, "The legacy pylon installation has been uninstalled.");
                uninstallService.IsLegacyPylonUninstallRequired = false;
                installService.StartAutoInstall();
                return;
            }

            this.setupEngine.Log(LogLevel.Error, "The legacy pylon uninstallation failed with exit code {0}: {1}", args.ExitCode, args.Error?.Message);
            // A positive uninstaller exit code is passed on; zero or a negative code becomes 1603,
            // the Windows Installer fatal error code.
            installService.Quit(args.ExitCode > 0 ? args.ExitCode : 1603);
        }

        /// <inheritdoc/>
        protected override void OnShutdown(ShutdownEventArgs args)
        {
            // Releases the single-instance mutex, if this process created it, before the base
            // shutdown runs.
            this.setupMutex?.Dispose();
            base.OnShutdown(args);
        }
    }
}
