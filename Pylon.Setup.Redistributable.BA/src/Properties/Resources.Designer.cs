namespace Pylon.Setup.Redistributable.BA.Properties
{
    using System;

    /// <summary>
    ///   Resource
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Pylon.Setup.Redistributable.BA.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Cancel.
        /// </summary>
        internal static string CancelButtonText {
            get {
                return ResourceManager.GetString("CancelButtonText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Choose the folder in which to install %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version).
        /// </summary>
        internal static string DestinationPageSubtitle {
            get {
                return ResourceManager.GetString("DestinationPageSubtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Choose Destination Folder.
        /// </summary>
        internal static string DestinationPageTitle {
            get {
                return ResourceManager.GetString("DestinationPageTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Whoops!.
        /// </summary>
        internal static string ErrorPageSubtitle {
            get {
                return ResourceManager.GetString("ErrorPageSubtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installation Failed.
        /// </summary>
        internal static string ErrorPageTitle {
            get {
                return ResourceManager.GetString("ErrorPageTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        internal static string FinishButtonTitle {
            get {
                return ResourceManager.GetString("FinishButtonTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version) installation was successful!.
        /// </summary>
        internal static string FinishContentInstalled {
            get {
                return ResourceManager.GetString("FinishContentInstalled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version) modification was successful!.
        /// </summary>
        internal static string FinishContentModified {
            get {
                return ResourceManager.GetString("FinishContentModified", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No changes have been applied..
        /// </summary>
        internal static string FinishContentNoChanges {
            get {
                return ResourceManager.GetString("FinishContentNoChanges", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version) repair was successful!.
        /// </summary>
        internal static string FinishContentRepaired {
            get {
                return ResourceManager.GetString("FinishContentRepaired", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version) uninstallation was successful!.
        /// </summary>
        internal static string FinishContentUninstalled {
            get {
                return ResourceManager.GetString("FinishContentUninstalled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to All done!.
        /// </summary>
        internal static string FinishPageSubtitle {
            get {
                return ResourceManager.GetString("FinishPageSubtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setup Complete.
        /// </summary>
        internal static string FinishPageTitle {
            get {
                return ResourceManager.GetString("FinishPageTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The %(Installation.Bundle.Product.Name) installation was not completed because setup was cancelled at your request.
        /// </summary>
        internal static string GoodbyeCancelInstallText {
            get {
                return ResourceManager.GetString("GoodbyeCancelInstallText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version) modification was not completed because setup was cancelled at your request.
        /// </summary>
        internal static string GoodbyeCancelModifyText {
            get {
                return ResourceManager.GetString("GoodbyeCancelModifyText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version) repair was not completed because setup was cancelled at your request.
        /// </summary>
        internal static string GoodbyeCancelRepairText {
            get {
                return ResourceManager.GetString("GoodbyeCancelRepairText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version) uninstallation was not completed because setup was cancelled at your request.
        /// </summary>
        internal static string GoodbyeCancelUninstallText {
            get {
                return ResourceManager.GetString("GoodbyeCancelUninstallText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Unable to create folder for installation: {0}.
        /// </summary>
        internal static string InvalidDestinationFolderFormat {
            get {
                return ResourceManager.GetString("InvalidDestinationFolderFormat", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Folder Invalid.
        /// </summary>
        internal static string InvalidPathTitle {
            get {
                return ResourceManager.GetString("InvalidPathTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The installer has detected an existing pylon installation that must be uninstalled before the new installation can proceed in Unattended mode.
        ///Would you like to continue?.
        /// </summary>
        internal static string LegacyInstallerDetectedMessage {
            get {
                return ResourceManager.GetString("LegacyInstallerDetectedMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The legacy Pylon runtime requires upgrading to version {0} {1}, but the current installation will only do so if -updatestrategy CrossGen or -updatestrategy UpOnce is specified..
        /// </summary>
        internal static string LegacyInstallerUpgradeWarning {
            get {
                return ResourceManager.GetString("LegacyInstallerUpgradeWarning", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string holding the license agreement text in RTF format.
        /// </summary>
        internal static string License {
            get {
                return ResourceManager.GetString("License", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Please read and accept the following agreement.
        /// </summary>
        internal static string LicensePageSubtitle {
            get {
                return ResourceManager.GetString("LicensePageSubtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to License Agreement.
        /// </summary>
        internal static string LicensePageTitle {
            get {
                return ResourceManager.GetString("LicensePageTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Next.
        /// </summary>
        internal static string NextButtonText {
            get {
                return ResourceManager.GetString("NextButtonText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installing %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version); Please wait....
        /// </summary>
        internal static string ProgressPageInstallSubtitle {
            get {
                return ResourceManager.GetString("ProgressPageInstallSubtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Installing Pylon.
        /// </summary>
        internal static string ProgressPageInstallTitle {
            get {
                return ResourceManager.GetString("ProgressPageInstallTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Modifying %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version); Please wait....
        /// </summary>
        internal static string ProgressPageModifySubtitle {
            get {
                return ResourceManager.GetString("ProgressPageModifySubtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Modifying Pylon installation.
        /// </summary>
        internal static string ProgressPageModifyTitle {
            get {
                return ResourceManager.GetString("ProgressPageModifyTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Repairing %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version); Please wait....
        /// </summary>
        internal static string ProgressPageRepairSubtitle {
            get {
                return ResourceManager.GetString("ProgressPageRepairSubtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Repairing Pylon installation.
        /// </summary>
        internal static string ProgressPageRepairTitle {
            get {
                return ResourceManager.GetString("ProgressPageRepairTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Uninstalling %(Product.Mimimum.Version.Major) %(InstallationBundle.ProductVariant) %(InstallationBundle.Version); Please wait....
        /// </summary>
        internal static string ProgressPageUninstallSubtitle {
            get {
                return ResourceManager.GetString("ProgressPageUninstallSubtitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Uninstalling Pylon.
        /// </summary>
        internal static string ProgressPageUninstallTitle {
            get {
                return ResourceManager.GetString("ProgressPageUninstallTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap PylonLogo48 {
            get {
                object obj = ResourceManager.GetObject("PylonLogo48", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
