/*
 * Adapts the WiX Burn bootstrapper application to ISetupEngine. The constructor subscribes once to
 * Burn's callbacks and turns them into this class's state (installed flag, planned action count,
 * status, restart, error text) and into re-raised events. Detect, Plan, Apply and Quit forward to
 * the Burn engine, and callers follow Burn's order: Detect, then Plan with a launch action, then
 * Apply. HasChanges means something only after planning, and ResultStatus holds the status of
 * whichever of plan or apply finished last. Progress callbacks double as the cancel channel,
 * because their return value tells Burn whether to continue.
 */
namespace Pylon.Setup.Engine.Burn
{
    using System;
    using System.ComponentModel;
    using Pylon.Setup.Model.Engine;
    using Wix = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// The setup engine on top of the WiX Burn engine: wraps its calls, variables and the application's callbacks.
    /// </summary>
    public class BurnSetupEngine : ISetupEngine
    {
        private readonly Wix.BootstrapperApplication application;

        private int plannedActions;

        public BurnSetupEngine(Wix.BootstrapperApplication application)
        {
            this.application = application;

            application.DetectBegin += (s, e) => this.IsBundleInstalled = e.Installed;
            application.DetectRelatedBundle += (s, e) => this.DetectRelatedBundle?.Invoke(this, e);
            application.DetectComplete += (s, e) => this.DetectComplete?.Invoke(this, new DetectCompleteEventArgs(e.Status));
            // Reset on each plan so a second Plan call counts afresh instead of adding to the
            // previous count.
            application.PlanBegin += (s, e) => this.plannedActions = 0;
            application.PlanPackageComplete += (s, e) =>
            {
                // Only packages with an execute action count; if every package plans None,
                // HasChanges stays false.
                if (e.Execute != Wix.ActionState.None)
                {
                    this.plannedActions++;
                }
            };
            application.PlanComplete += (s, e) =>
            {
                this.ResultStatus = e.Status;
                this.PlanComplete?.Invoke(this, new StatusEventArgs(e.Status));
            };
            application.ApplyBegin += (s, e) => this.ErrorMessage = null;
            // Overall and execute progress both go through OnProgress, so setting IsCancel makes
            // Burn stop at whichever of the two callbacks comes next.
            application.Progress += (s, e) => e.Result = this.OnProgress(e.OverallPercentage);
            application.ExecuteProgress += (s, e) => e.Result = this.OnProgress(e.OverallPercentage);
            // Only the latest error text is kept; ApplyBegin clears it so a message from an
            // earlier apply does not carry over.
            application.Error += (s, e) => this.ErrorMessage = e.ErrorMessage;
            application.ApplyComplete += (s, e) =>
            {
                this.ResultStatus = e.Status;
                this.Restart = (ApplyRestart)e.Restart;
                // The event is raised before IsForceReboot is read, so a handler of ApplyComplete
                // can still set IsForceReboot and have Burn restart.
                this.ApplyComplete?.Invoke(this, new ApplyCompleteEventArgs(e.Status, this.Restart));
                if (this.IsForceReboot)
                {
                    e.Result = Wix.Result.Restart;
                }
            };
        }

        public event EventHandler<Wix.DetectRelatedBundleEventArgs> DetectRelatedBundle;

        public event EventHandler<DetectCompleteEventArgs> DetectComplete;

        public event EventHandler<StatusEventArgs> PlanComplete;

        public event EventHandler<ProgressChangedEventArgs> Progress;

        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;

        public string ProductVariant => this.GetVariable("ProductVariant");

        public string BundleVersion => this.GetVariable("WixBundleVersion");

        public bool IsBundleInstalled { get; private set; }

        /// <summary>A restart that no package of this bundle asked for was caused by the prerequisite setup.</summary>
        public bool IsRestartedByPrerequisite => string.IsNullOrEmpty(this.RestartedBy);

        public string RestartedBy => this.GetVariable("WixBundleForcedRestartPackage");

        public ApplyRestart Restart { get; private set; }

        public int ResultStatus { get; private set; }

        public string ErrorMessage { get; private set; }

        public bool HasChanges => this.plannedActions > 0;

        public bool IsForceReboot { get; set; }

        public bool IsCancel { get; set; }

        public bool IsQuit { get; private set; }

        public Wix.Command Command => this.application.Command;

        /// <summary>The command line split as CommandLineToArgvW does (double quotes group, \" is a quote).</summary>
        public string[] CommandLineArgs
        {
            get
            {
                var args = new System.Collections.Generic.List<string>();
                var arg = new System.Text.StringBuilder();
                bool quoted = false, any = false;
                // A null command line yields an empty array.
                string line = this.Command.CommandLine ?? string.Empty;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    // Only \" escapes; a lone backslash is kept as it is. Example: a "b c" \"d ""
                    // splits into a, b c, "d and an empty string.
                    if (c == '\\' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        arg.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = !quoted;
                        // any records that quotes were seen, so a bare "" still produces an empty
                        // argument even though nothing was appended.
                        any = true;
                    }
                    else if (char.IsWhiteSpace(c) && !quoted)
                    {
                        if (any || arg.Length > 0)
                        {
                            args.Add(arg.ToString());
                        }

                        arg.Clear();
                        any = false;
                    }
                    else
                    {
                        arg.Append(c);
                    }
                }

                if (any || arg.Length > 0)
                {
                    args.Add(arg.ToString());
                }

                return args.ToArray();
            }
        }

        public string GetVariable(string name)
        {
            var variables = this.application.Engine.StringVariables;
            // A variable that is not defined reads as an empty string, so ProductVariant,
            // BundleVersion and RestartedBy are empty in that case rather than going to the
            // indexer.
            return variables.Contains(name) ? variables[name] : string.Empty;
        }

        public void SetVariable(string name, string value)
        {
            this.application.Engine.StringVariables[name] = value;
        }

        public void Log(LogLevel level, string format, params object[] args)
        {
            // Error maps to Burn's error level and every other level maps to standard. Without
            // arguments the text is passed on unformatted, so a message with braces, such as one
            // quoting a command-line argument, is not parsed as a format string.
            this.application.Engine.Log(
                level == LogLevel.Error ? Wix.LogLevel.Error : Wix.LogLevel.Standard,
                args.Length == 0 ? format : string.Format(format, args));
        }

        public void Detect()
        {
            this.application.Engine.Detect();
        }

        public void Plan(Wix.LaunchAction action)
        {
            this.application.Engine.Plan(action);
        }

        public void Apply()
        {
            this.application.Engine.Apply(IntPtr.Zero);
        }

        public void Quit(int exitCode)
        {
            // A repeated Quit is ignored, so only the first exit code reaches Burn.
            if (this.IsQuit)
            {
                return;
            }

            this.IsQuit = true;
            this.application.Engine.Quit(exitCode);
        }

        private Wix.Result OnProgress(int percentage)
        {
            this.Progress?.Invoke(this, new ProgressChangedEventArgs(percentage, null));
            return this.IsCancel ? Wix.Result.Cancel : Wix.Result.Ok;
        }
    }
}
