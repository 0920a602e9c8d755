namespace Pylon.Setup.Redistributable.BA
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// The button with ability to show Vista/W7-style shield.
    /// </summary>
    public class ShieldButton : Button
    {
        private static readonly Version VistaVersion = new Version(6, 0);

        private bool elevationRequired;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShieldButton"/> class.
        /// </summary>
        public ShieldButton()
        {
            this.FlatStyle = FlatStyle.System;
        }

        /// <summary>
        /// Gets or sets a value indicating whether Shield should be displayed on the button.
        /// Setting this property works ONLY on Vista and above.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if elevation required; otherwise, <c>false</c>.
        /// </value>
        public bool ElevationRequired
        {
            get
            {
                return this.elevationRequired;
            }

            set
            {
                this.elevationRequired = value;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                    Environment.OSVersion.Version >= VistaVersion)
                {
                    try
                    {
                        this.SetElevationRequiredState(value);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }
    }
}
