namespace VALVINOR.AN.Diagnostics.OnlineCommunication
{
    using VALVINOR.AN.PviServices;

    /// <summary>
    /// This class provides a connection to a PLC over a specific device, i.e.
    /// TCP/IP for simulated PLCs and Serial connection to a physical device.
    /// </summary>
    public class AsConnection : Connection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AsConnection"/> class.
        /// </summary>
        /// <param name="pCpu">The associated <see cref="Cpu"/> instance.</param>
        public AsConnection(Cpu pCpu)
            : base(pCpu)
        {
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="VALVINOR.AN.PviServices.Cpu"/> instance is
        /// established over Automation Studio Network Layer (Ansl) device.
        /// </summary>
        public bool UseAnsl { get; private set; }

        /// <summary>
        /// Sets the properties which specify the connection.
        /// </summary>
        /// <param name="parameter">The parameters required to establish the connection.</param>
        /// <param name="pPlcName">The name of the PLC.</param>
        public void SetConnectionParameter(ConParams parameter, string pPlcName)
        {
            this.SetCommonConnectionSettings(parameter);
            this.DeviceName = parameter.deviceName;
            this.StationName = pPlcName;
            this.DeviceParameter = parameter.deviceParam;
            this.ConnectionParameter = parameter.connectionParam;
        }

        /// <summary>
        /// Sets connection settings that are required for establishing a connection
        /// to the PLC target. The settings are shared between a connection established to a serial
        /// and simulated PLC.
        /// </summary>
        /// <param name="parameter">The connection parameters.</param>
        private void SetCommonConnectionSettings(ConParams parameter)
        {
            this.UseAnsl = parameter.UseAnsl;

            if (this.UseAnsl)
            {
                this.DeviceType = DeviceType.Ansl;
            }
            else
            {
                this.DeviceType = DeviceType.Serial;
            }

            this.LineName = OnlineCommunication.PviLineName;
        }

        /// <summary>
        /// Changes the connection parameter.
        /// </summary>
        /// <param name="parameter">The connection parameters.</param>
        public void ChangeConnectionParameter(ConParams parameter)
        {
            this.SetCommonConnectionSettings(parameter);
            this.DeviceParameter = parameter.deviceParam;
            this.ConnectionParameter = parameter.connectionParam;
        }
    }
}
