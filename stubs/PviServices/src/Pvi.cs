// Stand-in for the maker's PLC communication services (VALVINOR.AN.PviServices: the PVI manager) and for
// the B&R PLCs behind them (devices). Neither the manager nor a PLC can be had here, so this small replacement
// implements only the members that VALVINOR.AN.Diagnostics and the CalteLor B&R trigger call, written from
// those callers. Events are raised from one worker thread (the manager's callback thread), in order, as a
// real service raises them; nothing goes over the network.
//
// What the devices are comes from the device-state file (STUB_DEVICE_FILE, see ../DeviceFile.cs):
//   pvi.cpu.<id>.runtime=A4.08        the CPU <id> exists and answers with this runtime version; no key: not reachable
//   pvi.cpu.<id>.bootmode=Run         its boot mode (Run, Diag, Home, Service, RTInitial, Error, BootAR)
//   pvi.<id>.<task>.<variable>=value  a task variable (Variable(Task, name)); written back when the program writes
//   pvi.<id>.<variable>=value         a global variable (Variable(Cpu, name))
//   pvi.snmp.<mac>.<variable>=value   an SNMP network adapter with its variables: targetTypeDescription, arVersion,
//                                     arBootPhase, arState, hostName, ipAddress, inaNodeNumber (arBootPhase: 10 start-up,
//                                     20 firmware, 30 init, 40 boot AR, 50 ready; arState: 1 run, 2 service, 3 diagnose;
//                                     see Online/BootState.cs of VALVINOR.AN.Diagnostics)
//   pvi.version=4.x                   the version that GetPVIVersionInfo reports ("§PVI Setup§")
// <id> of a CPU: the destination of its connection (ANSL or TCP/IP /DAIP= or /IP=, or TcpIp.DestinationIpAddress),
// else its station (/DA=n), else its name. The modules of a CPU are the files in the folder "pvi.<id>" beside
// the device-state file: Module.Download copies the module file there (10 steps of 30 ms with progress).
// A connected CPU is watched every RetryTime ms (default 1000): when its runtime key goes, it raises Disconnected,
// when it comes (back), Connected. An active SNMP variable with a ValueChanged handler is polled every RefreshTime ms.
// Task.Connect and Variable.Connect fail at once (InvalidOperationException with the reason) when the CPU does not
// answer or the task/variable is unknown; reading the Value of an active variable reads the file and fails the same
// way when the key has gone; with WriteValueAutomatic an assigned Value is written back to the file.
// Error codes of this stand-in: 4804 change to the same connection, 4808 device not reachable,
// 4809 task or variable unknown, 4813 download cancelled, 4814 module file not found.
// A "Serial" line whose device parameter says /IF=tcpip is the TCP/IP device (INA over Ethernet).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using StubDevices;

namespace VALVINOR.AN.PviServices
{
    public enum DeviceType { Serial, TcpIp, ANSLTcp, TCP = TcpIp, Ansl = ANSLTcp, ANSL = ANSLTcp }

    public enum Action { Connect, Disconnect, ConnectionChanged, Download }

    public enum BootMode { Unknown, Run, Diag, Home, Service, RTInitial, Error, BootAR }

    public enum LogicalObjectsUsage { LoggerEntry }

    public enum MemoryType { UserRom }

    public enum InstallMode { Overload }

    public delegate void PviEventHandler(object sender, PviEventArgs e);
    public delegate void ModuleEventHandler(object sender, ModuleEventArgs e);
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
    public delegate void CollectionErrorEventHandler(object sender, CollectionErrorEventArgs e);
    public delegate void VariableEventHandler(object sender, VariableEventArgs e);

    public class PviEventArgs : EventArgs
    {
        public PviEventArgs(string name, string address, int errorCode, string language, Action action)
        {
            Name = name;
            Address = address;
            ErrorCode = errorCode;
            Action = action;
            ErrorText = Errors.Text(errorCode);
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
        public int ErrorCode { get; private set; }
        public string ErrorText { get; private set; }
        public Action Action { get; private set; }
    }

