/*
 * Drives one setup run through the engine. Detection blocks the caller until the engine reports
 * completion, related-bundle findings become a forced quit or user confirmations, and planning
 * chains into apply through the PlanComplete handler. Initialization must run first: it stores the
 * settings and attaches the engine handlers that Detect waits on and that carry plan into apply.
 * Apply results, failed plans and failed legacy uninstalls all pass through OnApplyComplete, which
 * keeps the status that the parameterless Quit turns into an exit code.
 */
namespace Pylon.Setup.Model.Services
{
    using System;
    using System.ComponentModel;
    using System.Threading;
    using Pylon.Setup.Model.Engine;
    using Wix = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// Detects, plans and applies the bundle through the setup engine; asks about related bundles; quits with the right code.
    /// </summary>
    public class InstallService : IInstallService
    {
        private readonly RelatedBundleService relatedBundleService;

        private readonly IUninstallService uninstallService;

        /// <summary>
        /// Starts unset; Detect resets it and blocks until OnEngineDetectComplete sets it.
        /// </summary>
        private readonly ManualResetEvent detected = new ManualResetEvent(false);

        private ISettingsService settingsService;

        /// <summary>
        /// Last status recorded by OnApplyComplete; it stays zero until then, which Quit reads as
        /// success.
        /// </summary>
        private int status;

        public InstallService(ISetupEngine setupEngine, IProductService productService, RelatedBundleService relatedBundleService, IUninstallService uninstallService)
        {
            this.SetupEngine = setupEngine;
            this.ProductService = productService;
            this.relatedBundleService = relatedBundleService;
            this.uninstallService = uninstallService;
        }

        public event EventHandler NotifyDowngradeForbidden;

        public event EventHandler<ConfirmRelatedBundleUpgradeEventArgs> ConfirmRelatedBundleUpgrade;

        public event EventHandler<CancelEventArgs> ConfirmRelatedBundleSideBySideInstall;

        public event EventHandler<CancelEventArgs> ConfirmRelatedBundleSideBySideModify;

        public event EventHandler<DetectCompleteEventArgs> DetectComplete;

        public event EventHandler<ProgressChangedEventArgs> Progress;

        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;

        public ISetupEngine SetupEngine { get; private set; }

        public IProductService ProductService { get; private set; }

        public bool IsCancel
        {
            get { return this.SetupEngine.IsCancel; }
            set { this.SetupEngine.IsCancel = value; }
        }

        /// <summary>
        /// Help, Interactive and Unattended runs count as not silent, so only quiet and layout runs
        /// skip the downgrade notice and the confirmations.
        /// </summary>
        private bool IsSilent => this.settingsService.StartupDisplayMode == DisplayMode.Full || this.settingsService.StartupDisplayMode == DisplayMode.Layout;

        public void Initialization(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
            this.SetupEngine.DetectComplete += this.OnEngineDetectComplete;
            this.SetupEngine.PlanComplete += this.OnEnginePlanComplete;
            this.SetupEngine.Progress += (s, e) => this.Progress?.Invoke(this, e);
            this.SetupEngine.ApplyComplete += (s, e) => this.OnApplyComplete(e);
        }

        /// <summary>Detects and returns when detection has completed.</summary>
        public void Detect()
        {
            this.detected.Reset();
            this.SetupEngine.Detect();
            // Without Initialization no handler sets the event, and this wait does not return.
            this.detected.WaitOne();
        }

        /// <summary>Plans the startup install mode; apply follows when the plan is complete.</summary>
        public void StartAutoInstall()
        {
            if (this.SetupEngine.IsQuit)
            {
                return;
            }

            // The array is indexed by the InstallMode value, so its order must stay Install,
            // Modify, Repair, Uninstall as in that enum. For example, Repair (2) plans
            // LaunchAction.Repair. A layout display overrides the install mode.
            var actions = new[] { Wix.LaunchAction.Install, Wix.LaunchAction.Modify, Wix.LaunchAction.Repair, Wix.LaunchAction.Uninstall };
            this.SetupEngine.Plan(this.settingsService.StartupDisplayMode == DisplayMode.Layout ? Wix.LaunchAction.Layout : actions[(int)this.settingsService.StartupInstallMode]);
        }

        /// <summary>Removes a legacy pylon first where required, then installs.</summary>
        public void StartInstall()
        {
            if (!this.uninstallService.IsLegacyPylonUninstallRequired)
            {
                this.StartAutoInstall();
                return;
            }

            // The handler is attached just before the asynchronous start. It runs on the
            // uninstaller's thread-pool thread and continues with StartAutoInstall there.
            this.uninstallService.UninstallLegacyPylonCompleted += this.OnLegacyUninstallCompleted;
            this.uninstallService.UninstallLegacyPylonAsync();
        }

