/*
 * Exposes the model's localized texts by key from the resource set named
 * Pylon.Setup.Model.Properties.Resources, embedded in this assembly.
 */
namespace Pylon.Setup.Model.Properties
{
    /// <summary>
    ///   Strongly typed access to the model's resources (Resources.resx).
    /// </summary>
    public class Resources
    {
        /// <summary>
        /// Created once, before the first property read. Each property asks it again on every read,
        /// for the current UI culture, and gets null when the key is absent.
        /// </summary>
        private static readonly global::System.Resources.ResourceManager ResourceManager = new global::System.Resources.ResourceManager("Pylon.Setup.Model.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// In every property here the key string is exactly the property's own name, so renaming a
        /// property means renaming the resx entry as well.
        /// </summary>
        public static string AppTitle => ResourceManager.GetString("AppTitle");

        public static string PylonParallelSetupDetect => ResourceManager.GetString("PylonParallelSetupDetect");

        public static string ErrorDisplayHelpMessage => ResourceManager.GetString("ErrorDisplayHelpMessage");

        public static string RebootPendingMessage => ResourceManager.GetString("RebootPendingMessage");

        public static string RebootPendingCaption => ResourceManager.GetString("RebootPendingCaption");

        public static string LegacyInstallerDetectedCaption => ResourceManager.GetString("LegacyInstallerDetectedCaption");

        public static string LegacyPylonUninstallCanceledText => ResourceManager.GetString("LegacyPylonUninstallCanceledText");

        /// <summary>
        /// Message and caption keys come in pairs, one pair per notice or question.
        /// </summary>
        public static string DowngradeMessage => ResourceManager.GetString("DowngradeMessage");

        public static string DowngradeCaption => ResourceManager.GetString("DowngradeCaption");

        /// <summary>
        /// The two upgrade messages share the single UpgradeConfirmationCaption key below.
        /// </summary>
        public static string UpgradeRelatedProductConfirmationMessage => ResourceManager.GetString("UpgradeRelatedProductConfirmationMessage");

        public static string DestructiveUpgradeRelatedProductConfirmationMessage => ResourceManager.GetString("DestructiveUpgradeRelatedProductConfirmationMessage");

        public static string UpgradeConfirmationCaption => ResourceManager.GetString("UpgradeConfirmationCaption");

        public static string SideBySideInstallConfirmationMessage => ResourceManager.GetString("SideBySideInstallConfirmationMessage");

        public static string SideBySideInstallConfirmationCaption => ResourceManager.GetString("SideBySideInstallConfirmationCaption");

        public static string SideBySideModifyConfirmationMessage => ResourceManager.GetString("SideBySideModifyConfirmationMessage");

        public static string SideBySideModifyConfirmationCaption => ResourceManager.GetString("SideBySideModifyConfirmationCaption");
    }
}
