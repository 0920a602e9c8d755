/*
* Kapselt die CPU-Objekte
*/

namespace VALVINOR.AN.Diagnostics.OnlineCommunication
{
    using VALVINOR.AN.Diagnostics.Online;
    using VALVINOR.AN.PviServices;
    using VALVINOR.Core;
    using VALVINOR.Core.Interop;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using SystemInfo = System.Environment;

    /// <summary>
    /// Singleton around one PVI Service, one central Cpu and an optional SNMP cpu. Connect, change
    /// and disconnect requests are never run side by side: ExecuteCommand starts one only when
    /// actualCommand is None and the service is connected, and otherwise puts it in commandQueue.
    /// The PVI callbacks OnServiceConnected, OnCpuConnected, OnConnectionChanged and
    /// OnCpuDisconnected later call ExecuteNextCommand to move the queue on. Callers learn the
    /// outcome from ConnectionReady, not from the return value of ConnectCpu.
    /// </summary>
    public class OnlineCommunication
    {
        #region Konstanten

        private const int SnmpTimeout = 0;
        /// <summary>
        /// Milliseconds that GetPartnerCpu blocks while it waits for the partner's Connected event.
        /// </summary>
        private const int PartnerCpuConnectTimeout = 10000;
        private const string SNMPCpuName = "SNMP_Cpu";

        /// <summary>
        /// Return code of Cpu.ChangeConnection that ChangeConnection handles as a change to the
        /// connection already in use. It finishes that case at once through Connected.
        /// </summary>
        private const int ErrorChangeConnectionToSameConnection = 4804;

        #endregion Konstanten

        #region Klassenmember
        /// <summary>
        /// Set by GetOnlineCommunication. Cleared only in OnServiceDisconnected at the end of
        /// teardown, so IsInitialized turns false and the next GetOnlineCommunication builds a new
        /// object.
        /// </summary>
        private static OnlineCommunication instance = null;

        public event BootModeEventHandler SNMP_BootModeChanged;

        public event EventHandler<PviEventArgs> ModuleDownloadReady;
        public event EventHandler<ModuleEventArgs> ModuleDownloadProgress;
        
        /// <summary>
        /// Raised with the central Cpu as sender. It fires when a connect or change finishes, on an
        /// unexpected connect, and also on every cpu Disconnected event.
        /// </summary>
        public event EventHandler<PviEventArgs> ConnectionReady;
        public event EventHandler ConnectionChangedToSameConnection;

        private Service onlineService = null;
        private Cpu onlineCpu = null;
        private Cpu partnerCpu = null;
        private AsConnection onlineConnection = null;
        private VALVINOR.Core.Logger onlineLogger = null;
        /// <summary>
        /// Incremented under partnerCpuLock by each GetPartnerCpu call and never decremented, so
        /// each partner cpu name in a process run gets a different number.
        /// </summary>
        private int partnerCpuCounter = 0;
        private SnmpCommunication _snmpCommunication = null;
        /// <summary>
        /// The TickCount suffix makes the service name depend on the time the object is created.
        /// </summary>
        private readonly string _serviceName = "AS_Service_" + SystemInfo.TickCount;
        /// <summary>
        /// Serializes GetPartnerCpu, including its wait of up to PartnerCpuConnectTimeout, so a
        /// second caller blocks until the first has its cpu.
        /// </summary>
        private object partnerCpuLock = new object();
        private readonly string _cpuName = "ASCpuObject_" + SystemInfo.TickCount;
        /// <summary>
        /// Set while teardown waits for asynchronous Disconnected callbacks. OnCpuDisconnected and
        /// OnServiceDisconnected check it to carry the teardown on.
        /// </summary>
        private bool _doDeinitialize = false;
        /// <summary>
        /// Records that the handlers are attached to onlineCpu, so ConnectCpu attaches them only
        /// once. FinalDisconnectCpu clears it after it detaches them.
        /// </summary>
        private bool _onceConnected = false;
        /// <summary>
        /// Current connection parameters. ConnectCpu replaces them, the fallback commands overwrite
        /// their line, and a final disconnect with an empty queue resets them to empty INA values.
        /// </summary>
        public ConParams conParams;

        /// <summary>
        /// Which PVI callback is expected next. OnCpuConnected and OnCpuDisconnected branch on it,
        /// and ExecuteNextCommand resets it to None.
        /// </summary>
        enum EventState { None, Connecting, Disconnecting, Changing, ConnectingService }
        EventState cpuState = EventState.None;

        /// <summary>
        /// Requests that can be queued. The WithINAFallback variants check an ANSL result in
        /// Connected and may go on to DoChangeINAFallback. DoChangeANSL is used only when that INA
        /// retry fails.
        /// </summary>
        enum Command { None, DoConnect, DoConnectWithINAFallback, DoChange, DoChangeWithINAFallback, DoChangeINAFallback, DoChangeANSL, DoDisconnect };
        /// <summary>
        /// None means idle. Any other value means an operation is waiting for its PVI callback to
        /// finish.
        /// </summary>
        Command actualCommand = Command.None;
        /// <summary>
        /// FIFO list of pending commands. ExecuteNextCommand takes entries from the front.
        /// </summary>
        List<Command> commandQueue = new List<Command>();
        public static readonly string PviLineName = "AS_Line_" + System.Environment.TickCount;
        /// <summary>
        /// AnslConnectionIsOkay compares the cpu runtime version against this. A lower version
        /// makes Connected or ConnectedUnexpected switch to INA.
        /// </summary>
        internal static readonly ARVersion MinimalANSLVersion = new ARVersion("A4.08");

        #endregion Klassenmember

        #region ServiceParameter

        /// <summary>
        /// Each service setting is paired with a Set flag so that
        /// ConfigureServiceObjectBeforeConnect applies only values that were given explicitly. They
        /// are static so they can be set before the singleton exists.
        /// </summary>
        static private int _processTimeout = 0;
        static private bool _processTimeoutSet = false;
        static private int _timeout = 0;
        static private bool _timeoutSet = false;
        static private int _retryTimeout = 0;
        static private bool _retryTimeoutSet = false;
        static private int _messageLimitation = 0;
        static private bool _messageLimitationSet = false;
        /// <summary>
        /// Read only by InitializeService when it connects remotely. FinalDisconnectCpu and a final
        /// disconnect reset it to an empty address and port 0.
        /// </summary>
        static RemoteParams _remoteParams = new RemoteParams("", 0);
        static private bool _isRemoteConnection = false;

        /// <summary>
        /// Taken from pg.ini in the constructor and writable through UseSnmp. InitializeSnmp,
        /// ConnectSnmpCpu and RemoveSnmpCpu all return early when it is false.
        /// </summary>
        bool useSnmp;
        /// <summary>
        /// Makes ConnectCpu create the SnmpCommunication object only on its first call.
        /// </summary>
        bool snmpInitialized;

