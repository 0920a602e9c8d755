namespace Pylon.Setup.Redistributable.BA
{
    using Res = Pylon.Setup.Redistributable.BA.Properties.Resources;

    /// <summary>
    /// The end of the setup: the mode's success text, or the goodbye text when canceled.
    /// </summary>
    public class FinishPage : EndPage
    {
        public override string Title => Res.FinishPageTitle;

        public override string Subtitle => Res.FinishPageSubtitle;

        public override void Activate()
        {
            this.contentLabel.Text = this.installService.IsCancel
                ? this.ByMode(Res.GoodbyeCancelInstallText, Res.GoodbyeCancelModifyText, Res.GoodbyeCancelRepairText, Res.GoodbyeCancelUninstallText)
                : this.ByMode(Res.FinishContentInstalled, Res.FinishContentModified, Res.FinishContentRepaired, Res.FinishContentUninstalled);
        }
    }

    /// <summary>
    /// The installation failed: the engine's error.
    /// </summary>
    public class ErrorPage : EndPage
    {
        public override string Title => Res.ErrorPageTitle;

        public override string Subtitle => Res.ErrorPageSubtitle;

        /// <summary>Sets the status the installation failed with.</summary>
        public int Status { private get; set; }

        public override void Activate()
        {
            this.contentLabel.Text = string.Format("0x{0:X8}: {1}", this.Status, this.installService.SetupEngine.ErrorMessage);
        }
    }

    /// <summary>
    /// Nothing was to be done.
    /// </summary>
    public class FinishNoChangesPage : EndPage
    {
        public override string Title => Res.FinishPageTitle;

        public override string Subtitle => Res.FinishPageSubtitle;

        public override void Activate()
        {
            this.contentLabel.Text = Res.FinishContentNoChanges;
        }
    }
}
