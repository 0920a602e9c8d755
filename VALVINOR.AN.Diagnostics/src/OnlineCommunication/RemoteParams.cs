/*
 * Holds a remote address and port number for a simulated or TCP/IP link. The constructor stores
 * both without checking them, and either can be replaced later through its setter.
 */
namespace VALVINOR.AN.Diagnostics.OnlineCommunication 
{
    using System.Net.Sockets;

    public class RemoteParams
    {
        #region Constructor
        public RemoteParams(string strRemoteAddress, int nPortNumber)
        {
            this.RemoteAddress = strRemoteAddress;
            this.PortNumber = nPortNumber;
        }
        #endregion

        #region Properties

        // Simulation, TCP/IP
        public string RemoteAddress { get; set; } // IP-address
        public int PortNumber { get; set; }
        #endregion
    }
}
