/*
 * Shows the install folder from the settings each time the page is activated. On Next it creates
 * the folder and, only if that succeeds, stores the folder in the settings and passes it to the
 * engine as the InstallFolder variable.
 */
namespace Pylon.Setup.Redistributable.BA
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using Pylon.Setup.Model.Services;
    using Res = Pylon.Setup.Redistributable.BA.Properties.Resources;

    /// <summary>
    /// The installation folder; Next creates it and starts the installation.
    /// </summary>
    public class InstallationFolderPage : WizardPage
    {
        private readonly TextBox folderTextBox = new TextBox { Dock = DockStyle.Top };

        public override string Title => Res.DestinationPageTitle;

        public override string Subtitle => this.installService.FormatText(Res.DestinationPageSubtitle);

        public override bool NextRequiresElevation => true;

        public override void Initialize(ISettingsService settingsService, IInstallService installService)
        {
            base.Initialize(settingsService, installService);
            this.Controls.Add(this.folderTextBox);
            this.folderTextBox.BringToFront();
        }

        public override void Activate()
        {
            this.folderTextBox.Text = this.settingsService.InstallFolder;
        }

        public override bool OnGoNext()
        {
            string folder = this.folderTextBox.Text;
            try
            {
                // Creating the folder also serves as the check: any exception, such as a malformed
                // path or denied access, shows an error box and returns false, so the host stays
                // on this page.
                Directory.CreateDirectory(folder);
            }
            catch (Exception)
            {
                MessageBox.Show(this, string.Format(Res.InvalidDestinationFolderFormat, folder), Res.InvalidPathTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The setting and the engine variable are written only once the folder exists.
            this.settingsService.InstallFolder = folder;
            this.installService.SetupEngine.SetVariable("InstallFolder", folder);
            return true;
        }
    }
}
