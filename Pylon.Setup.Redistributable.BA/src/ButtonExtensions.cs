namespace Pylon.Setup.Redistributable.BA
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// Extensions of buttons.
    /// </summary>
    public static class ButtonExtensions
    {
        private const int BCM_SETSHIELD = 0x160C;

        /// <summary>Shows or hides the UAC shield on the button (Vista and above).</summary>
        public static void SetElevationRequiredState(this Button button, bool required)
        {
            SendMessage(new HandleRef(button, button.Handle), BCM_SETSHIELD, IntPtr.Zero, required ? new IntPtr(1) : IntPtr.Zero);
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(HandleRef hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
