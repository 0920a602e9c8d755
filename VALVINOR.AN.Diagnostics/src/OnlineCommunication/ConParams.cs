namespace VALVINOR.AN.Diagnostics.OnlineCommunication
{
    /// <summary>
    /// Die Parameter einer Verbindung zur CPU: Device, Device- und Connection-Parameter und die PVI-Linie.
    /// </summary>
    public class ConParams
    {
        public string deviceName;
        public string deviceParam;
        public string connectionParam;
        public PviLine line;

        public ConParams(string deviceName, string deviceParam, string connectionParam, PviLine line)
        {
            this.deviceName = deviceName;
            this.deviceParam = deviceParam;
            this.connectionParam = connectionParam;
            this.line = line;
        }

        /// <summary>
        /// Gets a value indicating whether the connection is established over ANSL (every line but INA).
        /// </summary>
        public bool UseAnsl
        {
            get { return this.line != PviLine.INA; }
        }
    }
}
