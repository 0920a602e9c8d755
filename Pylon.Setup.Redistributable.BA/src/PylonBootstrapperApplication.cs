/*
 * Runs the whole setup: Run builds the setup engine and the settings, product and install
 * services, checks the command line and settings, and then shows help, stops a parallel or blocked
 * run, or detects the current state and continues. Detection, resume handling and the legacy
 * uninstall confirmation all happen before any window exists. In Full mode installation starts
 * with no window, and OnInstallServiceApplyComplete ends the process. In other modes a PageHost
 * form runs the wizard and Run quits once it closes. The static uninstall service is shared by
 * Run, the event handlers and outside callers through UninstallService.
 */
namespace Pylon.Setup.Redistributable.BA
{
    using ResumeType = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ResumeType;
    using Pylon.Setup.Model;
    using Pylon.Setup.Model.Engine;
    using Pylon.Setup.Engine.Burn;
    using Pylon.Setup.Model.Application;
    using Pylon.Setup.Model.Helpers;
    using Pylon.Setup.Model.Services;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;
    using System.Reflection;

    /// <summary>
    /// The bootstrapper application for the managed installation UX.
    /// </summary>
    public class PylonBootstrapperApplication : AbstractPylonBootstrapperApplication, ISetupBootstrapper
    {
        #region Fields

        /// <summary>
        /// The 'uninstallService' is used for uninstallation of the legacy Pylon installer.
        /// </summary>
        private static IUninstallService uninstallService;

        /// <summary>
        /// Settings service, built in Run over the setup engine and loaded before use; its display,
        /// install and update-strategy modes choose the branches taken below.
        /// </summary>
        private ISettingsService settingsService;

        /// <summary>
        /// The productService is used for 'InstallationProduct.xml' reading.
        /// </summary>
        private IProductService productService;

        /// <summary>
        /// The installService is used for package installation (uninstallation/repairing, etc)
        /// </summary>
        private IInstallService installService;

        /// <summary>
        /// The pageHost is used to show the new window form instance.
        /// </summary>
        private PageHost pageHost;

        #endregion
        #region Properties

        /// <summary>
        /// Gets the instance of the legacy pylon uninstaller.
        /// </summary>
        public static IUninstallService UninstallService
        {
            // Static and assigned only in Run, so it is null for any caller that reads it before
            // Run has started.
            get { return PylonBootstrapperApplication.uninstallService; }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Main method where all application initialization/installation are executed.
        /// </summary>
        protected override void Run()
        {
            // Created first because the install service built below receives it, and the detect
            // handler and Full-mode branch read its legacy flags.
            PylonBootstrapperApplication.uninstallService = new UninstallService();

            this.setupEngine = new BurnSetupEngine(this);
            this.settingsService = new SettingsService(this.setupEngine);
            // The product XML is looked up in this assembly's folder; CodeBase is a URI, so its
            // path is unescaped (for example %20 becomes a space) before Path.GetDirectoryName and
            // Path.Combine use it.
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            var productXmlPath = Uri.UnescapeDataString(uri.Path);

            this.productService = new ProductService(Path.Combine(Path.GetDirectoryName(productXmlPath), "InstallationProduct.xml"));

            this.installService = new InstallService(this.setupEngine, this.productService, new RelatedBundleService(this.setupEngine), PylonBootstrapperApplication.uninstallService);

            // If the command line is rejected, Run returns without calling Quit itself.
            if (!this.ValidateCommandLine(this.installService))
            {
                return;
            }

            // Settings must be loaded before SettingsInitialization reads them; if that fails,
            // setup ends with exit code 87 and shows no UI.
            this.settingsService.Load();

            if (!this.SettingsInitialization(this.settingsService, this.productService, true))
            {
                this.installService.Quit(87);
                return;
            }

            //Help screen handling
            if (settingsService.StartupDisplayMode == DisplayMode.Help)
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The help text is built from the units of the product's custom profile, and
                    // setup quits with the user-exit code once the dialog closes; any failure is
                    // logged and then rethrown.
                    string msg = HelpMessageHelper.GenerateMessage(productService.GetCustomProfile().Units);
                    new HelpForm() { Message = msg }.ShowDialog();
                    this.installService.Quit(SetupConstants.ERROR_INSTALL_USEREXIT);
                }
                catch (Exception ew)
                {
                    setupEngine.Log(LogLevel.Error, string.Format(Model.Properties.Resources.ErrorDisplayHelpMessage, ew.Message));
                    throw;
                }

                return;
            }

