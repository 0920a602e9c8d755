// Stand-in for the PVI objects below a CPU (tasks, variables, modules) of the maker's PviServices; the values
// come from the device-state file (keys: see Pvi.cs). Written from the callers in VALVINOR.AN.Diagnostics and the CalteLor trigger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using StubDevices;

namespace VALVINOR.AN.PviServices
{
    /// <summary>The value of a variable, as the device holds it (text).</summary>
    public class Value
    {
        readonly string text;

        public Value(string text) { this.text = text ?? ""; }

        public static implicit operator Value(bool value) { return new Value(value.ToString()); }
        public static explicit operator int(Value value) { return int.Parse(value.text, CultureInfo.InvariantCulture); }
        public static explicit operator string(Value value) { return value.text; }
        public override string ToString() { return text; }
    }

    public class Task : Base
    {
        public Task(Cpu cpu, string name)
        {
            Cpu = cpu;
            Name = name;
        }

        public Cpu Cpu { get; private set; }
        public string Name { get; private set; }

        /// <summary>Connects the task; fails at once when the CPU does not answer or has no such task.</summary>
        public override void Connect()
        {
            // Connect checks the device-state file at once and throws when the CPU or task is
            // missing, where PviServices connects asynchronously and reports the result through
            // its events.
            Dictionary<string, string> device = DeviceFile.ReadAll();
            Variable.CheckCpu(Cpu, device);
            string prefix = "pvi." + Cpu.Id + "." + Name + ".";
            foreach (string key in device.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return;
            }
            throw new InvalidOperationException("PVI: task " + Name + " unknown on CPU " + Cpu.Id + " (error " + Errors.Unknown + ")");
        }
    }

    public class Variable : Base
    {
        readonly Cpu cpu;
        readonly Task task;
        readonly NetworkAdapter adapter;
        Value value = new Value("");
        bool connected;
        bool active;
        int refreshTime;
        int generation;
        VariableEventHandler valueChanged;

        public Variable(Task task, string name)
            : this(task.Cpu, name)
        {
            this.task = task;
        }

        public Variable(Cpu cpu, string name)
        {
            this.cpu = cpu;
            Name = name;
        }

        internal Variable(NetworkAdapter adapter, string name)
        {
            this.adapter = adapter;
            Name = name;
            connected = true;
        }

        public string Name { get; private set; }
        public bool DataValid { get; private set; }
        public bool WriteValueAutomatic { get; set; }
        public bool Active { get { return active; } set { active = value; Watch(); } }
        public int RefreshTime { get { return refreshTime; } set { refreshTime = value; Watch(); } }

        /// <summary>Raised (polled every RefreshTime ms while active) when the device's value changes.</summary>
        public event VariableEventHandler ValueChanged
        {
            add { valueChanged += value; Watch(); }
            remove { valueChanged -= value; }
        }

        string Key
        {
            get
            {
                if (adapter != null) return "pvi.snmp." + adapter.MACAddress + "." + Name;
                return "pvi." + cpu.Id + "." + (task != null ? task.Name + "." : "") + Name;
            }
        }

        /// <summary>The value: read from the device when active, else the last one read or written.</summary>
        public Value Value
        {
            get
            {
                if (active && connected)
                {
                    if (cpu != null) Read(DeviceFile.ReadAll());
                    else if (ReadValue(true) != 0) throw new InvalidOperationException("PVI: SNMP variable " + Key + " does not answer");
                }
                return value;
            }
            set
            {
                this.value = value;
                if (WriteValueAutomatic && connected) DeviceFile.Set(Key, value.ToString());
            }
        }

        /// <summary>Connects the variable; fails at once when the CPU does not answer or has no such variable.</summary>
        public override void Connect()
        {
            if (cpu != null) Read(DeviceFile.ReadAll());
            connected = true;
            Watch();
        }

        public void Disconnect()
        {
            connected = false;
            generation++;
        }