    public class ModuleEventArgs : PviEventArgs
    {
        public ModuleEventArgs(string name, string address, int percentage)
            : base(name, address, 0, "", Action.Download)
        {
            Percentage = percentage;
        }

        public int Percentage { get; private set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(int errorCode) { ErrorCode = errorCode; }
        public int ErrorCode { get; private set; }
    }

    public class CollectionErrorEventArgs : ErrorEventArgs
    {
        public CollectionErrorEventArgs(ArrayList newItems) : base(0) { NewItems = newItems; }
        public ArrayList NewItems { get; private set; }
    }

    public class VariableEventArgs : ErrorEventArgs
    {
        public VariableEventArgs(int errorCode) : base(errorCode) { }
    }

    internal static class Errors
    {
        public const int SameConnection = 4804, NotReachable = 4808, Unknown = 4809, Cancelled = 4813, NoFile = 4814;

        public static string Text(int code)
        {
            switch (code)
            {
                case 0: return "";
                case SameConnection: return "The connection is the same as before.";
                case NotReachable: return "The device does not answer (not in the device-state file).";
                case Unknown: return "The object is not known on the device.";
                case Cancelled: return "The download was cancelled.";
                case NoFile: return "The module file was not found.";
                default: return "Error " + code;
            }
        }
    }

    /// <summary>The manager's callback thread: runs posted actions in due order.</summary>
    internal static class Dispatcher
    {
        static readonly object sync = new object();
        static readonly List<KeyValuePair<long, System.Action>> queue = new List<KeyValuePair<long, System.Action>>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static Thread thread;

        public static void Post(System.Action action, int delayMs = 0)
        {
            lock (sync)
            {
                long due = clock.ElapsedMilliseconds + Math.Max(0, delayMs);
                int at = queue.FindIndex(e => e.Key > due);
                queue.Insert(at < 0 ? queue.Count : at, new KeyValuePair<long, System.Action>(due, action));
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = "PVI stand-in" };
                    thread.Start();
                }
                Monitor.Pulse(sync);
            }
        }

        static void Run()
        {
            while (true)
            {
                System.Action action;
                lock (sync)
                {
                    while (queue.Count == 0 || queue[0].Key > clock.ElapsedMilliseconds)
                    {
                        if (queue.Count == 0) Monitor.Wait(sync);
                        else Monitor.Wait(sync, (int)Math.Max(1, queue[0].Key - clock.ElapsedMilliseconds));
                    }
                    action = queue[0].Value;
                    queue.RemoveAt(0);
                }
                try { action(); }
                catch (Exception ex) { Trace.WriteLine("[PVI stand-in] handler failed: " + ex); }
            }
        }
    }

    public abstract class Base
    {
        public abstract void Connect();
    }

    public class LoggerEntry
    {
        internal LoggerEntry(string text) { Text = DateTime.Now.ToString("HH:mm:ss.fff ") + text; }
        public string Text { get; private set; }
    }

    public class LoggerEntryCollection : IEnumerable
    {
        readonly List<LoggerEntry> entries = new List<LoggerEntry>();

        public int Count { get { lock (entries) return entries.Count; } }
        public void Clear() { lock (entries) entries.Clear(); }
        internal void Add(string text) { lock (entries) entries.Add(new LoggerEntry(text)); }
        public IEnumerator GetEnumerator() { lock (entries) return entries.ToArray().GetEnumerator(); }
    }

    /// <summary>The logbook of a CPU: the entries of the events this CPU raised.</summary>
    public class Logger
    {
        internal Logger(string name) { Name = name; LoggerEntries = new LoggerEntryCollection(); }
        public string Name { get; private set; }
        public LoggerEntryCollection LoggerEntries { get; private set; }
    }

    public class Service
    {
        bool removed;

        public Service(string name)
        {
            Name = name;
            LoggerCollections = new ArrayList();
            LoggerEntries = new LoggerEntryCollection();
            SNMP = new SimpleNetworkManagementProtocol(this);
        }

