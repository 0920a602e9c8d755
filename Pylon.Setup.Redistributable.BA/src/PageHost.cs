/*
 * Runs the setup wizard by wrapping each page in a tab of a WizardControl and refreshing the
 * header and the Back, Next and Cancel buttons from the current page in UpdateChrome. Back and
 * Next move the selected tab by one, and a page can refuse Next through OnGoNext. Pages raise
 * StateChanged to refresh the buttons and Finished to choose the end page from the cancel flag,
 * the status and whether the engine made changes. OnShown starts at the license page for an
 * interactive install and otherwise goes straight to the progress page.
 */
namespace Pylon.Setup.Redistributable.BA
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Pylon.Setup.Model;
    using Pylon.Setup.Model.Services;
    using Res = Pylon.Setup.Redistributable.BA.Properties.Resources;

    /// <summary>
    /// The setup wizard window: header, one page per <see cref="PageIndex"/>, Back, Next and Cancel.
    /// </summary>
    public class PageHost : Form
    {
        private readonly ISettingsService settingsService;

        private readonly IInstallService installService;

        /// <summary>
        /// The order here must match the PageIndex values, because ShowPage selects the tab by
        /// (int)index and CurrentPage reads this array by tab index.
        /// </summary>
        private readonly IPage[] pages = { new LicensePage(), new InstallationFolderPage(), new ProgressPage(), new FinishPage(), new ErrorPage(), new FinishNoChangesPage() };

        private readonly Label titleLabel = new Label { Location = new Point(12, 10), AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };

        private readonly Label subtitleLabel = new Label { Location = new Point(24, 34), Size = new Size(450, 28) };

        private readonly WizardControl wizardControl = new WizardControl { Dock = DockStyle.Fill };

        private readonly Button backButton = new Button { Text = "< Back", Size = new Size(88, 26) };

        private readonly ShieldButton nextButton = new ShieldButton { Size = new Size(88, 26) };

        private readonly Button cancelButton = new Button { Size = new Size(88, 26) };

        public PageHost(ISettingsService settingsService, IInstallService installService)
        {
            this.settingsService = settingsService;
            this.installService = installService;
            this.ClientSize = new Size(560, 400);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            var header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.White };
            header.Controls.Add(this.titleLabel);
            header.Controls.Add(this.subtitleLabel);
            header.Controls.Add(new PictureBox { Image = Res.PylonLogo48, Size = new Size(48, 48), Location = new Point(500, 10)});

            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            this.backButton.Location = new Point(272, 9);
            this.nextButton.Location = new Point(364, 9);
            this.cancelButton.Location = new Point(462, 9);
            buttons.Controls.AddRange(new Control[] { this.backButton, this.nextButton, this.cancelButton });
            this.backButton.Click += (s, e) => this.GoBack();
            this.nextButton.Click += (s, e) => this.GoNext();
            this.cancelButton.Click += (s, e) => this.Cancel();

            // Each IPage is cast to WizardPage, so an entry of another type throws
            // InvalidCastException.
            foreach (WizardPage page in this.pages)
            {
                page.Initialize(settingsService, installService);
                page.Finished += this.OnPageFinished;
                page.StateChanged += (s, e) => this.UpdateChrome();
                var tabPage = new TabPage();
                tabPage.Controls.Add(page);
                this.wizardControl.TabPages.Add(tabPage);
            }

            // The fill control is added first so that the header and button panels, added after
            // it, are docked to their edges and the wizard takes the space between them.
            this.Controls.Add(this.wizardControl);
            this.Controls.Add(header);
            this.Controls.Add(buttons);
        }

        private IPage CurrentPage => this.pages[this.wizardControl.SelectedIndex];

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (this.installService.SetupEngine.IsQuit)
            {
                this.Close();
                return;
            }

            // Unattended runs, any mode other than Install, and reboot mode all skip the license
            // and folder pages; the progress page then starts the engine in its Activate.
            bool direct = this.settingsService.StartupDisplayMode == DisplayMode.Unattended || this.settingsService.StartupInstallMode != InstallMode.Install || this.settingsService.IsRebootMode;
            this.ShowPage(direct ? PageIndex.Progress : PageIndex.LicenseAgreement);
        }

        private void ShowPage(PageIndex index)
        {
            // UpdateChrome runs before Activate so the header already belongs to the new page, and
            // again after it to pick up any state that Activate changed.
            this.wizardControl.SelectedIndex = (int)index;
            this.UpdateChrome();
            this.CurrentPage.Activate();
            this.UpdateChrome();
            // In unattended mode the window closes itself as soon as it reaches Finish or any
            // later index.
            if (index >= PageIndex.Finish && this.settingsService.StartupDisplayMode == DisplayMode.Unattended)
            {
                this.Close();
            }
        }

        private void UpdateChrome()
        {
            var page = this.CurrentPage;
            this.titleLabel.Text = page.Title;
            this.subtitleLabel.Text = page.Subtitle;
            this.nextButton.Text = page.NextButtonText;
            this.nextButton.ElevationRequired = page.NextRequiresElevation;
            this.nextButton.Enabled = page.IsNextButtonEnabled;
            this.nextButton.Visible = page.IsNextButtonVisible;
            this.backButton.Enabled = page.IsBackButtonEnabled;
            this.backButton.Visible = page.IsBackButtonVisible;
            this.cancelButton.Text = page.CancelButtonText;
            this.cancelButton.Enabled = page.IsCancelButtonEnabled;
            this.cancelButton.Visible = page.IsCancelButtonVisible;
        }

        private void GoBack()
        {
            this.CurrentPage.OnGoBack();
            this.ShowPage((PageIndex)(this.wizardControl.SelectedIndex - 1));
        }

        private void GoNext()
        {
            // Moves on only when the page agrees, for example once the folder page has created its
            // folder.
            if (this.CurrentPage.OnGoNext())
            {
                this.ShowPage((PageIndex)(this.wizardControl.SelectedIndex + 1));
            }
        }

        private void Cancel()
        {
            // On an end page Cancel works as the close button. Elsewhere, a false result from
            // OnCancel jumps to Finish, which shows the goodbye text because the cancel flag is
            // now set. A true result keeps the current page, as the progress page does, and only
            // refreshes the buttons.
            if (this.wizardControl.SelectedIndex >= (int)PageIndex.Finish)
            {
                this.Close();
            }
            else if (!this.CurrentPage.OnCancel(true))
            {
                this.ShowPage(PageIndex.Finish);
            }
            else
            {
                this.UpdateChrome();
            }
        }

        private void OnPageFinished(object sender, EventArgs e)
        {
            // The cast assumes the sender is the progress page. A set cancel flag takes priority
            // over any status, and a non-zero status is handed to the error page before it is
            // activated so that it can print it.
            int status = ((ProgressPage)sender).Status;
            if (this.installService.IsCancel)
            {
                this.ShowPage(PageIndex.Finish);
            }
            else if (status != 0)
            {
                ((ErrorPage)this.pages[(int)PageIndex.Error]).Status = status;
                this.ShowPage(PageIndex.Error);
            }
            else
            {
                // For example, status 0 with HasChanges false shows FinishNoChanges.
                this.ShowPage(this.installService.SetupEngine.HasChanges ? PageIndex.Finish : PageIndex.FinishNoChanges);
            }
        }
    }
}
