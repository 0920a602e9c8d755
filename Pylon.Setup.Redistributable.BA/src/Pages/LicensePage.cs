/*
 * Shows the license as read-only RTF from the resources and enables Next only while the accept box
 * is checked.
 */
namespace Pylon.Setup.Redistributable.BA
{
    using System.Windows.Forms;
    using Pylon.Setup.Model.Services;
    using Res = Pylon.Setup.Redistributable.BA.Properties.Resources;

    /// <summary>
    /// The license agreement; Next only once it is accepted.
    /// </summary>
    public class LicensePage : WizardPage
    {
        private readonly RichTextBox licenseTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };

        private readonly CheckBox acceptCheckBox = new CheckBox { Dock = DockStyle.Bottom, Text = "I accept the terms of the license agreement", Height = 28 };

        public override string Title => Res.LicensePageTitle;

        public override string Subtitle => Res.LicensePageSubtitle;

        /// <summary>
        /// UpdateChrome reads this value live, so toggling the box has to raise StateChanged, which
        /// the CheckedChanged handler added in Initialize does.
        /// </summary>
        public override bool IsNextButtonEnabled => this.acceptCheckBox.Checked;

        public override bool IsBackButtonVisible => false;

        /// <summary>
        /// Assigns the services and docking itself instead of calling the base, so the base content
        /// label is not added to this page.
        /// </summary>
        public override void Initialize(ISettingsService settingsService, IInstallService installService)
        {
            this.settingsService = settingsService;
            this.installService = installService;
            this.Dock = DockStyle.Fill;
            this.licenseTextBox.Rtf = Res.License;
            this.acceptCheckBox.CheckedChanged += (s, e) => this.OnStateChanged();
            this.Controls.Add(this.licenseTextBox);
            this.Controls.Add(this.acceptCheckBox);
        }
    }
}
