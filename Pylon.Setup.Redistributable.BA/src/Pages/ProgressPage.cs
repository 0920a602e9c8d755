/*
 * Starts the installation when the page is shown and reflects the engine's Progress and
 * ApplyComplete events on the UI thread through Invoke and BeginInvoke. Cancel only sets the
 * cancel flag and disables itself, so the page stays up until ApplyComplete. ApplyComplete stores
 * the status for the host's Finished handler and then raises Finished.
 */
namespace Pylon.Setup.Redistributable.BA
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using Pylon.Setup.Model.Engine;
    using Pylon.Setup.Model.Services;
    using Res = Pylon.Setup.Redistributable.BA.Properties.Resources;

    /// <summary>
    /// Runs the installation and shows the engine's progress; finished when apply completes.
    /// </summary>
    public class ProgressPage : WizardPage
    {
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top, Height = 24 };

        private bool isCancelRequested;

        public override string Title => this.ByMode(Res.ProgressPageInstallTitle, Res.ProgressPageModifyTitle, Res.ProgressPageRepairTitle, Res.ProgressPageUninstallTitle);

        public override string Subtitle => this.ByMode(Res.ProgressPageInstallSubtitle, Res.ProgressPageModifySubtitle, Res.ProgressPageRepairSubtitle, Res.ProgressPageUninstallSubtitle);

        public override bool IsNextButtonVisible => false;

        public override bool IsBackButtonVisible => false;

        public override bool IsCancelButtonEnabled => !this.isCancelRequested;

        /// <summary>Gets the status apply completed with.</summary>
        public int Status { get; private set; }

        public override void Initialize(ISettingsService settingsService, IInstallService installService)
        {
            base.Initialize(settingsService, installService);
            this.Controls.Add(this.progressBar);
            this.progressBar.BringToFront();
            installService.Progress += this.OnProgress;
            installService.ApplyComplete += this.OnApplyComplete;
        }

        public override void Activate()
        {
            this.installService.StartInstall();
        }

        /// <summary>
        /// Returns true so the host only refreshes the buttons and stays here; the end page is
        /// chosen later in the host's Finished handler, where the set cancel flag leads to Finish.
        /// </summary>
        public override bool OnCancel(bool showGoodbyeScreen)
        {
            this.installService.IsCancel = true;
            this.isCancelRequested = true;
            this.OnStateChanged();
            return true;
        }

        private void OnProgress(object sender, ProgressChangedEventArgs e)
        {
            // Clamps the value to 0..100, the bar's default range; for example, 120 becomes 100
            // and -5 becomes 0.
            this.Invoke((Action)(() => this.progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage))));
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Status is stored before OnFinished is posted, so the host can read it when Finished
            // is raised on the UI thread.
            this.Status = e.Status;
            this.BeginInvoke((Action)this.OnFinished);
        }
    }
}