            // Check, if another instance of Pylon bootstrapper application is running now in this system.

            if (this.CheckNotRunningParallel(this.settingsService) == false)
            {
                // The message box is shown only outside Full and Layout modes; in every mode the
                // run ends with the already-running code.
                this.setupEngine.Log(LogLevel.Error, Model.Properties.Resources.PylonParallelSetupDetect);

                // Ignore MessageBox.Show call for the "silent" setup.
                if (settingsService.StartupDisplayMode != DisplayMode.Full &&
                    settingsService.StartupDisplayMode != DisplayMode.Layout)
                {
                    MessageBox.Show(
                        string.Format(Model.Properties.Resources.PylonParallelSetupDetect, this.setupEngine.ProductVariant),
                        string.Format(
                            Model.Properties.Resources.AppTitle,
                            this.setupEngine.ProductVariant,
                            this.setupEngine.BundleVersion));
                }

                this.installService.Quit(SetupConstants.ERROR_INSTALL_ALREADY_RUNNING);
                return;
            }

            // Checking for running setup processes before detect!
            string message = string.Empty;
            // CheckForRunningProcesses fills message when it reports blocking processes; the text
            // is shown only in Unattended mode and the run ends with exit code 1603.
            if (this.CheckForRunningProcesses(this.installService, ref message))
            {
                if (this.settingsService.StartupDisplayMode == DisplayMode.Unattended)
                {
                    MessageBox.Show(this.pageHost, message, string.Format(Model.Properties.Resources.AppTitle, this.setupEngine.ProductVariant, this.setupEngine.BundleVersion));
                }

                this.installService.Quit(1603);
                return;
            }

            // Initialization receives the settings first, and every handler is attached before
            // Detect so that events raised during detection, such as DetectComplete, reach them.
            this.installService.Initialization(this.settingsService);

            this.installService.NotifyDowngradeForbidden += this.OnNotifyDowngradeForbidden;
            this.installService.ConfirmRelatedBundleUpgrade += this.OnConfirmRelatedBundleUpgrade;
            this.installService.ConfirmRelatedBundleSideBySideInstall += this.OnConfirmRelatedBundleSideBySideInstall;
            this.installService.ConfirmRelatedBundleSideBySideModify += this.OnConfirmRelatedBundleSideBySideModify;
            this.installService.DetectComplete += this.OnDetectComplete;
            this.installService.Detect();

            // Resume handling runs after detection; a pending reboot has already quit inside
            // HandleResume, so Run just returns.
            if (!this.HandleResume(settingsService, this.installService))
            {
                return;
            }

            // Auto-Install mode
            if (this.settingsService.StartupDisplayMode == DisplayMode.Full)
            {
                // ApplyComplete is handled only in Full mode, where no window exists and this
                // handler decides the exit code and reboot.
                this.installService.ApplyComplete += this.OnInstallServiceApplyComplete;

                if (PylonBootstrapperApplication.uninstallService.IsLegacyPylonUninstallRequired)
                {
                    // When the legacy uninstall was marked required during detection, it runs
                    // first and asynchronously, and its completion goes to the shared base
                    // handler.
                    this.UninstallLegacyPylon();
                }
                else
                {
                    this.installService.StartAutoInstall();
                }

                // Run calls no Quit in this branch.
                return;
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Application.Run blocks until the PageHost form closes; the pages work on the
                // same settings and install service instances.
                this.pageHost = new PageHost(this.settingsService, this.installService);
                this.pageHost.Text = string.Format(Model.Properties.Resources.AppTitle, this.setupEngine.ProductVariant, this.setupEngine.BundleVersion);
                Application.Run(this.pageHost);
            }
            catch (Exception ex)
            {
                // Exceptions from the UI are logged with type name and message and not rethrown,
                // so the Quit below still runs.
                this.installService.SetupEngine.Log(LogLevel.Error, "{0} was thrown with the message: {1}", ex.GetType().FullName, ex.Message);
            }

            this.installService.Quit();
        }

