/*
 * Tracks the boot state of a target CPU and reports each change through BootModeChanged, using
 * SNMP before and around the normal Cpu connection. For a non-routed connection, Connect creates a
 * second service, waits for it and the main service to be connected, and searches for SNMP network
 * adapters. It then reads a fixed set of variables from each adapter and keeps only the adapters
 * whose IP address, host name or node number matches the connection settings. When exactly one
 * adapter remains, its boot phase variable is polled; otherwise the adapter collection is watched
 * for new devices, and base.Connect is called in both cases. Routed connections skip SNMP and
 * connect directly. Shared state is kept in a few flags (_connectingCpu, _disconnectingCpu,
 * _cpuIsConnected, startSNMPSearchWhenServiceIsConnected) and in the adapter dictionary keyed by
 * MAC address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using VALVINOR.AN.PviServices;
using Action = VALVINOR.AN.PviServices.Action;

namespace VALVINOR.AN.Diagnostics.Online
{
    /// <summary>
    /// Disposable Cpu subclass that uses SNMP to find the target's boot state, and switches to the
    /// base connection's BootMode once that connection is available.
    /// </summary>
    internal sealed class SnmpCpu : Cpu, IDisposable
    {
        #region Ar
        /// <summary>
        /// SNMP variable names, read from each found adapter through ListOfSNMPVariablesToRead and
        /// looked up by name in the adapter's Variables.
        /// </summary>
        private const string _TargetTypeDescription = "targetTypeDescription";
        private const string _ArVersion = "arVersion";
        private const string _ArBootPhase = "arBootPhase";
        private const string _ArBootState = "arState";
        #endregion
        #region IpAddressOrName
        /// <summary>
        /// Variable names used to match an adapter against the connection: the host name or IP
        /// address when the CPU parameters carry an IP, otherwise the node number.
        /// </summary>
        private const string _HostName = "hostName";
        private const string _IpAddress = "ipAddress";
        private const string _Inanodenumber = "inaNodeNumber";
        /// <summary>
        /// Set by Connect when DestinationIpAddress is not a dotted IPv4 address, so that adapters
        /// are matched on their host name variable instead of their IP address variable.
        /// </summary>
        private bool checkHostName;
        #endregion

        /// <summary>
        /// Bounds and default in milliseconds for SNMPResponseTimeout, which is copied to the SNMP
        /// search before each search starts.
        /// </summary>
        private const int MinimalSNMPResponseTimeout = 100;
        private const int DefaultSNMPResponseTimeout = 1000;
        private const int MaximalSNMPResponseTimeout = 15000;

        /// <summary>
        /// Polling interval in milliseconds for the boot phase variable and for the adapter
        /// collection's Changed monitoring.
        /// </summary>
        private const int DefaultSNMPVariableRefreshTime = 1000;

        /// <summary>
        /// Backing delegate for BootModeChanged; it is raised from the BootState property setter.
        /// </summary>
        private BootModeEventHandler bootModeChanged;
        public event BootModeEventHandler BootModeChanged
        {
            // Lock-free subscribe: combine the current delegate with the new handler and publish
            // it only if no other thread replaced the field in the meantime, retrying otherwise.
            add
            {
                BootModeEventHandler eventHandler;
                BootModeEventHandler tmpEvent = bootModeChanged;
                do
                {
                    eventHandler = tmpEvent;
                    BootModeEventHandler newEvent = (BootModeEventHandler)Delegate.Combine(eventHandler, value);
                    tmpEvent = Interlocked.CompareExchange<BootModeEventHandler>(ref bootModeChanged, newEvent, eventHandler);
                }
                while (tmpEvent != eventHandler);
            }
            // Same compare-and-swap retry loop as add, using Delegate.Remove so that concurrent
            // unsubscribes do not lose each other's changes.
            remove
            {
                BootModeEventHandler eventHandler;
                BootModeEventHandler tmpEvent = bootModeChanged;
                do
                {
                    eventHandler = tmpEvent;
                    BootModeEventHandler newEvent = (BootModeEventHandler)Delegate.Remove(eventHandler, value);
                    tmpEvent = Interlocked.CompareExchange<BootModeEventHandler>(ref bootModeChanged, newEvent, eventHandler);
                }
                while (tmpEvent != eventHandler);
            }
        }

        /// <summary>
        /// SNMP response timeout in milliseconds, clamped on set to the 100..15000 range.
        /// </summary>
        internal int SNMPResponseTimeout
        {
            get { return snmpResponseTimeout; }
            set
            {
                // Example: setting 50 stores 100, setting 20000 stores 15000, and setting 1000
                // stores 1000 unchanged.
                if (value < MinimalSNMPResponseTimeout)
                    snmpResponseTimeout = MinimalSNMPResponseTimeout;
                else
                    if (value > MaximalSNMPResponseTimeout)
                        snmpResponseTimeout = MaximalSNMPResponseTimeout;
                    else
                        snmpResponseTimeout = value;
            }
        }

        /// <summary>
        /// Current boot state; setting it to a new value raises BootModeChanged. Code that assigns
        /// the bootState field directly changes the state without raising the event.
        /// </summary>
        private BootState BootState
        {
            get { return bootState; }
            set
            {
                // Repeated assignments of the same state are ignored, so listeners see each change
                // only once.
                if (bootState == value)
                    return;

                bootState = value;

                // With no subscribers, the state is stored but no error text is collected and
                // nothing is traced.
                if (bootModeChanged == null)
                    return;

                string errorText = string.Empty;
                // The error text is only fetched when the base reports a nonzero error code; any
                // exception while reading it is traced and the text stays empty.
                try
                {
                    if (base.ErrorCode != 0)
                        errorText = base.ErrorText;
                }
                catch (Exception ex)
                {
                    Statics.TraceException(ex);
                }

                Statics.TraceError(bootState.ToString());

                // For Error and Routed, the event carries empty target type and runtime version;
                // every other state reports the values last stored by ReadOutTargetInformation or
                // OnConnected.
                if (bootState == BootState.Error || bootState == BootState.Routed)
                    bootModeChanged(this, new BootModeEventArgs(base.Name, "BootModeChanged", base.ErrorCode, errorText, bootState, string.Empty, string.Empty));
                else
                    bootModeChanged(this, new BootModeEventArgs(base.Name, "BootModeChanged", base.ErrorCode, errorText, bootState, _targetType, _targetRuntimeVersion));
            }
        }

        /// <summary>
        /// True when a connection exists and its Routing string is non-empty; every SNMP helper
        /// returns early in that case.
        /// </summary>
        private bool IsRoutedConnection
        {
            get
            {
                if (this.Connection == null)
                    return false;

                return !string.IsNullOrEmpty(this.Connection.Routing);
            }
        }

        /// <summary>
        /// Backing field for SNMPResponseTimeout; it starts at the default and is only clamped when
        /// set through the property.
        /// </summary>
        private int snmpResponseTimeout = DefaultSNMPResponseTimeout;

        /// <summary>
        /// Set when Connect is called while a disconnect is still in progress; OnDisconnected
        /// checks and clears it.
        /// </summary>
        private bool reConnect;

        /// <summary>
        /// Pending flag meaning an SNMP search should start once the SNMP service connects; both
        /// connection handlers and StartSnmpSearch read or change it.
        /// </summary>
        private bool startSNMPSearchWhenServiceIsConnected;

        private BootState bootState;

        /// <summary>
        /// Found adapters keyed by MAC address (primary key); the matched IP address, host name or
        /// node number is later associated as the secondary key.
        /// </summary>
        private Helpers.MultiKeyDictionary<string, string, NetworkAdapter> snmpDeviceList
            = new Helpers.MultiKeyDictionary<string, string, NetworkAdapter>();

        /// <summary>
        /// Counts adapters whose filtered variable read has finished; it is reset to 0 when the
        /// adapter search completes and compared with the collection count to know when all reads
        /// are done.
        /// </summary>
        private int snmpDevicesSearched = -1;

        /// <summary>
        /// Separate service used only for SNMP, created by InitializeSnmpService and removed by
        /// DeinitializeSnmpService.
        /// </summary>
        private VALVINOR.AN.PviServices.Service snmpService;

        /// <summary>
        /// Guards ActivateSnmpNetworkChangedMonitoring and its counterpart so that the Changed
        /// handler is attached at most once.
        /// </summary>
        private bool snmpNetworkChangedEnabled;

        /// <summary>
        /// MAC address of the single adapter chosen for monitoring; while it matches no dictionary
        /// entry, the monitoring and update methods find no adapter and return early.
        /// </summary>
        private string macAddress = string.Empty;

        /// <summary>
        /// True between InitializeSnmpService and DeinitializeSnmpService; it stops a second
        /// service from being created and decides whether the adapters are cleaned up.
        /// </summary>
        private bool snmpServiceInitialized = false;

        /// <summary>
        /// The seven variables requested from each adapter by ReadFiltered when it is found.
        /// </summary>
        private readonly List<string> ListOfSNMPVariablesToRead = new List<string>()
        {_TargetTypeDescription,_ArVersion,_ArBootPhase,_ArBootState,_HostName,
         _IpAddress, _Inanodenumber};

        private readonly int _snmpVariableRefreshTime;
        private bool _connectingCpu;
        private bool _disconnectingCpu;
        private bool _cpuIsConnected;
        private string _targetType;
        private string _targetRuntimeVersion;

        /// <summary>
        /// Starts in the Offline state and listens to the main service, so that a pending SNMP
        /// search can follow the main service's connection.
        /// </summary>
        public SnmpCpu(VALVINOR.AN.PviServices.Service pService, string pName)
            : base(pService, pName)
        {
            _cpuIsConnected = false;
            _connectingCpu = false;
            _disconnectingCpu = false;
            this.BootState = BootState.Offline;

            this.Service.Connected += OnServiceConnectionChanged;
            this.Service.Disconnected += OnServiceConnectionChanged;

            _snmpVariableRefreshTime = DefaultSNMPVariableRefreshTime;
            snmpServiceInitialized = false;
        }

        /// <summary>
        /// Unhooks from the main service, tears down SNMP and disconnects the base without waiting
        /// for a response; base.Dispose runs in the finally block even if a step throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Service.Connected -= OnServiceConnectionChanged;
                this.Service.Disconnected -= OnServiceConnectionChanged;

                DeinitializeSnmpService();
                base.Disconnect(true);
                this.Remove();
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
            finally
            {
                base.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Starts a connection. Non-routed connections search via SNMP first and reach base.Connect
        /// from the search callbacks; routed ones call base.Connect directly.
        /// </summary>
        public override void Connect()
        {
            try
            {
                Regex ipAddressRegex = new Regex(@"\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b", RegexOptions.None);
                checkHostName = !ipAddressRegex.IsMatch(DestinationIpAddress);

                // A Connect during a running disconnect is only recorded; OnDisconnected acts on
                // reConnect once the disconnect finishes.
                if (_disconnectingCpu)
                {
                    reConnect = true;
                    return;
                }

                // Ignores repeated calls while a connection is being set up or is already up.
                if (_connectingCpu || _cpuIsConnected)
                    return;

                this.BootState = BootState.Offline;
                _connectingCpu = true;

                if (!IsRoutedConnection)
                {
                    InitializeSnmpService();
                    StartSnmpSearch();
                }
                else
                {
                    // Target information comes from SNMP; without it, the values are cleared so
                    // that no stale type or version is reported.
                    _targetType = string.Empty;
                    _targetRuntimeVersion = string.Empty;
                    base.Connect();
                }
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Marks the disconnect as intended, so OnDisconnected does not restart the SNMP search,
        /// then disconnects the base and tears down SNMP.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                if (_disconnectingCpu)
                    return;

                _connectingCpu = false;
                _disconnectingCpu = true;

                base.Disconnect();
                DeinitializeSnmpService();
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// With pNoResponse true the disconnecting flag stays clear, so a later OnDisconnected
        /// takes the branch that restarts the SNMP search.
        /// </summary>
        public override void Disconnect(bool pNoResponse)
        {
            try
            {
                if (_disconnectingCpu)
                    return;

                _connectingCpu = false;
                if (!pNoResponse)
                    _disconnectingCpu = true;

                base.Disconnect(pNoResponse);
                DeinitializeSnmpService();
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Decides the boot state once the base connection reports in; base.OnConnected runs in
        /// finally, even on the early return for errors.
        /// </summary>
        protected override void OnConnected(PviEventArgs pEventArgs)
        {
            try
            {
                // Any nonzero code other than 13034 leaves all state unchanged; 13034 is handled
                // as connected, but the state is forced to Offline further down.
                if (pEventArgs.ErrorCode != 0 && pEventArgs.ErrorCode != 13034)
                    return;

                _cpuIsConnected = true;

                // Forced read of the boot phase through SNMP; if no adapter was chosen,
                // UpdateBootState returns true and leaves the state as it is.
                if (!UpdateBootState(true))
                    this.BootState = BootState.Error;

                if (pEventArgs.ErrorCode == 13034)
                    this.BootState = BootState.Offline;

                // SNMP is kept during StartUp, Firmware and InitUp so the boot phase can still be
                // followed; it is also kept for a plain Offline state, but dropped for Offline
                // caused by 13034.
                if (this.BootState != BootState.StartUp
                    && this.BootState != BootState.Firmware
                    && this.BootState != BootState.InitUp)
                {
                    if (this.BootState != BootState.Offline || pEventArgs.ErrorCode == 13034)
                        DeinitializeSnmpService();
                }

                _connectingCpu = false;

                // Only Error or Routed states are replaced with a state mapped from the base's
                // BootMode; any other state found through SNMP stays.
                if (this.BootState != BootState.Error && this.BootState != BootState.Routed)
                    return;

                if (pEventArgs.ErrorCode == 13034)
                    return;

                // Takes the runtime version from the base connection before the mapped state
                // raises BootModeChanged, so the event carries it.
                _targetRuntimeVersion = base.RuntimeVersion;
                this.BootState = GetMappedBootMode();
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
            finally
            {
                base.OnConnected(pEventArgs);
            }
        }

        /// <summary>
        /// Resets to Offline after the base connection is lost, then either acts on a recorded
        /// reconnect request or, for a disconnect not started by Disconnect, sets up SNMP again to
        /// find the device.
        /// </summary>
        protected override void OnDisconnected(PviEventArgs pEventArgs)
        {
            try
            {
                _cpuIsConnected = false;
                base.OnDisconnected(pEventArgs);
                this.BootState = BootState.Offline;

                if (reConnect)
                {
                    reConnect = false;
                    _connectingCpu = true;
                    this.Connect();
                }
                else if (!_disconnectingCpu)
                {
                    // Any existing SNMP service is torn down first, because InitializeSnmpService
                    // does nothing while snmpServiceInitialized is set.
                    if (snmpServiceInitialized)
                        DeinitializeSnmpService();

                    InitializeSnmpService();
                    StartSnmpSearch();
                }

                // Cleared last so that the branches above can still see whether this disconnect
                // was requested.
                _disconnectingCpu = false;
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Creates the SNMP service named after this CPU, with the same language as the main
        /// service, and hooks its connection events; it does not connect it.
        /// </summary>
        private void InitializeSnmpService()
        {
            try
            {
                if (IsRoutedConnection || snmpServiceInitialized)
                    return;

                snmpService = new VALVINOR.AN.PviServices.Service(string.Format("{0}_SNMP_Service", this.Name));
                snmpService.Language = Service.Language;
                snmpService.Connected += OnSnmpServiceConnectionChanged;
                snmpService.Disconnected += OnSnmpServiceConnectionChanged;

                snmpServiceInitialized = true;
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Stops any search and monitoring, cleans up the adapters if the service was set up, then
        /// unhooks, disconnects and removes the SNMP service; exceptions are traced and leave the
        /// flag unchanged.
        /// </summary>
        private void DeinitializeSnmpService()
        {
            if (IsRoutedConnection)
                return;

            try
            {
                StopSnmpSearch();
                if (snmpServiceInitialized)
                    snmpService.SNMP.NetworkAdapters.Cleanup();

                snmpService.Connected -= OnSnmpServiceConnectionChanged;
                snmpService.Disconnected -= OnSnmpServiceConnectionChanged;
                snmpService.Disconnect(true);
                snmpService.Remove();

                snmpServiceInitialized = false;
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Two-stage start: if the SNMP service is not connected, it only sets the pending flag and
        /// connects it when the main service is up; OnSnmpServiceConnectionChanged then calls this
        /// method again.
        /// </summary>
        private void StartSnmpSearch()
        {
            if (IsRoutedConnection)
                return;

            try
            {
                if (!this.snmpService.IsConnected)
                {
                    this.startSNMPSearchWhenServiceIsConnected = true;

                    // If the main service is not connected yet, OnServiceConnectionChanged
                    // connects the SNMP service later using the pending flag.
                    if (this.Service.IsConnected)
                    {
                        this.snmpService.Timeout = this.Service.Timeout;

                        // The SNMP service connects locally when the main service has no server
                        // name, otherwise to the same server and port.
                        if (string.IsNullOrEmpty(this.Service.Server))
                            this.snmpService.Connect();
                        else
                            this.snmpService.Connect(this.Service.Server, this.Service.Port);
                    }
                    return;
                }

                // The search runs only for TCP and ANSL connections; other device types return
                // without searching.
                if (this.Connection != null
                    && (this.Connection.DeviceType == DeviceType.TCP || this.Connection.DeviceType == DeviceType.ANSL))
                {
                    this.startSNMPSearchWhenServiceIsConnected = false;

                    // Clears monitoring, found adapters, chosen MAC and duplicate flags from any
                    // earlier search before a new one starts.
                    DeactivateSnmpVariableMonitoring();
                    DeactivateSnmpNetworkChangedMonitoring();

                    this.snmpDeviceList.Clear();
                    macAddress = string.Empty;

                    duplicateSecondaryKey = false;
                    duplicatePrimaryKey = false;

                    this.snmpService.SNMP.ResponseTimeout = this.SNMPResponseTimeout;
                    // The handler unsubscribes itself when the search completes, so each search
                    // triggers exactly one adapter search.
                    this.snmpService.SNMP.SearchCompleted += OnSNMPSearchCompleted;
                    this.snmpService.SNMP.Search();
                }
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Stops monitoring, disconnects the SNMP service and empties the adapter dictionary.
        /// </summary>
        private void StopSnmpSearch()
        {
            if (IsRoutedConnection)
                return;

            try
            {
                DeactivateSnmpVariableMonitoring();
                DeactivateSnmpNetworkChangedMonitoring();
                this.snmpService.Disconnect(true);

                // Removes from the last index down so that ElementAt indices of the remaining
                // entries do not shift during removal.
                for (int x = this.snmpDeviceList.Count - 1; x >= 0; x--)
                {
                    this.snmpDeviceList.RemoveByPrimaryKey(this.snmpDeviceList.ElementAt(x).Key);
                }
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Starts polling the chosen adapter's boot phase every _snmpVariableRefreshTime ms and
        /// sets Error when the adapter or variable is missing.
        /// </summary>
        private void ActivateSnmpVariableMonitoring()
        {
            if (IsRoutedConnection)
                return;

            try
            {
                NetworkAdapter networkAdapter;
                if (!this.snmpDeviceList.TryGetValueByPrimaryKey(macAddress, out networkAdapter) || networkAdapter == null)
                {
                    this.BootState = BootState.Error;
                    return;
                }

                Variable arBootPhase = networkAdapter.Variables[_ArBootPhase];
                if (arBootPhase == null)
                {
                    this.BootState = BootState.Error;
                    return;
                }

                // activate
                arBootPhase.RefreshTime = _snmpVariableRefreshTime;
                arBootPhase.ValueChanged += OnArSNMPValueChanged;
                arBootPhase.Active = true;

                // deactivate
                Variable arState = networkAdapter.Variables[_ArBootState];
                if (arState != null)
                {
                    arState.RefreshTime = 0;
                    arState.Active = false;
                }

                // Applies the current boot phase right away instead of waiting for the first
                // ValueChanged.
                if (!UpdateBootState())
                    this.BootState = BootState.Error;
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Stops polling the chosen adapter's boot phase; a missing adapter or variable is not an
        /// error here.
        /// </summary>
        private void DeactivateSnmpVariableMonitoring()
        {
            if (IsRoutedConnection)
                return;

            try
            {
                NetworkAdapter networkAdapter;
                if (!this.snmpDeviceList.TryGetValueByPrimaryKey(macAddress, out networkAdapter) || networkAdapter == null)
                {
                    return;
                }

                Variable arBootPhase = networkAdapter.Variables[_ArBootPhase];
                if (arBootPhase == null)
                {
                    return;
                }

                arBootPhase.RefreshTime = 0;
                arBootPhase.Active = false;
                arBootPhase.ValueChanged -= OnArSNMPValueChanged;
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Maps the chosen adapter's boot phase, plus its runtime state when the phase is Ready, to
        /// a BootState. Returns true when nothing is chosen or the update went through, and false
        /// when a variable is missing or an exception occurs.
        /// </summary>
        private bool UpdateBootState(bool pForceUpdate = false)
        {
            NetworkAdapter networkAdapter;
            if (!this.snmpDeviceList.TryGetValueByPrimaryKey(macAddress, out networkAdapter) || networkAdapter == null)
            {
                return true;
            }

            try
            {
                Variable variableBootMode = networkAdapter.Variables[_ArBootPhase];
                if (variableBootMode == null)
                    return false;

                int errorCode = -1;
                // The error code from the forced read is not checked; Value is used as it stands
                // after the read.
                if (pForceUpdate) errorCode = variableBootMode.ReadValue(true);

                int bootModeValue = (int)variableBootMode.Value;
                BootState mappedBootMode = ConvertValue2BootState(bootModeValue);

                bool updateBootMode = true;
                // For Ready, the runtime state value is added to the boot phase value, and the sum
                // must itself be a defined BootState or the result is Error.
                if (mappedBootMode == BootState.Ready) // if ready read et runtimeState
                {
                    Variable variableRuntimeMode = networkAdapter.Variables[_ArBootState];
                    if (variableRuntimeMode == null)
                        return false;

                    errorCode = variableRuntimeMode.ReadValue(true);

                    // A failed or invalid runtime state read keeps the previous state instead of
                    // reporting plain Ready.
                    if (errorCode == 0 && variableRuntimeMode.DataValid)
                        mappedBootMode = ConvertValue2BootState(bootModeValue + (int)variableRuntimeMode.Value);
                    else
                        updateBootMode = false;

                    // Once the CPU is connected and the target is Ready, SNMP is no longer needed
                    // and is torn down; before the connection, the Ready state is not applied.
                    if (_cpuIsConnected)
                        DeinitializeSnmpService();
                    else
                        updateBootMode = false;
                }

                if (updateBootMode)
                    BootState = mappedBootMode;

                return true;
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
                return false;
            }
        }

        /// <summary>
        /// Casts the raw SNMP value to BootState; any integer without a named member maps to Error.
        /// </summary>
        private static BootState ConvertValue2BootState(int pValue)
        {
            if (!System.Enum.IsDefined(typeof(BootState), pValue))
            {
                return BootState.Error;
            }

            return (BootState)pValue;
        }

        /// <summary>
        /// Derives the boot state from the base connection's BootMode for when SNMP gives no usable
        /// result; every unlisted mode maps to Offline.
        /// </summary>
        private BootState GetMappedBootMode()
        {
            switch (base.BootMode)
            {
                case BootMode.Run:
                case BootMode.Diag:
                case BootMode.Home:
                    return BootState.ReadyRun;
                case BootMode.Service:
                    return BootState.ReadyService;
                case BootMode.RTInitial:
                    return BootState.ReadyDiagnose;
                case BootMode.Error:
                    return BootState.Error;
                case BootMode.BootAR:
                    return BootState.BootAR;
                default:
                    return BootState.Offline;
            }
        }

        /// <summary>
        /// Runs after an adapter's filtered read. It drops adapters with no variables, disconnects
        /// ones no longer in the dictionary, and sends the rest to matching by IP address or node
        /// number.
        /// </summary>
        private void CheckNetworkAdapter(NetworkAdapter pNetworkAdapter)
        {
            if (pNetworkAdapter == null)
            {
                return;
            }

            try
            {
                // An adapter that returned no variables cannot be matched and is removed from the
                // dictionary.
                if (pNetworkAdapter.Variables.Count <= 0)
                {
                    snmpDeviceList.RemoveByPrimaryKey(pNetworkAdapter.MACAddress);
                    return;
                }

                if (!snmpDeviceList.ContainsPrimaryKey(pNetworkAdapter.MACAddress))
                {
                    pNetworkAdapter.Variables.Disconnect(true);
                    pNetworkAdapter.Disconnect(true);
                    return;
                }

                // The match key follows the CPU parameter string: an IP setting selects address or
                // host name matching, otherwise the node number is compared.
                bool isTcpIp = CheckIpAddress();

                if (isTcpIp)
                {
                    CheckNetworkAdaptersIpAddress(pNetworkAdapter);
                }
                else
                {
                    CheckNetworkAdaptersNodeNumber(pNetworkAdapter);
                }
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// True when a TCP or ANSL connection's CPU parameter string contains "/DAIP=" or "/IP=";
        /// all other cases return false.
        /// </summary>
        private bool CheckIpAddress()
        {
            bool isTcpIp = false;

            if (this.Connection.DeviceType == DeviceType.TCP &&
                (this.Connection.TcpIp.CpuParameterString.Contains("/DAIP=") || this.Connection.TcpIp.CpuParameterString.Contains("/IP=")))
            {
                isTcpIp = true;
            }

            if (this.Connection.DeviceType == DeviceType.ANSL &&
                (this.Connection.ANSLTcp.CpuParameterString.Contains("/DAIP=") || this.Connection.ANSLTcp.CpuParameterString.Contains("/IP=")))
            {
                isTcpIp = true;
            }

            return isTcpIp;
        }

        /// <summary>
        /// Keeps the adapter only if its host name or IP address equals DestinationIpAddress, then
        /// records that value as its secondary key and disconnects the variables not needed for
        /// monitoring.
        /// </summary>
        private void CheckNetworkAdaptersIpAddress(NetworkAdapter pNetworkAdapter)
        {
            if (pNetworkAdapter == null)
            {
                return;
            }

            try
            {
                string ipAddress;

                Variable variableIpAddress;

                if (checkHostName)
                {
                    variableIpAddress = pNetworkAdapter.Variables[_HostName];
                }
                else
                {
                    variableIpAddress = pNetworkAdapter.Variables[_IpAddress];
                }

                // Uses the value already read by ReadFiltered when it is valid, and tries one
                // forced read otherwise; if that fails, the adapter is disconnected and removed.
                if (!variableIpAddress.DataValid)
                {
                    int errorCode = variableIpAddress.ReadValue(true);

                    if (errorCode == 0 && variableIpAddress.DataValid)
                    {
                        ipAddress = variableIpAddress.Value.ToString();
                    }
                    else
                    {
                        pNetworkAdapter.Variables.Disconnect(true);
                        pNetworkAdapter.Disconnect(true);
                        snmpDeviceList.RemoveByPrimaryKey(pNetworkAdapter.MACAddress);
                        return;
                    }
                }
                else
                {
                    ipAddress = variableIpAddress.Value.ToString();
                }

                // Exact, case-sensitive string comparison; for example "PLC1" and "plc1" do not
                // match, and the adapter is removed.
                if (!ipAddress.Equals(this.DestinationIpAddress))
                {
                    pNetworkAdapter.Variables.Disconnect(true);
                    pNetworkAdapter.Disconnect(true);
                    snmpDeviceList.RemoveByPrimaryKey(pNetworkAdapter.MACAddress);
                    return;
                }

                // A second adapter reporting the same address marks a duplicate; the field is set
                // directly, so no event is raised until the read round ends.
                if (snmpDeviceList.ContainsSecondaryKey(ipAddress))
                {
                    bootState = BootState.Error;
                    duplicateSecondaryKey = true;
                }

                snmpDeviceList.Associate(ipAddress, pNetworkAdapter.MACAddress);

                DisconnectUnusedNetworkAdapterVariables(pNetworkAdapter);
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
                pNetworkAdapter.Variables.Disconnect(true);
                pNetworkAdapter.Disconnect(true);
            }
        }

        /// <summary>
        /// Target address from the ANSL settings for ANSL connections, and from the TCP/IP settings
        /// for every other device type.
        /// </summary>
        private string DestinationIpAddress
        {
            get
            {
                if (this.Connection.DeviceType == DeviceType.ANSL)
                    return this.Connection.ANSLTcp.DestinationIpAddress;
                else
                    return this.Connection.TcpIp.DestinationIpAddress;
            }
        }

        /// <summary>
        /// Same flow as CheckNetworkAdaptersIpAddress, but it compares the adapter's node number,
        /// as text, with the TCP/IP destination station.
        /// </summary>
        private void CheckNetworkAdaptersNodeNumber(NetworkAdapter pNetworkAdapter)
        {
            if (pNetworkAdapter == null)
            {
                return;
            }

            try
            {
                string NodeNumber;

                Variable variableNodeNumber = pNetworkAdapter.Variables[_Inanodenumber];


                if (!variableNodeNumber.DataValid)
                {
                    int errorCode = variableNodeNumber.ReadValue(true);

                    if (errorCode == 0 && variableNodeNumber.DataValid)
                    {
                        NodeNumber = variableNodeNumber.Value.ToString();
                    }
                    else
                    {
                        pNetworkAdapter.Variables.Disconnect(true);
                        pNetworkAdapter.Disconnect(true);
                        snmpDeviceList.RemoveByPrimaryKey(pNetworkAdapter.MACAddress);
                        return;
                    }
                }
                else
                {
                    NodeNumber = variableNodeNumber.Value.ToString();
                }

                // Both sides are compared as strings, so the station number is turned into text
                // before the check.
                if (!NodeNumber.Equals(this.Connection.TcpIp.DestinationStation.ToString()))
                {
                    pNetworkAdapter.Variables.Disconnect(true);
                    pNetworkAdapter.Disconnect(true);
                    snmpDeviceList.RemoveByPrimaryKey(pNetworkAdapter.MACAddress);
                    return;
                }

                // Two adapters with the same node number are treated as a duplicate, the same way
                // as a repeated IP address.
                if (snmpDeviceList.ContainsSecondaryKey(NodeNumber))
                {
                    bootState = BootState.Error;
                    duplicateSecondaryKey = true;
                }

                snmpDeviceList.Associate(NodeNumber, pNetworkAdapter.MACAddress);

                DisconnectUnusedNetworkAdapterVariables(pNetworkAdapter);
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
                pNetworkAdapter.Variables.Disconnect(true);
                pNetworkAdapter.Disconnect(true);
            }
        }

        /// <summary>
        /// Stores target type and runtime version from the matched adapter, then disconnects every
        /// variable except boot phase and runtime state, which monitoring still needs.
        /// </summary>
        private void DisconnectUnusedNetworkAdapterVariables(NetworkAdapter pNetworkAdapter)
        {
            if (pNetworkAdapter == null)
            {
                return;
            }

            ReadOutTargetInformation(pNetworkAdapter);

            foreach (Variable variable in pNetworkAdapter.Variables.Values)
            {
                if (variable.Name.Equals(_ArBootPhase) || variable.Name.Equals(_ArBootState))
                {
                    continue;
                }

                variable.Disconnect();
            }
        }

        /// <summary>
        /// Copies target type description and runtime version from the adapter; a missing variable
        /// or a non-string value leaves an empty string, and the result is trimmed.
        /// </summary>
        private void ReadOutTargetInformation(NetworkAdapter pNetworkAdapter)
        {
            if (pNetworkAdapter == null)
            {
                return;
            }

            try
            {
                _targetType = (string)pNetworkAdapter.Variables[_TargetTypeDescription].Value;
            }
            catch
            {
                _targetType = string.Empty;
            }

            _targetType = _targetType.Trim();

            try
            {
                _targetRuntimeVersion = (string)pNetworkAdapter.Variables[_ArVersion].Value;
            }
            catch
            {
                _targetRuntimeVersion = string.Empty;
            }

            _targetRuntimeVersion = _targetRuntimeVersion.Trim();
        }

        /// <summary>
        /// Polls the SNMP adapter collection and reacts to new adapters through
        /// OnNetworkAdaptersChanged; used when the search did not end with exactly one matching
        /// adapter.
        /// </summary>
        private void ActivateSnmpNetworkChangedMonitoring()
        {
            if (snmpNetworkChangedEnabled)
                return;

            snmpNetworkChangedEnabled = true;
            this.snmpService.SNMP.NetworkAdapters.RefreshTime = _snmpVariableRefreshTime;
            this.snmpService.SNMP.NetworkAdapters.Changed += OnNetworkAdaptersChanged;
        }

        /// <summary>
        /// Stops collection polling by setting RefreshTime to 0 and detaches the handler.
        /// </summary>
        private void DeactivateSnmpNetworkChangedMonitoring()
        {
            if (!snmpNetworkChangedEnabled)
                return;

            this.snmpService.SNMP.NetworkAdapters.RefreshTime = 0;
            this.snmpService.SNMP.NetworkAdapters.Changed -= OnNetworkAdaptersChanged;
            snmpNetworkChangedEnabled = false;
        }

        /// <summary>
        /// Set when two adapters share an address or node number (secondary) or a MAC address
        /// (primary); the final step in OnNetworkAdapterSNMPVariablesValuesRead checks the
        /// secondary one.
        /// </summary>
        private bool duplicateSecondaryKey;
        private bool duplicatePrimaryKey;

        #region helper

        /// <summary>
        /// Keeps the SNMP service in step with the main service: a pending search connects it with
        /// the same timeout, server and port, and a main service disconnect also disconnects it.
        /// </summary>
        private void OnServiceConnectionChanged(object pSender, PviEventArgs pEventArgs)
        {
            switch (pEventArgs.Action)
            {
                case Action.Connect:
                    if (this.startSNMPSearchWhenServiceIsConnected)
                    {
                        this.snmpService.Timeout = this.Service.Timeout;

                        if (string.IsNullOrEmpty(this.Service.Server))
                            this.snmpService.Connect();
                        else
                            this.snmpService.Connect(this.Service.Server, this.Service.Port);
                    }
                    break;
                case Action.Disconnect:
                    if (this.snmpService != null)
                        this.snmpService.Disconnect();
                    break;
            }
        }

        /// <summary>
        /// Starts a pending search once the SNMP service connects; the flag is cleared first so
        /// that the call into StartSnmpSearch does not start a second search. A disconnect sets the
        /// flag again, so the next connection searches again.
        /// </summary>
        private void OnSnmpServiceConnectionChanged(object pSender, PviEventArgs pEventArgs)
        {
            switch (pEventArgs.Action)
            {
                case Action.Connect:
                    if (this.startSNMPSearchWhenServiceIsConnected)
                    {
                        this.startSNMPSearchWhenServiceIsConnected = false;
                        this.StartSnmpSearch();
                    }
                    break;
                case Action.Disconnect:
                    this.startSNMPSearchWhenServiceIsConnected = true;
                    break;
            }
        }

        /// <summary>
        /// Second stage of the search: once SNMP discovery ends, it starts the network adapter
        /// search.
        /// </summary>
        private void OnSNMPSearchCompleted(object pSender, ErrorEventArgs pEventArgs)
        {
            if (!(pSender is SimpleNetworkManagementProtocol))
            {
                return;
            }

            this.snmpService.SNMP.SearchCompleted -= OnSNMPSearchCompleted;

            try
            {
                this.snmpService.SNMP.NetworkAdapters.SearchCompleted += OnNetworkAdaptersSearchCompleted;
                this.snmpService.SNMP.NetworkAdapters.Search();
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Final stage of the search: adds each found adapter to the dictionary under its MAC
        /// address and asks it for the variables in ListOfSNMPVariablesToRead.
        /// </summary>
        private void OnNetworkAdaptersSearchCompleted(object pSender, ErrorEventArgs pEventArgs)
        {
            NetworkAdapterCollection networkAdapterCollection = (NetworkAdapterCollection)pSender;
            if (networkAdapterCollection == null)
            {
                return;
            }

            try
            {
                networkAdapterCollection.SearchCompleted -= OnNetworkAdaptersSearchCompleted;

                // Counting restarts for this round and is compared with NetworkAdapters.Count once
                // each adapter's read has finished.
                snmpDevicesSearched = 0;

                duplicatePrimaryKey = false;
                foreach (NetworkAdapter item in networkAdapterCollection.Values)
                {
                    // A MAC already present in the dictionary stops the round, sets Error and goes
                    // straight to base.Connect without reading any variables.
                    if (this.snmpDeviceList.ContainsPrimaryKey(item.MACAddress))
                    {
                        duplicatePrimaryKey = true;
                        break;
                    }
                }

                if (duplicatePrimaryKey)
                {
                    this.BootState = BootState.Error;
                    base.Connect();
                    return;
                }

                foreach (NetworkAdapter networkAdapter in networkAdapterCollection.Values)
                {
                    this.snmpDeviceList.Add(networkAdapter.MACAddress, networkAdapter);

                    networkAdapter.Variables.ValuesReadFiltered += OnNetworkAdapterSNMPVariablesValuesRead;
                    networkAdapter.Variables.ReadFiltered(ListOfSNMPVariablesToRead);
                }
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Handles one adapter found after a Changed event: a MAC that is already known sets Error
        /// and connects; otherwise the adapter is added and its variables are read like those of
        /// the first search.
        /// </summary>
        private void OnNetworkAdapterSearchCompleted(object pSender, ErrorEventArgs pEventArgs)
        {
            NetworkAdapter networkAdapter = (NetworkAdapter)pSender;
            if (networkAdapter == null)
            {
                return;
            }

            try
            {
                if (this.snmpDeviceList.ContainsPrimaryKey(networkAdapter.MACAddress))
                {
                    networkAdapter.SearchCompleted -= OnNetworkAdapterSearchCompleted;
                    duplicatePrimaryKey = true;
                    this.BootState = BootState.Error;
                    base.Connect();
                    return;
                }

                this.snmpDeviceList.Add(networkAdapter.MACAddress, networkAdapter);
                

                networkAdapter.SearchCompleted -= OnNetworkAdapterSearchCompleted;

                networkAdapter.Variables.ValuesReadFiltered += OnNetworkAdapterSNMPVariablesValuesRead;
                networkAdapter.Variables.ReadFiltered(ListOfSNMPVariablesToRead);
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Runs once per adapter read. It validates the adapter and, when the last read of the
        /// round is in, chooses between monitoring one adapter, watching for new adapters, or
        /// reporting a duplicate.
        /// </summary>
        private void OnNetworkAdapterSNMPVariablesValuesRead(object pSender, ErrorEventArgs pEventArgs)
        {
            try
            {
                SNMPVariableCollection variableCollection = pSender as SNMPVariableCollection;
                if (variableCollection == null)
                {
                    return;
                }

                // Detaches itself first so that a later read on the same collection does not call
                // CheckNetworkAdapter twice.
                variableCollection.ValuesReadFiltered -= OnNetworkAdapterSNMPVariablesValuesRead;
                NetworkAdapter networkAdapter = variableCollection.Parent as NetworkAdapter;
                CheckNetworkAdapter(networkAdapter);
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
                this.BootState = BootState.Error;
            }
            finally
            {
                // Counted in finally so that failed checks still count towards the total. Example:
                // two adapters give a count of 2; if a third appears later, the count reaches 3
                // after its read and this step runs again.
                snmpDevicesSearched++;

                if (snmpDevicesSearched == this.snmpService.SNMP.NetworkAdapters.Count)
                {
                    // If the base connection is already up, the state is refreshed from SNMP; if
                    // that fails or gives Offline, SNMP is dropped and the base BootMode decides.
                    if (this.IsConnected)
                    {
                        if (this.snmpDeviceList.Count == 1)
                        {
                            macAddress = snmpDeviceList.ElementAt(0).Key;
                        }

                        if (!UpdateBootState(true) || this.BootState == BootState.Offline)
                        {
                            DeinitializeSnmpService();
                            this.BootState = GetMappedBootMode();
                        }
                    }

                    if (this.BootState != BootState.Error)
                    {
                        // A single matching adapter is monitored directly. With zero or several,
                        // the collection is watched for changes so that a later adapter can still
                        // be found.
                        if (this.snmpDeviceList.Count == 1)
                        {
                            DeactivateSnmpNetworkChangedMonitoring();

                            // remember first adapter that is found
                            macAddress = snmpDeviceList.ElementAt(0).Key;

                            ActivateSnmpVariableMonitoring();
                            base.Connect();
                        }
                        else
                        {
                            ActivateSnmpNetworkChangedMonitoring();
                            base.Connect();
                        }
                    }
                    else
                        if (duplicateSecondaryKey)
                        {
                            // cleanup
                            for (int x = snmpDeviceList.Count - 1; x >= 0; x--)
                            {
                                KeyValuePair<string, NetworkAdapter> adapter = snmpDeviceList.ElementAt(x);
                                if (adapter.Value != null)
                                {
                                    adapter.Value.Variables.Disconnect(true);
                                    adapter.Value.Disconnect(true);
                                    snmpDeviceList.RemoveByPrimaryKey(adapter.Value.MACAddress);
                                }
                            }

                            _targetType = string.Empty;
                            _targetRuntimeVersion = string.Empty;
                            // Setting the field to Undefined first makes the following Error
                            // assignment a real change, so BootModeChanged fires even if the state
                            // already was Error.
                            bootState = BootState.Undefined;
                            this.BootState = BootState.Error;
                            base.Connect();
                        }
                }
            }
        }

        /// <summary>
        /// Reacts to new adapters while monitoring is on; when the base connection is up,
        /// monitoring is switched off first, so this reaction happens once.
        /// </summary>
        private void OnNetworkAdaptersChanged(object pSender, CollectionErrorEventArgs pEventArgs)
        {
            if (pEventArgs == null
                || pEventArgs.NewItems.Count <= 0
                || !this.snmpNetworkChangedEnabled)
            {
                return;
            }

            if (this.IsConnected)
                DeactivateSnmpNetworkChangedMonitoring();

            try
            {
                NetworkAdapter adapter;
                // NewItems holds the keys of the added adapters; each adapter is searched and then
                // handled by OnNetworkAdapterSearchCompleted.
                foreach (string pid in pEventArgs.NewItems)
                {
                    adapter = this.snmpService.SNMP.NetworkAdapters[pid];
                    adapter.SearchCompleted += OnNetworkAdapterSearchCompleted;
                    adapter.Search();
                }
            }
            catch (Exception ex)
            {
                Statics.TraceException(ex);
            }
        }

        /// <summary>
        /// Polling callback for the boot phase: an invalid sender sets Error; otherwise the state
        /// is updated from the polled value without a forced read.
        /// </summary>
        private void OnArSNMPValueChanged(object pSender, VariableEventArgs pEventArgs)
        {
            if (pSender == null || !(pSender is Variable))
            {
                this.BootState = BootState.Error;
                return;
            }

            if (!UpdateBootState())
                this.BootState = BootState.Error;
        }
        #endregion helper
    }
}