        /// <summary>
        /// Write-only. The SNMP methods read the flag at the moment they are called.
        /// </summary>
        public bool UseSnmp { set => useSnmp = value;  }

        /// <summary>
        /// True when the configured connection object has device type ANSLTcp, whether or not the
        /// cpu is connected yet. Connected and ConnectedUnexpected use it to decide on an INA
        /// fallback.
        /// </summary>
        private bool IsConnectionSetToAnsl
        {
            get
            {
                return
                    this.onlineCpu != null
                    && this.onlineCpu.Connection != null
                    && this.onlineCpu.Connection.DeviceType == DeviceType.ANSLTcp;
            }
        }
        /// <summary>
        /// True when the configured connection object has device type TcpIp, which Connected treats
        /// as an INA connection when it decides to retry with ANSL.
        /// </summary>
        private bool IsConnectionSetToIna
        {
            get
            {
                return
                    this.onlineCpu != null
                    && this.onlineCpu.Connection != null
                    && this.onlineCpu.Connection.DeviceType == DeviceType.TcpIp;
            }
        }

        /// <summary>
        /// Asks the central cpu itself; returns false while no cpu object exists.
        /// </summary>
        public bool IsCpuConnectedOverAnsl
        {
            get
            {
                if (this.onlineCpu != null)
                {
                    return this.onlineCpu.IsConnectedOverAnsl();
                }
                else
                {
                    return false;
                }
            }
        }

        #endregion ServiceParameter

        #region Properties

        public bool IsRemoteConnection
        {
            get
            {
                return _isRemoteConnection;
            }
        }

        public static bool IsInitialized
        {
            get
            {
                return instance != null;
            }
        }
        #endregion

        #region Konstruktoren und Destruktor

        /// <summary>
        /// Private so that only GetOnlineCommunication creates the object. It starts with empty INA
        /// parameters and immediately begins connecting the service through InitializeService.
        /// </summary>
        private OnlineCommunication()
        {
            useSnmp = !SnmpDeactivatedViaIniFile();

            this.onlineLogger = VALVINOR.Core.Logger.GetLogger("VALVINOR.AN.Diagnostics.OnlineCommunication");
            this.onlineLogger.Write("", LoggingType.Information);
            this.onlineLogger.Write("Constructor", LoggingType.Debug);
            this.onlineLogger.Write("Using LineName: " + OnlineCommunication.PviLineName, LoggingType.Information);
            this._onceConnected = false;
            this._doDeinitialize = false;
            this.conParams = new ConParams("", "", "", PviLine.INA);
            InitializeService();
        }

        /// <summary>
        /// Creates the singleton on the first call; later calls return the same object until
        /// teardown clears instance.
        /// </summary>
        public static OnlineCommunication GetOnlineCommunication()
        {
            if (instance == null)
            {
                instance = new OnlineCommunication();
            }
            return instance;
        }

