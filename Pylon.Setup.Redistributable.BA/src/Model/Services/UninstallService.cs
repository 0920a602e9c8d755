/*
 * Locates a legacy pylon uninstall entry in the machine-wide uninstall list and runs its command
 * on a thread-pool thread. The result is reported through UninstallLegacyPylonCompleted, raised on
 * that same thread. The registry is searched again on each call, both for the check and for the
 * run.
 */
namespace Pylon.Setup.Model.Services
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using Microsoft.Win32;

    /// <summary>
    /// Finds a legacy (non-bundle) pylon installation in the registry's uninstall list and runs its uninstaller.
    /// </summary>
    public class UninstallService : IUninstallService
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public event EventHandler<LegacyUninstallCompletedEventArgs> UninstallLegacyPylonCompleted;

        public bool IsLegacyPylonUninstallRequired { get; set; }

        public bool IsLegacyPylonInstalled()
        {
            return this.FindUninstallCommand() != null;
        }

        public void UninstallLegacyPylonAsync()
        {
            var command = this.FindUninstallCommand();
            ThreadPool.QueueUserWorkItem(state =>
            {
                LegacyUninstallCompletedEventArgs result;
                try
                {
                    string file = command, arguments = string.Empty;
                    int split = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
                    if (split > 0)
                    {
                        file = command.Substring(0, split).Trim('"');
                        arguments = command.Substring(split).Trim();
                    }

                    using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                    {
                        process.WaitForExit();
                        result = new LegacyUninstallCompletedEventArgs(process.ExitCode, null);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a null command when no entry was found or an error
                    // starting the process, is reported as exit code -1 with the exception, which
                    // Succeeded treats as failure.
                    result = new LegacyUninstallCompletedEventArgs(-1, ex);
                }

                this.UninstallLegacyPylonCompleted?.Invoke(this, result);
            });
        }

        /// <summary>The quiet (else the plain) uninstall command of the first pylon entry that is not a bundle.</summary>
        private string FindUninstallCommand()
        {
            using (var uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                if (uninstall == null)
                {
                    return null;
                }

                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using (var entry = uninstall.OpenSubKey(name))
                    {
                        var displayName = entry?.GetValue("DisplayName") as string;
                        // The first matching subkey wins; entries that carry BundleUpgradeCode are
                        // skipped, which excludes bundle registrations.
                        if (displayName != null && displayName.IndexOf("pylon", StringComparison.OrdinalIgnoreCase) >= 0 && entry.GetValue("BundleUpgradeCode") == null)
                        {
                            // QuietUninstallString is preferred; an empty command makes the search
                            // go on to the next entry.
                            var command = (entry.GetValue("QuietUninstallString") ?? entry.GetValue("UninstallString")) as string;
                            if (!string.IsNullOrEmpty(command))
                            {
                                return command;
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
