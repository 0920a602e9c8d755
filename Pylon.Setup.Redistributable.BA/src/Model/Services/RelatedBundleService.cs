/*
 * Turns the engine's related-bundle detections into flags that InstallService reads when detection
 * completes. It must be constructed before Detect so that its handler is already attached.
 */
namespace Pylon.Setup.Model.Services
{
    using Pylon.Setup.Model.Engine;
    using Wix = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// Collects the related bundles the engine detects: a newer one (downgrade), an older one (upgrade) and another generation (side by side).
    /// </summary>
    public class RelatedBundleService
    {
        public RelatedBundleService(ISetupEngine setupEngine)
        {
            setupEngine.DetectRelatedBundle += this.OnDetectRelatedBundle;
        }

        public bool IsDowngrade { get; private set; }

        public bool IsUpgrade { get; private set; }

        public bool IsDestructiveUpgrade { get; private set; }

        public bool IsSideBySide { get; private set; }

        /// <summary>
        /// Flags are only ever set and never cleared, so they sum up every related bundle of the
        /// run. IsDestructiveUpgrade stays true once any major upgrade is seen. Side by side
        /// applies only to a Detect relation that matches none of the earlier operations.
        /// </summary>
        private void OnDetectRelatedBundle(object sender, Wix.DetectRelatedBundleEventArgs e)
        {
            if (e.Operation == Wix.RelatedOperation.Downgrade)
            {
                this.IsDowngrade = true;
            }
            else if (e.Operation == Wix.RelatedOperation.MajorUpgrade || e.Operation == Wix.RelatedOperation.MinorUpdate)
            {
                this.IsUpgrade = true;
                this.IsDestructiveUpgrade |= e.Operation == Wix.RelatedOperation.MajorUpgrade;
            }
            else if (e.RelationType == Wix.RelationType.Detect)
            {
                this.IsSideBySide = true;
            }
        }
    }
}
