/*
 * Manages at most one SnmpCpu. ConnectCpu creates it on the first call under a tick-stamped name,
 * attaches an AsConnection built from the given parameters, and connects. RemoveCpu disconnects,
 * disposes and clears it, so a later ConnectCpu builds a new one. Boot mode changes from the held
 * cpu are forwarded through BootModeChanged with this object as sender. Dispose unsubscribes and
 * disposes the cpu but leaves the field set.
 */
namespace VALVINOR.AN.Diagnostics.Online
{
    using System;
    using VALVINOR.AN.Diagnostics.OnlineCommunication;
    using VALVINOR.AN.PviServices;

    using System.Linq;

    public class SnmpCommunication
    {
        #region Public Events

        /// <summary>
        /// Indicates if the boot mode of the target has changed.
        /// </summary>
        public event BootModeEventHandler BootModeChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Disposes the instance and frees unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_snmpCpu != null)
                {
                    _snmpCpu.BootModeChanged -= this.OnSnmpCpuBootModeChanged;
                    _snmpCpu.Dispose();
                }
            }
            finally
            {
                // Runs even when unsubscribing or disposing throws, forcing a collection and then
                // waiting for pending finalizers.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        public bool ConnectCpu(Service service, string prefCpuName, ConParams param, int pTimeout)
        {
            if (string.IsNullOrEmpty(prefCpuName) || service == null)
            {
                return false;
            }

            try
            {
                if (this._snmpCpu == null)
                {
                    // Appends the tick count as eight hex digits, so Plc1 with tick count
                    // 305419896 becomes Plc1_0x12345678. The renamed value also becomes the
                    // station name at the connection step, but only on the call that creates the
                    // cpu.
                    prefCpuName = string.Format("{0}_0x{1}", prefCpuName, Environment.TickCount.ToString("X8"));
                    this._snmpCpu = new SnmpCpu(service, prefCpuName);

                    // Subscibe for boot mode change events
                    this._snmpCpu.BootModeChanged += this.OnSnmpCpuBootModeChanged;
                }

                if (this._snmpCpu == null)
                {
                    return false;
                }

                // Setting connection parameter specifing the PLC the tool establishes a connection to
                AsConnection connection = new AsConnection(this._snmpCpu);
                connection.SetConnectionParameter(param, prefCpuName);
                this._snmpCpu.Connection = connection;

                // Must follow the Connection assignment, because the SNMP timeout is copied from
                // the new connection before Connect runs.
                this._snmpCpu.SNMPResponseTimeout = this._snmpCpu.Connection.ResponseTimeout;
                this._snmpCpu.Connect();

                return true;
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex, Statics.OutputLocation.None);
                return false;
            }
        }

        public bool RemoveCpu()
        {
            try
            {
                if (this._snmpCpu == null)
                {
                    return false;
                }

                // Unsubscribe from BootModeChanged event
                this._snmpCpu.BootModeChanged -= this.OnSnmpCpuBootModeChanged;
                // Unsubscribing first means events raised while disconnecting are not forwarded.
                this._snmpCpu.Disconnect(true);
                this._snmpCpu.Dispose();

                // Clearing the field lets the next ConnectCpu create a fresh cpu, and a second
                // RemoveCpu returns false.
                this._snmpCpu = null;
                return true;
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex, Statics.OutputLocation.None);
                return false;
            }
        }

        #endregion

        private SnmpCpu _snmpCpu;

        #region Private Methods

        /// <summary>
        /// Handles the boot mode change events.
        /// </summary>
        /// <param name="pSender"></param>
        /// <param name="pEventArgs"></param>
        private void OnSnmpCpuBootModeChanged(object pSender, BootModeEventArgs pEventArgs)
        {
            // Events without arguments are dropped rather than forwarded.
            if (pEventArgs == null)
            {
                return;
            }

            if (this.BootModeChanged != null)
                this.BootModeChanged(this, pEventArgs);
        }

        #endregion
    }
}