        public string Name { get; private set; }
        public bool IsConnected { get; private set; }
        public string Language { get; set; }
        public LogicalObjectsUsage LogicalObjectsUsage { get; set; }
        public int ProcessTimeout { get; set; }
        public int RetryTime { get; set; }
        public int MessageLimitation { get; set; }
        public int Timeout { get; set; }
        public string Server { get; private set; }
        public int Port { get; private set; }
        public ArrayList LoggerCollections { get; private set; }
        public LoggerEntryCollection LoggerEntries { get; private set; }
        public SimpleNetworkManagementProtocol SNMP { get; private set; }

        public event PviEventHandler Connected;
        public event PviEventHandler Disconnected;
        public event PviEventHandler Error;

        internal int WatchInterval { get { return RetryTime > 0 ? RetryTime : 1000; } }

        public void Connect()
        {
            Connect(null, 0);
        }

        /// <summary>Connects to the PVI manager at server:port; the stand-in manager answers on this machine.</summary>
        public void Connect(string server, int port)
        {
            Server = server;
            Port = port;
            removed = false;
            Dispatcher.Post(() =>
            {
                if (removed || IsConnected) return;
                IsConnected = true;
                Raise(Connected, Action.Connect);
            });
        }

        public void Disconnect()
        {
            Disconnect(false);
        }

        /// <summary>Disconnects; with noResponse no Disconnected event follows.</summary>
        public void Disconnect(bool noResponse)
        {
            if (noResponse)
            {
                IsConnected = false;
                return;
            }
            Dispatcher.Post(() =>
            {
                IsConnected = false;
                Raise(Disconnected, Action.Disconnect);
            });
        }

        public void Remove()
        {
            IsConnected = false;
            removed = true;
        }

        public void Dispose()
        {
            Remove();
            SNMP.NetworkAdapters.Cleanup();
        }

        /// <summary>The stand-in keeps no module archives: each download reads the file anew.</summary>
        public void RemoveArchive(string modulePath)
        {
        }

        public void GetPVIVersionInfo(ref Hashtable versionInfo)
        {
            string version = DeviceFile.Get("pvi.version");
            if (version != null) versionInfo["§PVI Setup§"] = version;
        }

        void Raise(PviEventHandler handler, Action action)
        {
            LoggerEntries.Add(Name + " " + action);
            if (handler != null) handler(this, new PviEventArgs(Name, "", 0, Language, action));
        }
    }

    public class ModuleCollection
    {
        readonly Cpu cpu;
        readonly Dictionary<string, Module> modules = new Dictionary<string, Module>(StringComparer.OrdinalIgnoreCase);

        internal ModuleCollection(Cpu cpu) { this.cpu = cpu; }

        /// <summary>The module of this name: one made on this CPU object or one whose file is on the PLC; else null.</summary>
        public Module this[string name]
        {
            get
            {
                lock (modules)
                {
                    Module module;
                    if (modules.TryGetValue(name, out module)) return module;
                }
                string folder = cpu.Folder;
                if (folder == null || !Directory.Exists(folder) || Directory.GetFiles(folder, name + ".*").Length == 0) return null;
                return new Module(cpu, name);
            }
        }

        internal void Add(Module module) { lock (modules) modules[module.Name] = module; }
        internal void Clear() { lock (modules) modules.Clear(); }
    }

    public class Cpu : Base
    {
        readonly object sync = new object();
        readonly Logger logger;
        Connection connection;
        string connectedTo;
        bool disposed;
        int generation;

        public Cpu(Service service, string name)
        {
            Service = service;
            Name = name;
            connection = new Connection(this);
            Modules = new ModuleCollection(this);
            logger = new Logger(name);
            Loggers = new List<Logger> { logger };
            RuntimeVersion = "";
        }

        public Service Service { get; private set; }
        public string Name { get; private set; }
        public Connection Connection { get { return connection; } set { connection = value; } }
        public bool IsConnected { get; private set; }
        public bool HasPVIConnection { get; private set; }
        public int ErrorCode { get; private set; }
        public string ErrorText { get { return Errors.Text(ErrorCode); } }
        public string ApplicationModuleFilter { get; set; }
        public string RuntimeVersion { get; private set; }
        public ModuleCollection Modules { get; private set; }
        public IEnumerable<Logger> Loggers { get; private set; }

