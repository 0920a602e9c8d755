/*
 * Declares the bootstrapper engine abstraction that the model services drive, along with its log
 * and restart enums and the event arguments that carry an HRESULT status. InstallService calls
 * Detect and waits for DetectComplete. It then calls Plan with a launch action, and on
 * PlanComplete calls Apply, whose ApplyComplete brings back the status and restart state.
 * SettingsService reads Command and CommandLineArgs, and RelatedBundleService listens to
 * DetectRelatedBundle.
 */
namespace Pylon.Setup.Model.Engine
{
    using System;
    using System.ComponentModel;
    using Wix = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// The setup engine the application drives (detect, plan, apply, variables, log, quit).
    /// </summary>
    public interface ISetupEngine
    {
        string ProductVariant { get; }

        string BundleVersion { get; }

        bool IsBundleInstalled { get; }

        bool IsRestartedByPrerequisite { get; }

        string RestartedBy { get; }

        /// <summary>
        /// InstallService.Quit turns every value except None into exit code 3010.
        /// </summary>
        ApplyRestart Restart { get; }

        int ResultStatus { get; }

        string ErrorMessage { get; }

        bool HasChanges { get; }

        bool IsForceReboot { get; set; }

        /// <summary>
        /// Shared cancel flag: InstallService's own IsCancel reads and writes this property, so a
        /// cancel set through either one is seen by both.
        /// </summary>
        bool IsCancel { get; set; }

        bool IsQuit { get; }

        Wix.Command Command { get; }

        string[] CommandLineArgs { get; }

        event EventHandler<Wix.DetectRelatedBundleEventArgs> DetectRelatedBundle;

        event EventHandler<DetectCompleteEventArgs> DetectComplete;

        event EventHandler<StatusEventArgs> PlanComplete;

        event EventHandler<ProgressChangedEventArgs> Progress;

        event EventHandler<ApplyCompleteEventArgs> ApplyComplete;

        string GetVariable(string name);

        void SetVariable(string name, string value);

        void Log(LogLevel level, string format, params object[] args);

        void Detect();

        /// <summary>
        /// InstallService passes Layout for a layout run, and otherwise the action that matches the
        /// startup InstallMode.
        /// </summary>
        void Plan(Wix.LaunchAction action);

        void Apply();

        void Quit(int exitCode);
    }

    /// <summary>Log levels.</summary>
    public enum LogLevel
    {
        Error,
        Information
    }

    /// <summary>Restart state after apply.</summary>
    public enum ApplyRestart
    {
        None,
        RestartRequired,
        RestartInitiated
    }

    /// <summary>Event arguments with the engine's status (HRESULT).</summary>
    public class StatusEventArgs : EventArgs
    {
        /// <summary>
        /// Status holds an HRESULT; InstallService treats a negative value from planning as failure
        /// and skips apply.
        /// </summary>
        public StatusEventArgs(int status)
        {
            this.Status = status;
        }

        public int Status { get; private set; }
    }

    /// <summary>Detect completed.</summary>
    public class DetectCompleteEventArgs : StatusEventArgs
    {
        public DetectCompleteEventArgs(int status) : base(status)
        {
        }
    }

    /// <summary>Apply completed.</summary>
    public class ApplyCompleteEventArgs : StatusEventArgs
    {
        public ApplyCompleteEventArgs(int status, ApplyRestart restart) : base(status)
        {
            this.Restart = restart;
        }

        public ApplyRestart Restart { get; private set; }
    }
}