        /// <summary>
        /// Reads the key Snmp in section Communication of pg.ini next to the executable, with
        /// default 1. Only an explicit 0 disables SNMP. A missing file or any exception leaves SNMP
        /// enabled.
        /// </summary>
        static private bool SnmpDeactivatedViaIniFile()
        {
            try
            {
                FileInfo fileInfo = new FileInfo(Application.ExecutablePath);
                string iniFilePath = string.Format("{0}\\pg.ini", fileInfo.DirectoryName);
                if (File.Exists(iniFilePath) == false)
                    return false;

                uint iniFlag = IniFile.GetIntValue(iniFilePath, "Communication", "Snmp", (1));
                return (iniFlag == 0);

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs Dispose only while the static instance is still set.
        /// </summary>
        ~OnlineCommunication()
        {
            this.onlineLogger.Write("Destructor", LoggingType.Debug);
            if (OnlineCommunication.instance != null)
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// Starts teardown. DeinitializeService may only start a disconnect and finish later in the
        /// callbacks, while the SNMP cpu is removed right away.
        /// </summary>
        public void Dispose()
        {
            this.DeinitializeService();
            this.DeinitializeSnmp();
            GC.SuppressFinalize(this);
        }

        #endregion Konstruktoren und Destruktor

        #region Service

        /// <summary>
        /// Creates the Service and its handlers once, applies the static settings and connects
        /// locally or through the router. Connect completes asynchronously: commands issued before
        /// OnServiceConnected stay queued, because ExecuteCommand needs IsConnected. Finally it
        /// makes sure the central cpu and the shared AsConnection exist.
        /// </summary>
        private void InitializeService()
        {
            if (this.onlineService == null)
            {
                this.onlineService = new Service(this._serviceName);
                this.onlineService.Language = Properties.Resources.Language;
                this.onlineService.LogicalObjectsUsage = LogicalObjectsUsage.LoggerEntry;
                this.onlineService.Error += new PviEventHandler(OnError);
                this.onlineService.Connected += new PviEventHandler(OnServiceConnected);
                this.onlineService.Disconnected += new PviEventHandler(OnServiceDisconnected);
            }
            if (!this.onlineService.IsConnected)
            {
                this.cpuState = EventState.ConnectingService;
            }
            // Runs before every Connect, so setter values given since the last InitializeService
            // take effect.
            this.ConfigureServiceObjectBeforeConnect();
            if (IsRemoteConnection)
            {
                this.onlineService.Connect(OnlineCommunication._remoteParams.RemoteAddress, OnlineCommunication._remoteParams.PortNumber);
            }
            else
            {
                this.onlineService.Connect();
            }
            if (this.onlineCpu == null)
            {
                InitializeCpu();
            }

            if (this.onlineConnection == null)
            {
                // Built once and reused. ConnectCpu and ChangeConnection only rewrite its
                // parameters.
                this.onlineConnection = new AsConnection(this.onlineCpu);
            }
        }

        /// <summary>
        /// Konfiguriert den Service vor jedem Connect
        /// </summary>
        private void ConfigureServiceObjectBeforeConnect()
        {
            // Values that were never set keep the Service defaults.
            if (_processTimeoutSet == true)
            {
                this.onlineService.ProcessTimeout = _processTimeout;
            }
            if (_timeoutSet == true)
            {
                this.onlineService.Timeout = _timeout;
            }
            if (_retryTimeoutSet == true)
            {
                this.onlineService.RetryTime = _retryTimeout;
            }
            if (_messageLimitationSet == true)
            {
                this.onlineService.MessageLimitation = _messageLimitation;
            }
        }

        /// <summary>
        /// Liefert die Collection der Logger.
        /// </summary>
        /// <returns>
        /// ArrayList mit den umgebohrten PVI-Loggern.
        /// </returns>
        public ArrayList GetLoggerCollection()
        {
            return this.onlineService.LoggerCollections;
        }

        /// <summary>
        /// Die PVI-Logger-Collection wird gelöscht.
        /// </summary>
        public void ResetLoggerCollection()
        {
            this.onlineService.LoggerCollections.Clear();
        }

        /// <summary>
        /// Two-phase teardown. If the cpu still has a PVI connection, it sets the flag, disconnects
        /// and returns. OnCpuDisconnected then disposes the cpu and calls this method again. Now
        /// onlineCpu is null, so the service is disconnected, and OnServiceDisconnected disposes it
        /// and clears instance.
        /// </summary>
        private void DeinitializeService()
        {
            if (this.onlineCpu != null)
            {
                if (this.onlineCpu.HasPVIConnection)
                {
                    this._doDeinitialize = true;
                    this.onlineCpu.Disconnect();
                    return;
                }
                else
                {
                    // A cpu without a PVI connection is disposed at once, and the method continues
                    // with the service in the same call.
                    DisposeCpu();
                }
            }
            if (this.onlineService != null)
            {
                this.onlineConnection = null;
                // Set again here because DisposeCpu clears it; OnServiceDisconnected needs it to
                // finish the teardown.
                this._doDeinitialize = true;
                this.onlineService.Disconnect();
            }
        }

        /// <summary>
        /// Rechnereigene Logs werden ausgegeben.
        /// </summary>
        /// <returns>
        /// PVI LoggerEntries
        /// </returns>
        public LoggerEntryCollection GetLoggerEntries()
        {
            return this.onlineService.LoggerEntries;
        }

        /// <summary>
        /// Rechnereigene Logs werden gelöscht - für Serviceobjekt und CPUObjekt.
        /// </summary>
        public void ResetLoggerEntries()
        {
            // Clears the service entries and the entries of each logger of the central cpu, so
            // onlineCpu must not be null. OnConnectionChanged calls it after every connection
            // change.
            this.onlineService.LoggerEntries.Clear();
            foreach (VALVINOR.AN.PviServices.Logger logger in this.onlineCpu.Loggers)
            {
                logger.LoggerEntries.Clear();
            }
        }

        /// <summary>
        /// Removes the given modular archiv from PviService.
        /// (needed to refresh file from file system)
        /// </summary>
        /// <param name="modulePath">Module Path of the Archive</param>
        public void RemoveArchiveFromService(string modulePath)
        {
            onlineService.RemoveArchive(modulePath);
        }

        #endregion Service

        #region SNMP

        private void InitializeSnmp()
        {
            if (!useSnmp)
                return;

            _snmpCommunication = new SnmpCommunication();
        }

        /// <summary>
        /// Removes the previous SNMP cpu and its handler first, so repeated connects and changes
        /// leave one subscription. Then it connects with the current conParams. Called after
        /// ConnectCpu and after a ChangeConnection that returned 0.
        /// </summary>
        private void ConnectSnmpCpu()
        {
            if (!useSnmp)
                return;

            this.RemoveSnmpCpu();

            this._snmpCommunication.ConnectCpu(this.onlineService, SNMPCpuName, this.conParams, SnmpTimeout);
            this._snmpCommunication.BootModeChanged += new BootModeEventHandler(OnBootModeChanged);
        }

        private void RemoveSnmpCpu()
        {
            if (!useSnmp)
                return;

            // Removing a new delegate for the same method detaches the earlier subscription,
            // because delegates compare by target and method.
            this._snmpCommunication.BootModeChanged -= new BootModeEventHandler(OnBootModeChanged);
            this._snmpCommunication.RemoveCpu();
        }

        /// <summary>
        /// Does nothing when no SnmpCommunication was created.
        /// </summary>
        private void DeinitializeSnmp()
        {
            if (this._snmpCommunication == null)
                return;

            this.RemoveSnmpCpu();
            this._snmpCommunication = null;
        }

        #endregion SNMP

        #region Service-Setter

        /// <summary>
        /// Parameter für die Verbindung via Router aktualisieren
        /// </summary>
        /// <param name="strRemoteAddress">
        /// The remote address is a string representing the host name or
        /// IP address of the remote peer.
        /// </param>
        /// <param name="nPortNumber">
        /// Router port number
        /// </param>
        public static void SetRemoteParameters(string strRemoteAddress, Int32 nPortNumber)
        {
            // Takes effect the next time InitializeService connects the service, the only place
            // these values are read.
            _remoteParams.RemoteAddress = strRemoteAddress;
            _remoteParams.PortNumber = nPortNumber;

            // if no remote address is given we do LAN connection
            _isRemoteConnection = !String.IsNullOrEmpty(strRemoteAddress);
        }

        public static string GetRemoteAddress()
        {
            return _remoteParams.RemoteAddress;
        }

        /// <summary>
        /// Die Zeit, wie lange ein einzelner Aufruf auf einer CPU maximal dauern darf (bis zu einer Antwort von der CPU), danach kommt ein Fehler.
        /// Wenn ein Communication-Timeout auf CPU-Objekt und Service-Objekt gesetzt wird, wird der kleinste Wert von beiden benutzt. Der CPU-Wert überschreibt aber den gesetzten Wert des Servce-Objekts.
        /// </summary>
        /// <param name="processTimeout">
        /// Die Dauer in Millisekunden
        /// </param>
        public static void SetProcessTimeout(int processTimeout)
        {
            _processTimeout = processTimeout;
            _processTimeoutSet = true;
        }

        /// <summary>
        /// Die Zeit, die eine Anfrage minimal bleiben soll, damit die Gegenstelle auch darauf antworten kann.
        /// Wenn ein Communication- Timeout auf CPU-Objekt und Service-Objekt gesetzt wird, wird der kleinste Wert von beiden benutzt. Der CPU- Wert überschreibt aber den gesetzten Wert des Service-Objekts.
        /// </summary>
        /// <param name="timeout">
        /// Die Dauer in Millisekunden
        /// </param>
        public static void SetTimeout(int timeout)
        {
            _timeout = timeout;
            _timeoutSet = true;
        }

        /// <summary>
        /// Gibt die Zeitspanne an, die PVI abwartet, bevor es nach einem ungültigen Auftrag erneut versucht den PVI-Server zu kontaktieren
        /// Ein gesetzter RetryTime-Wert wird automatisch an alle PVI-Objekte propagiert,
        /// die diese Eigenschaft unterstützen und denen kein eigener Wert zugewiesen wurde
        /// </summary>
        /// <param name="retryTime">
        /// Die Dauer in Millisekunden
        /// </param>
        public static void SetRetryTimeout(int retryTime)
        {
            _retryTimeout = retryTime;
            _retryTimeoutSet = true;
        }

        /// <summary>
        /// Die maximale Anzahl von PVI-Requests, die für das Service-, für das CPU- oder für ein ausgewähltes Verbindungs-Objekt gesendet werden können.
        /// Ein gesetzter MessageLimitation-Wert wird automatisch an alle PVI-Objekte propagiert, die diese Eigenschaft unterstützen und denen kein eigener Wert zugewiesen wurde
        /// </summary>
        /// <param name="messageLimitation">
        /// Die Anzahl maximaler Messages
        /// </param>
        public static void SetMessageLimitation(int messageLimitation)
        {
            _messageLimitation = messageLimitation;
            _messageLimitationSet = true;
        }

        #endregion Service-Setter

        #region CPU

        /// <summary>
        /// Liefert eine zweite Partner-CPU mit einstellbarer ConnectionParam.
        /// Diese Partner-CPU kann z.B. benutzt werden um einzelne Daten mittels
        /// Variablen-Timestamp abzupollen bzw. um regelmässig kurze Zeit
        /// Modul-Details von allen CPUs bereitzubekommen.
        /// </summary>
        /// <param name="connectionIdentifier">The IP address for the new connection</param>
        /// <returns>partner CPU</returns>
        /// <remarks>The returned CPU must be released via ReleasePartnerCpu(). 
        /// Or use VALVINOR.AN.Diagnostics.Manager.ManagerCmdGet.GetProviderCpu().</remarks>
        public Cpu GetPartnerCpu(string connectionIdentifier)
        {
            return this.GetPartnerCpu(connectionIdentifier, "");
        }

        /// <summary>
        /// Liefert eine zweite Partner-CPU mit einstellbarer ConnectionParam.
        /// Diese Partner-CPU kann z.B. benutzt werden um einzelne Daten mittels
        /// Variablen-Timestamp abzupollen bzw. um regelmäßig kurze Zeit
        /// Modul-Details von allen CPUs bereitzubekommen.
        /// </summary>
        /// <param name="connectionIdentifier">The IP address for the new connection</param>
        /// <param name="optNamePostfix"></param>
        /// <returns>partner CPU</returns>
        /// <remarks>The returned CPU must be released via ReleasePartnerCpu(). 
        /// Or use VALVINOR.AN.Diagnostics.Manager.ManagerCmdGet.GetProviderCpu().</remarks>
        public Cpu GetPartnerCpu(string connectionIdentifier, string optNamePostfix)
        {
            // The whole construction, including the blocking wait, happens under the lock.
            lock (partnerCpuLock)
            {
                // Partner cpus need the central one, so none is made before InitializeCpu has run.
                if (this.onlineCpu == null)
                {
                    return null;
                }
                // With _cpuName "ASCpuObject_N", counter 1 and postfix "X", the name is
                // "ASCpuObject_NPartner1X".
                string cpuName = this._cpuName + "Partner" + (++this.partnerCpuCounter) + optNamePostfix;
                partnerCpu = new Cpu(this.onlineService, cpuName);
                partnerCpu.ApplicationModuleFilter = "*";

                // Copies the central connection string and swaps the target address. Every "/IP="
                // up to the next space is replaced; for example "/IP=A /PT=11160" becomes "/IP=B
                // /PT=11160". Without "/IP=", "/DAIP=" values are replaced instead. If neither is
                // present, the string stays unchanged.
                string connectionParam = this.conParams.connectionParam;

                Regex regex1 = new Regex("/IP=[^ ]*");
                if (regex1.IsMatch(connectionParam))
                {
                    connectionParam = regex1.Replace(connectionParam, "/IP=" + connectionIdentifier);
                }
                else
                {
                    Regex regex2 = new Regex("/DAIP=[^ ]*");
                    connectionParam = regex2.Replace(connectionParam, "/DAIP=" + connectionIdentifier);
                }

                // Device name, device parameter and line are taken from the central conParams;
                // only the address differs.
                ConParams conParams = new ConParams(this.conParams.deviceName, this.conParams.deviceParam, connectionParam, this.conParams.line);
                AsConnection connection = new AsConnection(this.onlineCpu);
                connection.SetConnectionParameter(conParams, cpuName);
                partnerCpu.Connection = connection;

                // Lets the blocking call wait for the asynchronous Connected callback.
                AutoResetEvent connectedEvent = new AutoResetEvent(false);

                this.onlineLogger.Write("GetPartnerCpu(): " + partnerCpu.Connection, LoggingType.Debug);

                this.partnerCpu.Connected += delegate(object s, PviEventArgs a)
                {
                    connectedEvent.Set();
                };
                this.partnerCpu.Connect();
                // The return value of WaitOne is ignored. After PartnerCpuConnectTimeout the cpu
                // is returned whether or not Connected fired, so callers need to check its state.
                connectedEvent.WaitOne(PartnerCpuConnectTimeout);
                return partnerCpu;
            }
        }

        /// <summary>
        /// Gibt die Partner-CPU in den Pool zurück.
        /// </summary>
        /// <param name="pPartnerCpu">Die Partner-CPU.</param>
        public void ReleasePartnerCpu(Cpu pPartnerCpu)
        {
            // Null is ignored. A connected partner first disconnects its child objects and then
            // itself, and it is disposed in every case.
            if (pPartnerCpu == null)
            {
                return;
            }
            
            if (pPartnerCpu.HasPVIConnection == true)
            {
                pPartnerCpu.DisconnectChildObjects();
                pPartnerCpu.Disconnect();
            }

            pPartnerCpu.Dispose();
        }

        public Cpu GetCentralCpu()
        {
            return this.onlineCpu;
        }

        /// <summary>
        /// The AsConnection set here is only a starting value; ConnectCpu later assigns the shared
        /// onlineConnection.
        /// </summary>
        private void InitializeCpu()
        {
            this.onlineCpu = new Cpu(this.onlineService, _cpuName);
            this.onlineCpu.ApplicationModuleFilter = "*";
            this.onlineCpu.Connection = new AsConnection(this.onlineCpu);
        }

        /// <summary>
        /// Derives the line from flags in the connection string and strips those flags before
        /// connecting.
        /// </summary>
        public Cpu ConnectCpu(string pDeviceName, string pDeviceParam, string pConnectionParam)
        {
            PviLine line = GetLineToConnect(pDeviceParam, ref pConnectionParam);
            return ConnectCpu(pDeviceName, pDeviceParam, pConnectionParam, line);
        }

        public PviLine GetLineToConnect(string pDeviceName, ref string pConnectionParam)
        {
            if (pConnectionParam.Contains("/INA=1"))
            {
                // we cannot remove /INA=0 -> is automatic anslconnection
                pConnectionParam = pConnectionParam.Replace(@"/INA=1", "");
                return PviLine.INA;
            }
            if (pConnectionParam.Contains("/INA=0"))
            {
                pConnectionParam = pConnectionParam.Replace(@"/INA=0", "");
                return PviLine.ANSL;
            }
            else if (pConnectionParam.Contains(@"/DAIP=127.0.0.1"))
            {
                // ANSL Connection is represented trough ASTCP,nnn.nnn.nnn.nnn,11159, SERddddddddd
                return PviLine.INA;
            }
            if (pConnectionParam.Contains(@"/DA=") || pConnectionParam.Contains(@"/CN"))
            {
                // /DA= or /CN always mean an INA connection
                return PviLine.INA;
            }
            return PviLine.Automatic_ANSL_INA;
        }

        /// <summary>
        /// Returns the central cpu at once; the connection is made asynchronously and reported
        /// through ConnectionReady. conParams is replaced before the command is run or queued. A
        /// queued command therefore uses whatever parameters are current when it runs, not the ones
        /// of the call that queued it.
        /// </summary>
        public Cpu ConnectCpu(string pDeviceName, string pDeviceParam, string pConnectionParam, PviLine line)
        {
            this.onlineLogger.Write("ConnectCpu() Start - Line=" + line.ToString(), LoggingType.Debug);

            if (!snmpInitialized)
            {
                this.InitializeSnmp();
                snmpInitialized = true;
            }

            // Only logs a warning when an ANSL-capable line has no /PT= parameter; the connect
            // still goes ahead.
            if (line == PviLine.ANSL || line == PviLine.Automatic_ANSL_INA)
            {
                if (!pConnectionParam.Contains("/PT="))
                {
                    this.onlineLogger.Write("Warning: No PT Parameter in ANSL-Connection-String " + pConnectionParam, LoggingType.Error);
                }
            }

            if (this.onlineCpu == null)
            {
                this.InitializeCpu();
            }

            this.conParams = new ConParams(pDeviceName, pDeviceParam, pConnectionParam, line);

            ExecuteCommand(CreateCommandForConnect(line));
            return this.onlineCpu;
        }

        /// <summary>
        /// With Automatic_ANSL_INA it chooses DoConnectWithINAFallback or DoChangeWithINAFallback,
        /// and with any other line DoConnect or DoChange. In both cases the choice depends on
        /// whether the cpu already has a PVI connection.
        /// </summary>
        private Command CreateCommandForConnect(PviLine line)
        {
            if (line == PviLine.Automatic_ANSL_INA)
            {
                if (this.onlineCpu.HasPVIConnection == false)
                {
                    return Command.DoConnectWithINAFallback;
                }
                else
                {
                    return Command.DoChangeWithINAFallback;
                }
            }
            else
            {
                if (this.onlineCpu.HasPVIConnection == false)
                {
                    return Command.DoConnect;
                }
                else
                {
                    return Command.DoChange;
                }
            }
        }

        /// <summary>
        /// Attaches the cpu handlers only after a fresh start or after a final disconnect, then
        /// installs the current parameters and connects. The SNMP cpu is connected right after the
        /// PVI connect call, without waiting for its callback.
        /// </summary>
        private void ConnectCpu()
        {
            if (this._onceConnected == false)
            {
                this.onlineCpu.Connected += new PviEventHandler(this.OnCpuConnected);
                this.onlineCpu.Disconnected += new PviEventHandler(this.OnCpuDisconnected);
                this.onlineCpu.Error += new PviEventHandler(this.OnError);
                this.onlineCpu.ConnectionChanged += new PviEventHandler(this.OnConnectionChanged);
                this._onceConnected = true;
                this.onlineLogger.Write("CPU Events connected", LoggingType.Debug);
            }

            this.onlineConnection.SetConnectionParameter(this.conParams, this._cpuName);
            this.onlineCpu.Connection = this.onlineConnection;
            this.onlineLogger.Write("ConnectCpu(): " + this.onlineCpu.Connection, LoggingType.Debug);

            // Set before Connect so that OnCpuConnected routes the callback to Connected instead
            // of ConnectedUnexpected.
            this.cpuState = EventState.Connecting;
            this.onlineCpu.Connect();

            this.ConnectSnmpCpu();
        }

        /// <summary>
        /// Without a PVI connection nothing is queued, so no Disconnected callback is expected.
        /// </summary>
        public void DisconnectCpu()
        {
            if (this.onlineCpu.HasPVIConnection)
            {
                ExecuteCommand(Command.DoDisconnect);
            }
        }

        /// <summary>
        /// Detaches the Connected, Error and ConnectionChanged handlers so they are reattached on
        /// the next ConnectCpu. Disconnected stays subscribed so OnCpuDisconnected can finish this
        /// command.
        /// </summary>
        private void FinalDisconnectCpu()
        {
            this.onlineLogger.Write("DisconnectCpu()", LoggingType.Debug);
            this.RemoveSnmpCpu();

            this.onlineCpu.Connected -= new PviEventHandler(this.OnCpuConnected);
            this.onlineCpu.Error -= new PviEventHandler(this.OnError);
            this.onlineCpu.ConnectionChanged -= new PviEventHandler(this.OnConnectionChanged);
            this._onceConnected = false;

            // Removing and re-adding leaves exactly one Disconnected subscription, whatever the
            // state was before.
            this.onlineCpu.Disconnected -= new PviEventHandler(this.OnCpuDisconnected);
            this.onlineCpu.Disconnected += new PviEventHandler(this.OnCpuDisconnected);

            // OnCpuDisconnected moves the queue on or resets the parameters only in this state.
            this.cpuState = EventState.Disconnecting;

            _remoteParams = new RemoteParams("", 0);
            this.onlineCpu.DisconnectChildObjects();
            this.onlineCpu.Disconnect(false);
        }

        /// <summary>
        /// Rewrites the shared connection object with the current conParams and asks PVI to switch
        /// to it. A result of 0 means the change was accepted; it finishes later through
        /// OnConnectionChanged. The same-connection code finishes at once through Connected, and
        /// any other code is only logged.
        /// </summary>
        private void ChangeConnection()
        {
            string oldConString = "ChangeConnection " + SystemInfo.NewLine +
                                                    "\t FROM: \t" + this.onlineCpu.Connection +
                                                    "\t ANSL: " + onlineConnection.UseAnsl;
            this.onlineConnection.ChangeConnectionParameter(this.conParams);
            this.onlineCpu.Connection = this.onlineConnection;

            this.onlineLogger.Write(oldConString + SystemInfo.NewLine +
                                                    "\t TO: \t" + this.onlineCpu.Connection +
                                                    "\t ANSL: " + conParams.UseAnsl,
                LoggingType.Debug);
            // Set before the call; a connect request that arrives meanwhile is queued as a change
            // by QueueCommand.
            this.cpuState = EventState.Changing;

            int pviresult = this.onlineCpu.ChangeConnection();
            if (pviresult == 0)
            {
                this.ConnectSnmpCpu();
            }
            else if (pviresult == ErrorChangeConnectionToSameConnection)
            {
                this.onlineLogger.Write("Change Connection called for same Connection (ErrorCode 4804)", LoggingType.Information);
                if (ConnectionChangedToSameConnection != null)
                {
                    ConnectionChangedToSameConnection(this, new EventArgs());
                }
                // Synthetic arguments with ErrorCode 0 let Connected treat the call as successful,
                // raise ConnectionReady and move on to the next queued command, unless a fallback
                // check redirects it.
                Connected(new PviEventArgs("", "", 0, "", VALVINOR.AN.PviServices.Action.ConnectionChanged));
            }
            else
            {
                this.onlineLogger.Write("ChangeConnection() returned ErrorCode: ", pviresult.ToString(), LoggingType.Debug);
            }
        }

        /// <summary>
        /// Also drops the current and all queued commands. It clears _doDeinitialize, which
        /// DeinitializeService sets again for the service phase.
        /// </summary>
        private void DisposeCpu()
        {
            this.onlineCpu.Disconnected -= new PviEventHandler(this.OnCpuDisconnected);
            this.onlineCpu.Dispose();
            this._doDeinitialize = false;
            this.onlineCpu = null;
            this.actualCommand = Command.None;
            this.commandQueue.Clear();
        }

        /// <summary>
        /// Before the service connects, or while another command runs, the request is only queued;
        /// OnServiceConnected or the finishing callback picks it up later.
        /// </summary>
        private void ExecuteCommand(Command command)
        {
            if (this.actualCommand == Command.None && this.onlineService.IsConnected == true)
            {
                this.actualCommand = command;
                this.ExecuteActualCommand();
            }
            else
            {
                this.QueueCommand(command);
            }
        }

        /// <summary>
        /// A second disconnect is dropped only while a disconnect is running; the queue itself is
        /// not checked for duplicates. A connect arriving during Connecting or Changing is queued
        /// as the matching change, because the cpu will then have a connection. DoChange still
        /// falls back to ConnectCpu if it does not.
        /// </summary>
        private void QueueCommand(Command command)
        {
            if (command == Command.DoDisconnect && this.actualCommand == Command.DoDisconnect)
            {
                return;
            }
            this.onlineLogger.Write("QueueCommand " + command + " cause state is " + this.cpuState + " and actual command is " + this.actualCommand, LoggingType.Debug);
            if (command == Command.DoConnect 
                && (this.cpuState == EventState.Changing || this.cpuState == EventState.Connecting))
            {
                this.commandQueue.Add(Command.DoChange);
            }
            else if (command == Command.DoConnectWithINAFallback 
                && (this.cpuState == EventState.Changing || this.cpuState == EventState.Connecting))
            {
                this.commandQueue.Add(Command.DoChangeWithINAFallback);
            }
            else
            {
                this.commandQueue.Add(command);
            }
            this.onlineLogger.Write(this.commandQueue.Aggregate("CommandQueue Sequence: ", (current, comm) => current + comm + " - "), LoggingType.Debug);
        }

        /// <summary>
        /// Replaces actualCommand without using the queue. The retry stays part of the current
        /// operation, and queued commands wait until it finishes.
        /// </summary>
        private void ExecuteInaFallbackCommand()
        {
            this.actualCommand = Command.DoChangeINAFallback;
            this.ExecuteActualCommand();
        }

        /// <summary>
        /// Same pattern as the INA fallback: switches the running operation back to ANSL without
        /// advancing the queue.
        /// </summary>
        private void ExecuteAnslConnectCommand()
        {
            this.actualCommand = Command.DoChangeANSL;
            this.ExecuteActualCommand();
        }

        /// <summary>
        /// Dispatches actualCommand. The fallback commands set the line on the shared conParams
        /// before ChangeConnection passes them to the connection object.
        /// </summary>
        private void ExecuteActualCommand()
        {
            if (this.actualCommand == Command.None)
            {
                // no something to do
                return;
            }

            this.onlineLogger.Write("ExecuteActualCommand: " + this.actualCommand, LoggingType.Debug);
            this.onlineLogger.Write(this.commandQueue.Aggregate("CommandQueue Sequence: ", (current, comm) => current + comm + " - "), LoggingType.Debug);

            switch (this.actualCommand)
            {
                case Command.DoChange:
                case Command.DoChangeWithINAFallback:
                    if (this.onlineCpu.HasPVIConnection)
                    {
                        this.ChangeConnection();
                    }
                    else
                    {
                        this.ConnectCpu();
                    }
                    break;
                case Command.DoConnect:
                case Command.DoConnectWithINAFallback:
                    this.ConnectCpu();
                    break;
                case Command.DoDisconnect:
                    this.FinalDisconnectCpu();
                    break;
                case Command.DoChangeINAFallback:
                    this.conParams.line = PviLine.INA;
                    this.onlineLogger.Write("Retry ChangeConnection with INA!", LoggingType.Debug);
                    this.ChangeConnection();
                    break;
                case Command.DoChangeANSL:
                    this.conParams.line = PviLine.ANSL;
                    this.onlineLogger.Write("Fallback-Connection to INA failed. Change back to ANSL again!", LoggingType.Debug);
                    this.ChangeConnection();
                    break;
            }
        }

        /// <summary>
        /// Resets cpuState, then either goes idle or takes the oldest queued command, drops
        /// redundant changes behind it and runs it. Exceptions are swallowed because this runs
        /// inside PVI callbacks.
        /// </summary>
        private void ExecuteNextCommand()
        {
            try
            {
                this.cpuState = EventState.None;
                if (this.commandQueue.Count == 0)
                {
                    this.actualCommand = Command.None;
                }
                else
                {
                    this.actualCommand = this.commandQueue.First();
                    this.commandQueue.RemoveAt(0);
                    this.RemoveMultipleChangeCommandsFromQueue();
                    this.ExecuteActualCommand();
                }
            }
            catch
            {
                // Must catch this, because the event is raised by pvi 
                // (port pvi must catch this to do a clean callstack)
            }
        }

        /// <summary>
        /// Commands carry no parameters and all read the current conParams, so changes queued
        /// directly behind a connect or change would repeat it. Example: running DoConnect with
        /// queue [DoChange, DoChangeWithINAFallback, DoDisconnect, DoChange] leaves [DoDisconnect,
        /// DoChange].
        /// </summary>
        private void RemoveMultipleChangeCommandsFromQueue()
        {
            if (this.actualCommand == Command.DoChange || this.actualCommand == Command.DoChangeWithINAFallback || this.actualCommand == Command.DoConnect || this.actualCommand == Command.DoConnectWithINAFallback)
            {
                while (this.commandQueue.Count > 0 && (this.commandQueue.First() == Command.DoChange || this.commandQueue.First() == Command.DoChangeWithINAFallback))
                {
                    this.commandQueue.RemoveAt(0);
                }
            }
        }

        public string GetCpuName()
        {
            return this._cpuName;
        }

        /// <summary>
        /// Returns the "§PVI Setup§" entry of the version table, or an empty string when there is
        /// no service or no such entry.
        /// </summary>
        public string GetPviVersion()
        {
            if (this.onlineService == null)
            {
                return string.Empty;
            }
            Hashtable versionInfo = new Hashtable();
            this.onlineService.GetPVIVersionInfo(ref versionInfo);
            if (versionInfo.ContainsKey("§PVI Setup§"))
            {
                return versionInfo["§PVI Setup§"] as string;
            }
            return string.Empty;
        }

        /// <summary>
        /// asynchrones Laden eines Moduls
        /// </summary>
        /// <param name="name">Name des Moduls im CPU-Objekt</param>
        /// <param name="path">Dateiname einschließlich Pfad</param>
        /// <param name="targetMemory">Speicher-Typ</param>
        /// <param name="installMode">überschreiben oder nur bei neuerem Stand</param>
        public void DownloadModule(string name, string path, MemoryType targetMemory, InstallMode installMode)
        {
            // Returns without any event when the service or cpu is missing or the cpu is not
            // connected. An existing module with the same name is reused.
            if (this.onlineService == null || this.onlineCpu == null || !this.onlineCpu.IsConnected)
            {
                return;
            }
            Module module = this.onlineCpu.Modules[name];
            if (module == null)
            {
                module = new Module(this.onlineCpu, name);
            }
            // Handlers are attached per download and removed in module_Downloaded, so a module
            // downloaded again gets one subscription per run.
            module.Downloaded += new PviEventHandler(module_Downloaded);
            module.DownloadProgress += new ModuleEventHandler(module_DownloadProgress);
            this.onlineLogger.Write("Start Module Download: " + name, LoggingType.Debug);
            module.Download(targetMemory, installMode, path);
        }

        /// <summary>
        /// Modul-Download fertig (ggfs wurde abgebrochen)
        /// </summary>
        private void module_Downloaded(object sender, PviEventArgs e)
        {
            // Detaches its own handlers before forwarding, because a later download of the same
            // module attaches them again.
            Module module = sender as Module;
            if (module == null)
            {
                return;
            }
            this.onlineLogger.Write("Module Download ready:  " + module.Name, LoggingType.Debug);
            module.Downloaded -= new PviEventHandler(module_Downloaded);
            module.DownloadProgress -= new ModuleEventHandler(module_DownloadProgress);
            if (this.ModuleDownloadReady != null)
            {
                this.ModuleDownloadReady(this, e);
            }
        }

        /// <summary>
        /// Fortschritt des Modul-Downloads weiterreichen
        /// </summary>
        private void module_DownloadProgress(object sender, ModuleEventArgs e)
        {
            Module module = sender as Module;
            if (module == null)
            {
                return;
            }
            if (this.ModuleDownloadProgress != null)
            {
                this.ModuleDownloadProgress(this, e);
            }
        }

        /// <summary>
        /// asynchrones Laden eines Moduls abbrechen
        /// </summary>
        /// <param name="name">Im PVI-Rechnerobjekt CPU-Objekt bekannter Name des Moduls, das geladen werden soll</param>
        public void CancelDownload(string name)
        {
            // Expects the central cpu to exist. A module that is not known counts as already
            // cancelled.
            Module module = this.onlineCpu.Modules[name];
            if (module == null)
            {
                return; //gewünscht Ergebnis erreicht
            }
            this.onlineLogger.Write("Cancel Module  Download: " + name, LoggingType.Debug);
            module.Cancel();
        }

        #endregion CPU

        #region Events

        /// <summary>
        /// Runs the commands that were queued while the service was connecting.
        /// </summary>
        private void OnServiceConnected(object sender, PviEventArgs eventArgs)
        {
            this.onlineLogger.Write("Service CONNECTED ->" + eventArgs.Action + " Fehler: " + eventArgs.ErrorCode, LoggingType.Information);
            this.ExecuteNextCommand();
        }

        /// <summary>
        /// Outside teardown it only logs. During teardown it disposes the service, detaches its
        /// handlers and clears the singleton so a later GetOnlineCommunication starts afresh.
        /// </summary>
        private void OnServiceDisconnected(object sender, PviEventArgs eventArgs)
        {
            this.onlineLogger.Write("Service DISCONNECTED ->" + eventArgs.Action + " Fehler: " + eventArgs.ErrorCode, LoggingType.Information);
            if (this._doDeinitialize)
            {
                this.onlineService.Dispose();
                this.onlineService.Error -= new PviEventHandler(this.OnError);
                this.onlineService.Connected -= new PviEventHandler(this.OnServiceConnected);
                this.onlineService.Disconnected -= new PviEventHandler(this.OnServiceDisconnected);
                this.onlineService = null;
                OnlineCommunication.instance = null;
                this._doDeinitialize = false;
            }
        }

        /// <summary>
        /// Connecting leads to the normal completion in Connected. None means a connect that this
        /// object did not start, which still has to produce ConnectionReady. Connected callbacks in
        /// other states are only logged; changes finish through OnConnectionChanged.
        /// </summary>
        private void OnCpuConnected(object sender, PviEventArgs eventArgs)
        {
            this.WriteLoggerEntry(sender, eventArgs, "CONNECTED");

            if (this.cpuState == EventState.Connecting)
            {
                this.Connected(eventArgs);
            }
            //the connection may have been started without this object;
            //the connectionready event must nevertheless be raised - otherwise UIfreeze problems arise
            else if (this.cpuState == EventState.None)
            {
                this.ConnectedUnexpected(eventArgs);
            }
            
        }

        /// <summary>
        /// A successful ANSL connect to a runtime older than MinimalANSLVersion starts the INA
        /// fallback; otherwise only ConnectionReady is raised and the queue is not touched.
        /// </summary>
        private void ConnectedUnexpected(PviEventArgs eventArgs)
        {
            if (eventArgs.ErrorCode == 0 && 
                this.IsConnectionSetToAnsl && 
                !this.AnslConnectionIsOkay())
            {
                this.ExecuteInaFallbackCommand();
            }
            else
            {
                this.RaiseConnectionReadyEvent(eventArgs);
            }
        }

        /// <summary>
        /// Any exception while reading the connection for the log text is swallowed, so logging
        /// never stops the callback.
        /// </summary>
        private void WriteLoggerEntry(object sender, PviEventArgs eventArgs, string action)
        {
            try
            {
                Connection connection = ((Cpu)sender).Connection;
                this.onlineLogger.Write("Cpu " + action + " ->" + eventArgs.Action + " : " + connection.Device + " Fehler: " + eventArgs.ErrorCode, LoggingType.Information);
            }
            catch
            {
                // It seems that Connection always throws an exception when it is a UNO connection
            }
        }

        /// <summary>
        /// Finishes connect and change operations. When a WithINAFallback command ends on an ANSL
        /// connection with an error or a runtime below MinimalANSLVersion, it retries with INA.
        /// When that INA retry fails on a TcpIp connection, it switches back to ANSL. A failing
        /// ANSL retry ends the operation, so there is at most one trip back and forth. Otherwise
        /// ConnectionReady is raised and the queue moves on.
        /// </summary>
        private void Connected(PviEventArgs args)
        {
            bool inaFallback = false;
            bool anslConnect = false;

            if (this.actualCommand == Command.DoChangeWithINAFallback || this.actualCommand == Command.DoConnectWithINAFallback)
            {
                // Prüfen, ob ANSL Connect geklappt hat, wenn nicht dann autom. Retry mit INA
                if (this.IsConnectionSetToAnsl)
                {
                    if (args.ErrorCode != 0 || !this.AnslConnectionIsOkay())
                    {
                        inaFallback = true;
                    }
                }
            }

            if (this.actualCommand == Command.DoChangeINAFallback)
            {
                if (args.ErrorCode != 0)
                {
                    // Fallback-Connection did not work, try ANSL again
                    if (this.IsConnectionSetToIna)
                    {
                        anslConnect = true;
                    }
                }
            }

            if (inaFallback)
            {
                this.ExecuteInaFallbackCommand();
            }
            else if (anslConnect)
            {
                this.ExecuteAnslConnectCommand();
            }
            else
            {
                this.RaiseConnectionReadyEvent(args);
                this.ExecuteNextCommand();
            }
        }

        /// <summary>
        /// The sender is always the central cpu, whichever object raised the underlying event.
        /// </summary>
        private void RaiseConnectionReadyEvent(PviEventArgs args)
        {
            if (this.ConnectionReady != null)
            {
                this.ConnectionReady(this.onlineCpu, args);
            }
        }

        /// <summary>
        /// Prüft ob AR-Version der connecteten CPU mindestens der minimalen ANSL-Version entspricht ==> ANSL!
        /// </summary>
        /// <returns>Trifft Bedingung zu</returns>
        private bool AnslConnectionIsOkay()
        {
            // An empty or missing runtime version counts as okay, so ANSL is kept.
            string arVersion = this.onlineCpu.RuntimeVersion;

            if (string.IsNullOrEmpty(arVersion))
            {
                return true;
            }
            var currentVersion = new ARVersion(arVersion);
           
            if (currentVersion < OnlineCommunication.MinimalANSLVersion)
            {
                this.onlineLogger.Write("Connected to CPU with AR-Version: " + currentVersion + ". -> Change to INA", LoggingType.Debug);
                return false;
            }
            return true;
        }

        /// <summary>
        /// ConnectionReady is raised on every disconnect. In the Disconnecting state it detaches
        /// itself, then either runs the next queued command or clears all parameters and returns to
        /// idle. During teardown it then disposes the cpu and continues with the service.
        /// </summary>
        private void OnCpuDisconnected(object sender, PviEventArgs eventArgs)
        {
            this.onlineLogger.Write("Cpu DISCONNECTED ->" + eventArgs.Action + ": " + ((Cpu)sender).Connection.TcpIp + " Fehler: " + eventArgs.ErrorCode, LoggingType.Information);
            this.RaiseConnectionReadyEvent(eventArgs);

            if (this.cpuState == EventState.Disconnecting)
            {
                // FinalDisconnectCpu or a later ConnectCpu attaches it again, so no subscription
                // is duplicated.
                this.onlineCpu.Disconnected -= new PviEventHandler(this.OnCpuDisconnected);
                if (this.commandQueue.Count != 0)
                {
                    this.ExecuteNextCommand();
                }
                else
                {
                    this.cpuState = EventState.None;
                    this.actualCommand = Command.None;
                    ConParams emptyConParams = new ConParams("", "", "", PviLine.INA);
                    this.onlineConnection.SetConnectionParameter(emptyConParams, "");
                    this.conParams = emptyConParams;
                    _remoteParams = new RemoteParams("", 0);
                }
            }
            if (this._doDeinitialize)
            {
                this.DisposeCpu();
                this.DeinitializeService();
            }
        }

        /// <summary>
        /// Clears the log entries gathered before the change, then completes the operation through
        /// Connected so the fallback checks apply here too.
        /// </summary>
        private void OnConnectionChanged(object sender, PviEventArgs eventArgs)
        {
            this.WriteLoggerEntry(sender, eventArgs, "CHANGED");
            this.ResetLoggerEntries();
            this.ResetLoggerCollection();
            this.Connected(eventArgs);
        }

        /// <summary>
        /// Null arguments are ignored; other arguments are logged and passed on to
        /// SNMP_BootModeChanged subscribers.
        /// </summary>
        private void OnBootModeChanged(object pSender, BootModeEventArgs pEventArgs)
        {
            if (pEventArgs == null)
            {
                return;
            }
            this.onlineLogger.Write("BOOTMODE CHANGED " + pEventArgs.BootState + " Fehler: " + pEventArgs.ErrorCode, LoggingType.Information);
            if (this.SNMP_BootModeChanged != null)
            {
                this.SNMP_BootModeChanged(this, pEventArgs);
            }
        }

        /// <summary>
        /// Only writes to the logger and Trace; it changes no state and does not advance the
        /// command queue.
        /// </summary>
        private void OnError(object sender, PviEventArgs eventArgs)
        {
            this.onlineLogger.Write("ERROR..." + sender + "(" + eventArgs.Name + "/" + eventArgs.Address + "/" + eventArgs.Action + ") -> " + eventArgs.ErrorText + "(" + eventArgs.ErrorCode + ")", LoggingType.Error);
            Trace.WriteLine("[OnlineCommunication] ERROR: (" + sender + ") ... " + eventArgs.ErrorText);
        }

        #endregion Events
    }
}