        public BootMode BootMode
        {
            get
            {
                BootMode mode;
                string value = IsConnected ? DeviceFile.Get("pvi.cpu." + Id + ".bootmode") : null;
                return value != null && Enum.TryParse(value, true, out mode) ? mode : BootMode.Unknown;
            }
        }

        public event PviEventHandler Connected;
        public event PviEventHandler Disconnected;
        public event PviEventHandler Error;
        public event PviEventHandler ConnectionChanged;

        /// <summary>The name of this CPU in the device-state file (see the top of this file).</summary>
        internal string Id
        {
            get
            {
                if (connection != null)
                {
                    TcpIpDevice device = connection.DeviceType == DeviceType.ANSL ? connection.ANSLTcp : connection.TcpIp;
                    if (!string.IsNullOrEmpty(device.DestinationIpAddress)) return device.DestinationIpAddress;
                    if (device.DestinationStation > 0) return device.DestinationStation.ToString();
                }
                return Name;
            }
        }

        internal bool Exists { get { return DeviceFile.Get("pvi.cpu." + Id + ".runtime") != null; } }

        internal string Folder
        {
            get { return DeviceFile.Exists ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(DeviceFile.Path)), "pvi." + Id) : null; }
        }

        public override void Connect()
        {
            int call;
            lock (sync)
            {
                HasPVIConnection = true;
                connectedTo = connection == null ? null : connection.ToString();
                call = ++generation;
            }
            Dispatcher.Post(() => Probe(call, Action.Connect), 30);
        }

        public virtual void Disconnect()
        {
            Disconnect(false);
        }

        /// <summary>Disconnects; with noResponse no Disconnected event follows.</summary>
        public virtual void Disconnect(bool noResponse)
        {
            int call;
            lock (sync)
            {
                HasPVIConnection = false;
                call = ++generation;
            }
            if (noResponse)
            {
                IsConnected = false;
                return;
            }
            Dispatcher.Post(() =>
            {
                if (disposed || call != generation) return;
                IsConnected = false;
                ErrorCode = 0;
                OnDisconnected(Args(0, Action.Disconnect));
            }, 30);
        }

        /// <summary>Connects anew over the connection now set; 4804 when it is the same as before.</summary>
        public int ChangeConnection()
        {
            int call;
            lock (sync)
            {
                string now = connection == null ? null : connection.ToString();
                if (now == connectedTo) return Errors.SameConnection;
                connectedTo = now;
                HasPVIConnection = true;
                call = ++generation;
            }
            Dispatcher.Post(() => Probe(call, Action.ConnectionChanged), 30);
            return 0;
        }

        public void DisconnectChildObjects()
        {
            Modules.Clear();
        }

        /// <summary>Takes the CPU object out of the manager: no more events.</summary>
        public void Remove()
        {
            Disconnect(true);
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                HasPVIConnection = false;
                generation++;
            }
            IsConnected = false;
        }

        protected virtual void OnConnected(PviEventArgs e)
        {
            if (Connected != null) Connected(this, e);
        }

        protected virtual void OnDisconnected(PviEventArgs e)
        {
            if (Disconnected != null) Disconnected(this, e);
        }

        PviEventArgs Args(int errorCode, Action action)
        {
            string text = Name + " " + action + (errorCode != 0 ? " error " + errorCode : "");
            Service.LoggerEntries.Add(text);
            logger.LoggerEntries.Add(text);
            return new PviEventArgs(Name, Id, errorCode, Service.Language, action);
        }

        /// <summary>Asks the device (the device-state file) whether the CPU answers and raises the event.</summary>
        void Probe(int call, Action action)
        {
            if (disposed || call != generation) return;
            string runtime = DeviceFile.Get("pvi.cpu." + Id + ".runtime");
            IsConnected = runtime != null;
            RuntimeVersion = runtime ?? "";
            ErrorCode = IsConnected ? 0 : Errors.NotReachable;
            PviEventArgs args = Args(ErrorCode, action);
            if (ErrorCode != 0 && Error != null) Error(this, args);
            if (action == Action.ConnectionChanged)
            {
                if (ConnectionChanged != null) ConnectionChanged(this, args);
            }
            else
            {
                OnConnected(args);
            }
            Dispatcher.Post(() => Watch(call), Service.WatchInterval);
        }

        /// <summary>Watches the device while the PVI connection stands: raises Disconnected when it goes, Connected when it comes.</summary>
        void Watch(int call)
        {
            if (disposed || call != generation) return;
            string runtime = DeviceFile.Get("pvi.cpu." + Id + ".runtime");
            if (IsConnected && runtime == null)
            {
                IsConnected = false;
                ErrorCode = Errors.NotReachable;
                OnDisconnected(Args(ErrorCode, Action.Disconnect));
            }
            else if (!IsConnected && runtime != null)
            {
                IsConnected = true;
                RuntimeVersion = runtime;
                ErrorCode = 0;
                OnConnected(Args(0, Action.Connect));
            }
            Dispatcher.Post(() => Watch(call), Service.WatchInterval);
        }
    }

    /// <summary>The TCP/IP part of a connection (TcpIp for INA, ANSLTcp for ANSL).</summary>
    public class TcpIpDevice
    {
        readonly Connection connection;
        string destinationIpAddress;

        internal TcpIpDevice(Connection connection) { this.connection = connection; }

        public string CpuParameterString
        {
            get
            {
                if (!string.IsNullOrEmpty(connection.ConnectionParameter)) return connection.ConnectionParameter;
                return string.IsNullOrEmpty(destinationIpAddress) ? "" : "/DAIP=" + destinationIpAddress;
            }
        }

        public string DestinationIpAddress
        {
            get
            {
                if (!string.IsNullOrEmpty(destinationIpAddress)) return destinationIpAddress;
                return Connection.Parameter(connection.ConnectionParameter, "/DAIP=") ?? Connection.Parameter(connection.ConnectionParameter, "/IP=") ?? "";
            }
            set { destinationIpAddress = value; }
        }

        public int DestinationStation
        {
            get
            {
                int station;
                return int.TryParse(Connection.Parameter(connection.ConnectionParameter, "/DA="), out station) ? station : 0;
            }
        }

        public override string ToString() { return CpuParameterString; }
    }

    public class Connection
    {
        DeviceType deviceType;

        public Connection(Cpu cpu)
        {
            TcpIp = new TcpIpDevice(this);
            ANSLTcp = new TcpIpDevice(this);
        }

        /// <summary>The device of the line; a Serial line whose device parameter says /IF=tcpip is the TCP/IP device.</summary>
        public DeviceType DeviceType
        {
            get
            {
                if (deviceType == DeviceType.Serial && (Parameter(DeviceParameter, "/IF=") ?? "").Equals("tcpip", StringComparison.OrdinalIgnoreCase))
                    return DeviceType.TcpIp;
                return deviceType;
            }
            set { deviceType = value; }
        }

        public string DeviceName { get; set; }
        public string StationName { get; set; }
        public string DeviceParameter { get; set; }
        public string ConnectionParameter { get; set; }
        public string LineName { get; set; }
        public string Routing { get; set; }
        public TcpIpDevice TcpIp { get; private set; }
        public TcpIpDevice ANSLTcp { get; private set; }

        /// <summary>The response timeout (/RT= of the connection parameter, ms), 0 if not given.</summary>
        public int ResponseTimeout
        {
            get
            {
                int timeout;
                return int.TryParse(Parameter(ConnectionParameter, "/RT="), out timeout) ? timeout : 0;
            }
        }

        public string Device { get { return DeviceType + " " + DeviceParameter; } }

        public override string ToString()
        {
            return DeviceType + " " + DeviceParameter + " " + (DeviceType == DeviceType.ANSL ? ANSLTcp : TcpIp).CpuParameterString;
        }

        /// <summary>The value after prefix in a PVI parameter string ("/DAIP=10.0.0.1 /PT=11169"), or null.</summary>
        internal static string Parameter(string parameters, string prefix)
        {
            if (string.IsNullOrEmpty(parameters)) return null;
            foreach (string part in parameters.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return part.Substring(prefix.Length);
            }
            return null;
        }
    }
}
