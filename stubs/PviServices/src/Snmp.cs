// Stand-in for the SNMP part of the maker's PviServices (search of the B&R network adapters and their SNMP
// variables). The adapters are the pvi.snmp.<mac>.<variable> keys of the device-state file (see Pvi.cs);
// a search answers after the SNMP response timeout. Written from the callers in VALVINOR.AN.Diagnostics (Online/SnmpCpu.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using StubDevices;

namespace VALVINOR.AN.PviServices
{
    public class SimpleNetworkManagementProtocol
    {
        internal SimpleNetworkManagementProtocol(Service service)
        {
            NetworkAdapters = new NetworkAdapterCollection(this);
        }

        public NetworkAdapterCollection NetworkAdapters { get; private set; }
        public int ResponseTimeout { get; set; }

        public event ErrorEventHandler SearchCompleted;

        /// <summary>Prepares the search of the network (the interfaces of this machine) and raises SearchCompleted.</summary>
        public void Search()
        {
            // Nothing is searched here: SearchCompleted follows on the dispatcher with error 0
            // every time, whereas PviServices searches the network interfaces first.
            Dispatcher.Post(() =>
            {
                if (SearchCompleted != null) SearchCompleted(this, new ErrorEventArgs(0));
            });
        }
    }

    public class NetworkAdapterCollection
    {
        readonly SimpleNetworkManagementProtocol snmp;
        readonly Dictionary<string, NetworkAdapter> adapters = new Dictionary<string, NetworkAdapter>(StringComparer.OrdinalIgnoreCase);
        int refreshTime;
        int generation;

        internal NetworkAdapterCollection(SimpleNetworkManagementProtocol snmp) { this.snmp = snmp; }

        public int Count { get { lock (adapters) return adapters.Count; } }
        public ICollection<NetworkAdapter> Values { get { lock (adapters) return new List<NetworkAdapter>(adapters.Values); } }

        public NetworkAdapter this[string mac]
        {
            get
            {
                NetworkAdapter adapter;
                lock (adapters) return adapters.TryGetValue(mac, out adapter) ? adapter : null;
            }
        }

        /// <summary>While above 0 (ms), new adapters on the network are looked for and reported by Changed.</summary>
        public int RefreshTime
        {
            get { return refreshTime; }
            set
            {
                refreshTime = value;
                int call = ++generation;
                if (value > 0) Dispatcher.Post(() => Poll(call), value);
            }
        }

        public event ErrorEventHandler SearchCompleted;
        public event CollectionErrorEventHandler Changed;

        /// <summary>Searches the adapters that answer (the device-state file) and raises SearchCompleted after the response timeout.</summary>
        public void Search()
        {
            Dispatcher.Post(() =>
            {
                lock (adapters)
                {
                    adapters.Clear();
                    foreach (string mac in Listed()) adapters[mac] = new NetworkAdapter(mac);
                }
                if (SearchCompleted != null) SearchCompleted(this, new ErrorEventArgs(0));
            }, snmp.ResponseTimeout);
        }

        public void Cleanup()
        {
            generation++;
            lock (adapters)
            {
                foreach (NetworkAdapter adapter in adapters.Values) adapter.Disconnect(true);
                adapters.Clear();
            }
        }

        static List<string> Listed()
        {
            var macs = new List<string>();
            foreach (string key in DeviceFile.ReadAll().Keys)
            {
                if (!key.StartsWith("pvi.snmp.", StringComparison.OrdinalIgnoreCase)) continue;
                string rest = key.Substring("pvi.snmp.".Length);
                int dot = rest.IndexOf('.');
                if (dot > 0 && !macs.Contains(rest.Substring(0, dot))) macs.Add(rest.Substring(0, dot));
            }
            return macs;
        }

        void Poll(int call)
        {
            if (call != generation) return;
            var newItems = new ArrayList();
            lock (adapters)
            {
                foreach (string mac in Listed())
                {
                    if (adapters.ContainsKey(mac)) continue;
                    adapters[mac] = new NetworkAdapter(mac);
                    newItems.Add(mac);
                }
            }
            if (newItems.Count > 0 && Changed != null) Changed(this, new CollectionErrorEventArgs(newItems));
            if (call == generation) Dispatcher.Post(() => Poll(call), refreshTime);
        }
    }

    public class NetworkAdapter
    {
        internal NetworkAdapter(string mac)
        {
            MACAddress = mac;
            Variables = new SNMPVariableCollection(this);
        }

        public string MACAddress { get; private set; }
        public SNMPVariableCollection Variables { get; private set; }

        public event ErrorEventHandler SearchCompleted;

        public void Disconnect(bool noResponse)
        {
            Variables.Disconnect(noResponse);
        }

        /// <summary>Asks the adapter whether it answers and raises SearchCompleted.</summary>
        public void Search()
        {
            // No request reaches the adapter here: SearchCompleted follows on the dispatcher with
            // error 0 every time, whereas PviServices asks the adapter over SNMP and reports an
            // error when it gives no answer.
            Dispatcher.Post(() =>
            {
                if (SearchCompleted != null) SearchCompleted(this, new ErrorEventArgs(0));
            });
        }
    }

    public class SNMPVariableCollection
    {
        readonly NetworkAdapter adapter;
        readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>();

        internal SNMPVariableCollection(NetworkAdapter adapter) { this.adapter = adapter; }

        public object Parent { get { return adapter; } }
        public int Count { get { lock (variables) return variables.Count; } }
        public ICollection<Variable> Values { get { lock (variables) return new List<Variable>(variables.Values); } }

        public Variable this[string name]
        {
            get
            {
                Variable variable;
                lock (variables) return variables.TryGetValue(name, out variable) ? variable : null;
            }
        }

        public event ErrorEventHandler ValuesReadFiltered;

        /// <summary>Reads the named variables that the adapter has and raises ValuesReadFiltered.</summary>
        public void ReadFiltered(List<string> names)
        {
            Dispatcher.Post(() =>
            {
                foreach (string name in names)
                {
                    var variable = this[name] ?? new Variable(adapter, name);
                    if (variable.ReadValue(true) != 0) continue;
                    lock (variables) variables[name] = variable;
                }
                if (ValuesReadFiltered != null) ValuesReadFiltered(this, new ErrorEventArgs(0));
            });
        }

        public void Disconnect(bool noResponse)
        {
            foreach (Variable variable in Values) variable.Disconnect();
        }
    }
}