        /// <summary>Replaces the product macros of a resource text.</summary>
        public string FormatText(string text)
        {
            // Each macro is replaced wherever it occurs, and text without macros comes back
            // unchanged. The values are looked up again on every call.
            return text
                .Replace("%(Product.Mimimum.Version.Major)", this.ProductService.MinimumVersionMajor)
                .Replace("%(InstallationBundle.ProductVariant)", this.SetupEngine.ProductVariant)
                .Replace("%(InstallationBundle.Version)", this.SetupEngine.BundleVersion)
                .Replace("%(Installation.Bundle.Product.Name)", this.ProductService.Name);
        }

        public void Quit(int exitCode)
        {
            this.SetupEngine.Quit(exitCode);
        }

        /// <summary>Quits with the code of what happened: canceled, failed, restart required or success.</summary>
        public void Quit()
        {
            // Cancel wins over any status, so a canceled run exits 1602 even when apply failed. A
            // nonzero status is returned as is. Otherwise any restart state other than None,
            // including RestartInitiated, gives 3010.
            if (this.IsCancel)
            {
                this.Quit(SetupConstants.ERROR_INSTALL_USEREXIT);
            }
            else if (this.status != 0)
            {
                this.Quit(this.status);
            }
            else
            {
                this.Quit(this.SetupEngine.Restart == ApplyRestart.None ? 0 : SetupConstants.ERROR_SUCCESS_REBOOT_REQUIRED);
            }
        }

        private void OnEngineDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // The downgrade check comes first, so a newer related bundle forces a quit even if an
            // upgrade or side-by-side relation was also seen.
            if (this.relatedBundleService.IsDowngrade)
            {
                if (!this.IsSilent)
                {
                    this.NotifyDowngradeForbidden?.Invoke(this, EventArgs.Empty);
                }

                this.Quit(1638);
            }
            else if (!this.IsSilent && (this.relatedBundleService.IsUpgrade || this.relatedBundleService.IsSideBySide))
            {
                CancelEventArgs confirm;
                if (this.relatedBundleService.IsUpgrade)
                {
                    var upgrade = new ConfirmRelatedBundleUpgradeEventArgs(this.relatedBundleService.IsDestructiveUpgrade);
                    this.ConfirmRelatedBundleUpgrade?.Invoke(this, upgrade);
                    confirm = upgrade;
                }
                else
                {
                    // A side-by-side case asks the modify question when this bundle is already
                    // installed, and the install question otherwise. With no subscriber, Cancel
                    // stays false and setup goes on.
                    confirm = new CancelEventArgs();
                    (this.SetupEngine.IsBundleInstalled ? this.ConfirmRelatedBundleSideBySideModify : this.ConfirmRelatedBundleSideBySideInstall)?.Invoke(this, confirm);
                }

                // A handler that sets Cancel marks the run as canceled, so the later parameterless
                // Quit also reports a user exit.
                if (confirm.Cancel)
                {
                    this.IsCancel = true;
                    this.Quit(SetupConstants.ERROR_INSTALL_USEREXIT);
                }
            }

            // Reached on every path, including after a quit, so DetectComplete subscribers run and
            // the blocked Detect call returns.
            this.DetectComplete?.Invoke(this, e);
            this.detected.Set();
        }

        private void OnEnginePlanComplete(object sender, StatusEventArgs e)
        {
            // A negative HRESULT means planning failed. Apply is skipped and the failure is
            // reported as an apply result without restart, so ApplyComplete subscribers and Quit
            // see it.
            if (e.Status < 0)
            {
                this.OnApplyComplete(new ApplyCompleteEventArgs(e.Status, ApplyRestart.None));
                return;
            }

            this.SetupEngine.Apply();
        }

        private void OnApplyComplete(ApplyCompleteEventArgs e)
        {
            this.status = e.Status;
            this.ApplyComplete?.Invoke(this, e);
        }

        private void OnLegacyUninstallCompleted(object sender, LegacyUninstallCompletedEventArgs e)
        {
            // Detaches first, so a later StartInstall does not end up with two handlers attached.
            this.uninstallService.UninstallLegacyPylonCompleted -= this.OnLegacyUninstallCompleted;
            if (e.Succeeded)
            {
                this.uninstallService.IsLegacyPylonUninstallRequired = false;
                this.StartAutoInstall();
                return;
            }

            this.SetupEngine.Log(LogLevel.Error, "The legacy pylon uninstallation failed with exit code {0}.", e.ExitCode);
            // The uninstaller's exit code, or -1 when it could not run, becomes the run status, so
            // Quit exits with it unless the run was canceled.
            this.OnApplyComplete(new ApplyCompleteEventArgs(e.ExitCode, ApplyRestart.None));
        }
    }
}