        /// <summary>
        /// Fired after detection completes.
        /// </summary>
        /// <remarks>If the legacy pylon is installed, we need to make sure the user wants it uninstalled.</remarks>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DetectCompleteEventArgs"/> instance containing the event data.</param>
        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // A refused or unconfirmed legacy uninstall ends setup with exit code 1638.
            if (!this.ConfirmLegacyPylonUninstall())
            {
                this.installService.Quit(1638);
            }
        }

        /// <summary>
        /// Analyze resumption mode.
        /// </summary>
        /// <param name="settingsService">Setup settings.</param>
        /// <param name="installService">Setup install service.</param>
        /// <returns>True is resume mode is correct, false - otherwise</returns>
        private bool HandleResume(ISettingsService settingsService, IInstallService installService)
        {
            // Only Reboot and RebootPending change the flow; every other resume type returns true.
            var args = this.Command;

            switch (args.Resume)
            {
                case ResumeType.Reboot:
                    // A reboot caused by a prerequisite is only logged; one caused by a package
                    // also sets IsRebootMode so the installation continues in reboot mode.
                    if (this.setupEngine.IsRestartedByPrerequisite)
                    {
                        this.setupEngine.Log(LogLevel.Information,
                            "The setup is started after reboot caused by the prerequisite.");
                    }
                    else
                    {
                        settingsService.IsRebootMode = true;
                        this.setupEngine.Log(LogLevel.Information,
                            "The setup is resumed after reboot caused by the package '{0}'. The installation process will continue now.",
                            this.setupEngine.RestartedBy);
                    }

                    break;

                case ResumeType.RebootPending:
                    // With a reboot still pending setup stops: the user is warned only in
                    // Unattended mode, and the run quits with the reboot-required code.
                    if (settingsService.StartupDisplayMode == DisplayMode.Unattended)
                    {
                        MessageBox.Show(Model.Properties.Resources.RebootPendingMessage,
                            Model.Properties.Resources.RebootPendingCaption, MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }

                    installService.Quit(SetupConstants.ERROR_SUCCESS_REBOOT_REQUIRED);
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Fired when apply completes.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ApplyCompleteEventArgs"/> instance containing the event data.</param>
        private void OnInstallServiceApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // If we're not in the middle of restarting, just quit
            if (this.setupEngine.Restart == ApplyRestart.None)
            {
                // Without a pending restart the engine quits with its own result status.
                this.setupEngine.Quit(this.setupEngine.ResultStatus);
                return;
            }

            // With NoRestart the reboot is not forced, and the reboot-required code is returned
            // instead.
            if (this.settingsService.NoRestart)
            {
                this.setupEngine.IsForceReboot = false;
                this.setupEngine.Quit(SetupConstants.ERROR_SUCCESS_REBOOT_REQUIRED);
                return;
            }

            // We are not using setup engine's "suppressing restart" functionality

            this.setupEngine.IsForceReboot = true;
            // Otherwise a forced reboot is set and the reboot-initiated code is returned.
            this.setupEngine.Quit(SetupConstants.ERROR_SUCCESS_REBOOT_INITIATED);

            // Restart not handled here because it is handled by the engine.
        }

        /// <summary>
        /// Asks the user if they still want the legacy pylon uninstalled.
        /// </summary>
        private bool ConfirmLegacyPylonUninstall()
        {
            // if install mode is not install, no need to ask to uninstall the legacy pylon
            if (this.settingsService.StartupInstallMode != InstallMode.Install)
            {
                // Only Install mode is checked against a legacy installation; every other mode
                // passes.
                return true;
            }

            // The check runs only when the uninstall is not already marked required and a legacy
            // installation is found; otherwise true is returned.
            if (!PylonBootstrapperApplication.uninstallService.IsLegacyPylonUninstallRequired &&
                    PylonBootstrapperApplication.uninstallService.IsLegacyPylonInstalled())
            {
                if (settingsService.StartupDisplayMode != DisplayMode.Unattended)
                {
                    // Outside Unattended mode nothing is asked: UpOnce or CrossGen marks the
                    // legacy uninstall required, and any other strategy logs the upgrade warning
                    // and returns false, which ends setup in OnDetectComplete.
                    if (this.settingsService.StartupUpdateStrategy.In(UpdateStrategy.UpOnce, UpdateStrategy.CrossGen))
                    {
                        PylonBootstrapperApplication.uninstallService.IsLegacyPylonUninstallRequired = true;
                        return true;
                    }

                    this.setupEngine.Log(
                        LogLevel.Error,
                        Properties.Resources.LegacyInstallerUpgradeWarning);

                    return false;
                }

                // In Unattended mode the user decides; any answer but Yes logs the cancellation,
                // marks the install service cancelled, clears the required flag and returns false.
                DialogResult dr = MessageBox.Show(
                    Properties.Resources.LegacyInstallerDetectedMessage,
                    Model.Properties.Resources.LegacyInstallerDetectedCaption,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (dr != DialogResult.Yes)
                {
                    this.setupEngine.Log(LogLevel.Information, Model.Properties.Resources.LegacyPylonUninstallCanceledText);
                    this.installService.IsCancel = true;

                    PylonBootstrapperApplication.uninstallService.IsLegacyPylonUninstallRequired = false;

                    return false;
                }

                // Yes marks the uninstall required, which makes the Full-mode branch of Run
                // uninstall the legacy installation instead of starting the auto install.
                PylonBootstrapperApplication.uninstallService.IsLegacyPylonUninstallRequired = true;
            }

            return true;
        }

        /// <summary>
        /// Starts the asynchronous uninstallation of the legacy pylon.
        /// </summary>
        private void UninstallLegacyPylon()
        {
            // The completion handler is attached before the asynchronous uninstall starts, so the
            // completion event cannot be missed.
            PylonBootstrapperApplication.uninstallService.UninstallLegacyPylonCompleted += this.LegacyPylonUninstalled;
            PylonBootstrapperApplication.uninstallService.UninstallLegacyPylonAsync();
        }

        /// <summary> Fires when the legacy pylon uninstallation has been finished.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="LegacyUninstallCompletedEventArgs"/> instance containing the event data.</param>
        private void LegacyPylonUninstalled(object sender, LegacyUninstallCompletedEventArgs args)
        {
            base.LegacyPylonUninstalledShared(args, this.installService, PylonBootstrapperApplication.uninstallService);
        }

        /// <summary>
        /// Executes the specified action on the installer UI thread.
        /// </summary>
        /// <param name="action">The action to execute on the UI thread.</param>
        private void ExecuteOnUIThread(Action action)
        {
            // PageHost is null in Full mode and before the form exists, so the action then runs on
            // the calling thread; Invoke is synchronous, so the e.Cancel set inside the confirm
            // handlers' actions is in place when the handler returns.
            if (this.pageHost != null && this.pageHost.InvokeRequired)
            {
                this.pageHost.Invoke(action);
            }
            else
            {
                action();
            }
        }

        #region Event Handlers

        private void OnNotifyDowngradeForbidden(object sender, EventArgs e)
        {
            // Shown on the form's thread and owned by the form when one exists.
            this.ExecuteOnUIThread(() => MessageBox.Show(this.pageHost, Model.Properties.Resources.DowngradeMessage, Model.Properties.Resources.DowngradeCaption));
        }

        private void OnConfirmRelatedBundleUpgrade(object sender, ConfirmRelatedBundleUpgradeEventArgs e)
        {
            this.ExecuteOnUIThread(() =>
            {
                // A destructive upgrade gets its own warning text; No sets e.Cancel, while Yes
                // leaves it false.
                var message = e.IsDestructive ? Model.Properties.Resources.DestructiveUpgradeRelatedProductConfirmationMessage : Model.Properties.Resources.UpgradeRelatedProductConfirmationMessage;

                var result = MessageBox.Show(this.pageHost, message, Model.Properties.Resources.UpgradeConfirmationCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                e.Cancel = result == DialogResult.No;
            });
        }

        private void OnConfirmRelatedBundleSideBySideInstall(object sender, CancelEventArgs e)
        {
            this.ExecuteOnUIThread(() =>
            {
                // Same Yes/No rule: No cancels the side-by-side install.
                var result = MessageBox.Show(this.pageHost, Model.Properties.Resources.SideBySideInstallConfirmationMessage, Model.Properties.Resources.SideBySideInstallConfirmationCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                e.Cancel = result == DialogResult.No;
            });
        }

        private void OnConfirmRelatedBundleSideBySideModify(object sender, CancelEventArgs e)
        {
            this.ExecuteOnUIThread(() =>
            {
                // Same Yes/No rule: No cancels the side-by-side modify.
                var result = MessageBox.Show(this.pageHost, Model.Properties.Resources.SideBySideModifyConfirmationMessage, Model.Properties.Resources.SideBySideModifyConfirmationCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                e.Cancel = result == DialogResult.No;
            });
        }
        #endregion
        #endregion
    }
}
