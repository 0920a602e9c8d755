/*
 * Declares the handler signature for events that carry BootModeEventArgs.
 */
namespace VALVINOR.AN.Diagnostics.Online
{
    public delegate void BootModeEventHandler(object sender, BootModeEventArgs e);
}
