namespace Pylon.Setup.Model.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Pylon.Setup.Model.Engine;

    /// <summary>The settings of this run, from the command line.</summary>
    public interface ISettingsService
    {
        DisplayMode StartupDisplayMode { get; }

        InstallMode StartupInstallMode { get; }

        UpdateStrategy StartupUpdateStrategy { get; set; }

        string UpdateStrategyName { get; }

        string InstallFolder { get; set; }

        bool IsRebootMode { get; set; }

        bool NoRestart { get; }

        void Load();
    }

    /// <summary>The product description (InstallationProduct.xml).</summary>
    public interface IProductService
    {
        string Name { get; }

        string MinimumVersionMajor { get; }

        string DefaultInstallFolder { get; }

        /// <summary>Process name and title of each application that blocks setup.</summary>
        IDictionary<string, string> BlockingProcesses { get; }

        CustomProfile GetCustomProfile();
    }

    /// <summary>Detects, plans and applies the bundle through the setup engine.</summary>
    public interface IInstallService
    {
        event EventHandler NotifyDowngradeForbidden;

        event EventHandler<ConfirmRelatedBundleUpgradeEventArgs> ConfirmRelatedBundleUpgrade;

        event EventHandler<CancelEventArgs> ConfirmRelatedBundleSideBySideInstall;

        event EventHandler<CancelEventArgs> ConfirmRelatedBundleSideBySideModify;

        event EventHandler<DetectCompleteEventArgs> DetectComplete;

        event EventHandler<ProgressChangedEventArgs> Progress;

        event EventHandler<ApplyCompleteEventArgs> ApplyComplete;

        ISetupEngine SetupEngine { get; }

        IProductService ProductService { get; }

        bool IsCancel { get; set; }

        void Initialization(ISettingsService settingsService);

        void Detect();

        void StartAutoInstall();

        void StartInstall();

        string FormatText(string text);

        void Quit(int exitCode);

        void Quit();
    }

    /// <summary>Finds and removes a legacy pylon installation.</summary>
    public interface IUninstallService
    {
        event EventHandler<LegacyUninstallCompletedEventArgs> UninstallLegacyPylonCompleted;

        bool IsLegacyPylonUninstallRequired { get; set; }

        bool IsLegacyPylonInstalled();

        void UninstallLegacyPylonAsync();
    }

    /// <summary>Asks whether a related bundle may be upgraded.</summary>
    public class ConfirmRelatedBundleUpgradeEventArgs : CancelEventArgs
    {
        public ConfirmRelatedBundleUpgradeEventArgs(bool isDestructive)
        {
            this.IsDestructive = isDestructive;
        }

        /// <summary>Gets a value indicating whether the related bundle is removed completely (major upgrade).</summary>
        public bool IsDestructive { get; private set; }
    }

    /// <summary>The legacy uninstaller has ended.</summary>
    public class LegacyUninstallCompletedEventArgs : EventArgs
    {
        public LegacyUninstallCompletedEventArgs(int exitCode, Exception error)
        {
            this.ExitCode = exitCode;
            this.Error = error;
        }

        public int ExitCode { get; private set; }

        public Exception Error { get; private set; }

        public bool Succeeded => this.Error == null && (this.ExitCode == 0 || this.ExitCode == SetupConstants.ERROR_SUCCESS_REBOOT_REQUIRED);
    }
}