        /// <summary>Reads the value from the device; 0 or the error code.</summary>
        public int ReadValue(bool wait)
        {
            string text = DeviceFile.Get(Key);
            DataValid = text != null;
            if (text == null) return cpu == null || cpu.Exists ? Errors.Unknown : Errors.NotReachable;
            value = new Value(text);
            return 0;
        }

        void Read(Dictionary<string, string> device)
        {
            CheckCpu(cpu, device);
            string text;
            if (!device.TryGetValue(Key, out text))
            {
                DataValid = false;
                throw new InvalidOperationException("PVI: variable " + (task != null ? task.Name + "." : "") + Name + " unknown on CPU " + cpu.Id + " (error " + Errors.Unknown + ")");
            }
            value = new Value(text);
            DataValid = true;
        }

        internal static void CheckCpu(Cpu cpu, Dictionary<string, string> device)
        {
            if (!device.ContainsKey("pvi.cpu." + cpu.Id + ".runtime"))
                throw new InvalidOperationException("PVI: CPU " + cpu.Id + " does not answer (error " + Errors.NotReachable + ")");
        }

        void Watch()
        {
            int call = ++generation;
            if (active && connected && refreshTime > 0 && valueChanged != null)
                Dispatcher.Post(() => Poll(call, value.ToString()), refreshTime);
        }

        void Poll(int call, string last)
        {
            if (call != generation) return;
            int error = ReadValue(true);
            string now = value.ToString();
            if (error != 0 || now != last)
            {
                VariableEventHandler handler = valueChanged;
                if (handler != null) handler(this, new VariableEventArgs(error));
            }
            if (call == generation) Dispatcher.Post(() => Poll(call, now), refreshTime);
        }
    }

    public class Module
    {
        readonly Cpu cpu;
        volatile bool cancel;

        public Module(Cpu cpu, string name)
        {
            this.cpu = cpu;
            Name = name;
            cpu.Modules.Add(this);
        }

        public string Name { get; private set; }

        public event PviEventHandler Downloaded;
        public event ModuleEventHandler DownloadProgress;

        /// <summary>Copies the module file onto the PLC (its folder) in 10 steps, raising DownloadProgress and then Downloaded.</summary>
        public void Download(MemoryType memoryType, InstallMode installMode, string path)
        {
            // memoryType and installMode are not used here, since the file is only copied in ten
            // timed steps into the CPU's folder, whereas PviServices transfers the module into the
            // named PLC memory with the given install mode.
            cancel = false;
            if (!cpu.IsConnected || cpu.Folder == null)
            {
                Dispatcher.Post(() => Done(Errors.NotReachable));
                return;
            }
            if (!File.Exists(path))
            {
                Dispatcher.Post(() => Done(Errors.NoFile));
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            Directory.CreateDirectory(cpu.Folder);
            string target = Path.Combine(cpu.Folder, Name + Path.GetExtension(path));
            Dispatcher.Post(() => Step(data, target, 0), 30);
        }

        public void Cancel()
        {
            cancel = true;
        }

        void Step(byte[] data, string target, int step)
        {
            string part = target + ".part";
            if (cancel)
            {
                File.Delete(part);
                Done(Errors.Cancelled);
                return;
            }
            int from = data.Length * step / 10, to = data.Length * (step + 1) / 10;
            using (var stream = new FileStream(part, step == 0 ? FileMode.Create : FileMode.Append))
            {
                stream.Write(data, from, to - from);
            }
            if (DownloadProgress != null) DownloadProgress(this, new ModuleEventArgs(Name, cpu.Id, (step + 1) * 10));
            if (step < 9)
            {
                Dispatcher.Post(() => Step(data, target, step + 1), 30);
                return;
            }
            File.Delete(target);
            File.Move(part, target);
            Done(0);
        }

        void Done(int errorCode)
        {
            cpu.Service.LoggerEntries.Add(Name + " Download" + (errorCode != 0 ? " error " + errorCode : ""));
            if (Downloaded != null) Downloaded(this, new PviEventArgs(Name, cpu.Id, errorCode, cpu.Service.Language, Action.Download));
        }
    }
}
