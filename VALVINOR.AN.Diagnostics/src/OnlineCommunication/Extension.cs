namespace VALVINOR.AN.Diagnostics.OnlineCommunication
{
    using System.Net.Sockets;
    using VALVINOR.AN.PviServices;

    /// <summary>
    /// This class adds additional functionality to the PviServices, i.e. the 
    /// <see cref="VALVINOR.AN.PviServices.Cpu"/> class.
    /// </summary>
    public static class Extension
    {
        /// <summary>
        /// This method checks whether the the Ansl connection is established. 
        /// </summary>
        /// <param name="cpu">The <see cref="VALVINOR.AN.PviServices.Cpu"/> instance.</param>
        /// <returns><c>true</c> if the connection is established over Ansl.</returns>
        public static bool IsConnectedOverAnsl(this VALVINOR.AN.PviServices.Cpu cpu)
        {
            if (cpu == null || cpu.Connection == null || !cpu.IsConnected)
            {
                return false;
            }

            return cpu.Connection.DeviceType == DeviceType.Ansl;
        }
    }
}
