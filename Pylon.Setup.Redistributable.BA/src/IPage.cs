using Pylon.Setup.Model.Services;

namespace Pylon.Setup.Redistributable.BA
{
    using System;

    /// <summary>
    /// Interface that all Pages must implement.
    /// </summary>
    public interface IPage
    {
        #region Methods

        /// <summary>
        /// Called first to initialize the page with services.
        /// </summary>
        /// <param name="settingsService">Settaings service instance.</param>
        /// <param name="installService">Installation service instance.</param>
        void Initialize(ISettingsService settingsService, IInstallService installService);

        /// <summary>
        /// Fired when page is finished.
        /// </summary>
        event EventHandler<EventArgs> Finished;

        /// <summary>
        /// Called when the page is activated.
        /// </summary>
        void Activate();

        /// <summary>
        /// Called when the user clicks Next. Return true to
        /// go to the next page, false to stay on the current page.
        /// </summary>
        /// <returns>True if we can transit to next page, false otherwise.</returns>
        bool OnGoNext();

        /// <summary>
        /// Called when the user clicks Back to be returned to the
        /// previous page.
        /// </summary>
        void OnGoBack();

        /// <summary>
        /// Called when the user cancels. If showGoodbyeScreen is true,
        /// this method should display a "Goodbye" page.
        /// </summary>
        /// <param name="showGoodbyeScreen">Show Goodbye pag.</param>
        /// <returns>True if on cancel action took place.</returns>
        bool OnCancel(bool showGoodbyeScreen);

        #endregion

        #region Properties

        /// <summary>
        /// Gets the page title.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets the page subtitle.
        /// </summary>
        string Subtitle { get; }

        /// <summary>
        /// Gets the text for the next button.
        /// This allows "Upgrade" and "Install" pages to have custom "Next" behavior text (for example).
        /// </summary>
        string NextButtonText { get; }

        /// <summary>
        /// Gets the text for the cancel button.
        /// This allows "Finish" page to have custom "Finish" behavior text (for example).
        /// </summary>
        string CancelButtonText { get; }

        /// <summary>
        /// Gets a value indicating whether [the next button requires elevation].
        /// </summary>
        /// <value>
        ///   <c>true</c> if the next button requires elevation; otherwise, <c>false</c>.
        /// </value>
        bool NextRequiresElevation { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is next button enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is next button enabled; otherwise, <c>false</c>.
        /// </value>
        bool IsNextButtonEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is next button visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is next button visible; otherwise, <c>false</c>.
        /// </value>
        bool IsNextButtonVisible { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is back button enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is back button enabled; otherwise, <c>false</c>.
        /// </value>
        bool IsBackButtonEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is back button visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is back button visible; otherwise, <c>false</c>.
        /// </value>
        bool IsBackButtonVisible { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is cancel button enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is cancel button enabled; otherwise, <c>false</c>.
        /// </value>
        bool IsCancelButtonEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is cancel button visible.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is cancel button visible; otherwise, <c>false</c>.
        /// </value>
        bool IsCancelButtonVisible { get; }

        #endregion
    }

    /// <summary>
    /// Page index enumeration.
    /// </summary>
    public enum PageIndex
    {
        /// <summary>License agreement page.</summary>
        LicenseAgreement = 0,

        /// <summary>Installation folder page.</summary>
        InstallationFolder = 1,

        /// <summary>Progress page.</summary>
        Progress = 2,

        /// <summary>Finish installation page.</summary>
        Finish = 3,

        /// <summary>Error page.</summary>
        Error = 4,

        /// <summary>Finish no changes page.</summary>
        FinishNoChanges = 5
    }
}
