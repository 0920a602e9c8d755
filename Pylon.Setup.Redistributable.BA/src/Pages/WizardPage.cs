/*
 * Gives every page the defaults the host reads: empty titles, visible and enabled buttons, a Next
 * that always proceeds, and a Cancel that sets the cancel flag and lets the host move to Finish.
 * Subclasses override only what differs and raise StateChanged or Finished through the protected
 * helpers. EndPage hides Back and Next, relabels Cancel as the finish button and returns false
 * from OnCancel.
 */
namespace Pylon.Setup.Redistributable.BA
{
    using System;
    using System.Windows.Forms;
    using Pylon.Setup.Model.Services;
    using Res = Pylon.Setup.Redistributable.BA.Properties.Resources;

    /// <summary>
    /// Base of the wizard pages: the defaults of <see cref="IPage"/> and the texts per install mode.
    /// </summary>
    public class WizardPage : UserControl, IPage
    {
        /// <summary>
        /// Assigned in Initialize, which the host calls for each page in its constructor before any
        /// page is shown.
        /// </summary>
        protected ISettingsService settingsService;

        protected IInstallService installService;

        protected readonly Label contentLabel = new Label { Dock = DockStyle.Top, Height = 80, Padding = new Padding(12) };

        public event EventHandler<EventArgs> Finished;

        /// <summary>Fired when the state of the buttons changes.</summary>
        public event EventHandler StateChanged;

        public virtual string Title => string.Empty;

        public virtual string Subtitle => string.Empty;

        public virtual string NextButtonText => Res.NextButtonText;

        public virtual string CancelButtonText => Res.CancelButtonText;

        public virtual bool NextRequiresElevation => false;

        public virtual bool IsNextButtonEnabled => true;

        public virtual bool IsNextButtonVisible => true;

        public virtual bool IsBackButtonEnabled => true;

        public virtual bool IsBackButtonVisible => true;

        public virtual bool IsCancelButtonEnabled => true;

        public virtual bool IsCancelButtonVisible => true;

        /// <summary>Gets the mode's text of four: install, modify, repair, uninstall.</summary>
        protected string ByMode(string install, string modify, string repair, string uninstall)
        {
            var texts = new[] { install, modify, repair, uninstall };
            // The install mode's integer value indexes the four texts, so the enum must run
            // install, modify, repair, uninstall; a mode value of 2 picks the repair text. The
            // chosen text still goes through FormatText.
            return this.installService.FormatText(texts[(int)this.settingsService.StartupInstallMode]);
        }

        public virtual void Initialize(ISettingsService settingsService, IInstallService installService)
        {
            this.settingsService = settingsService;
            this.installService = installService;
            this.Dock = DockStyle.Fill;
            this.Controls.Add(this.contentLabel);
        }

        public virtual void Activate()
        {
        }

        public virtual bool OnGoNext()
        {
            return true;
        }

        public virtual void OnGoBack()
        {
        }

        /// <summary>Cancels the setup; false lets the host show the goodbye text.</summary>
        public virtual bool OnCancel(bool showGoodbyeScreen)
        {
            // The flag is set before returning, so FinishPage shows the goodbye text once the host
            // moves there.
            this.installService.IsCancel = true;
            return false;
        }

        protected void OnFinished()
        {
            // Raises nothing when the page has no subscriber.
            this.Finished?.Invoke(this, EventArgs.Empty);
        }

        protected void OnStateChanged()
        {
            this.StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The end pages (finish, error, finish-no-changes): only the close button.
    /// </summary>
    public class EndPage : WizardPage
    {
        public override string CancelButtonText => Res.FinishButtonTitle;

        public override bool IsNextButtonVisible => false;

        public override bool IsBackButtonVisible => false;

        public override bool OnCancel(bool showGoodbyeScreen)
        {
            return false;
        }
    }
}
