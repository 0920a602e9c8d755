/*
 * Reads an optional CPU name, line and module file from the words after "online", hooks
 * console-printing handlers onto the object GetOnlineCommunication returns, and then connects. The
 * main thread waits on three wait handles that the handlers set: it waits up to 10 s for the first
 * ConnectionReady and, if a module file is given, up to 10 s for ModuleDownloadReady. After Enter
 * it disconnects and disposes, then polls IsInitialized so the process does not end while the
 * library is still shutting down.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using VALVINOR.AN.Diagnostics.OnlineCommunication;
using VALVINOR.AN.PviServices;

namespace DiagnosticsExample
{
    /// <summary>
    /// online &lt;cpuName&gt; [INA|ANSL|Automatic_ANSL_INA] [moduleFile]: connects OnlineCommunication to a CPU
    /// (of the PVI stand-in: the device-state file that STUB_DEVICE_FILE names) and prints the connection,
    /// boot-mode and download events until Enter is pressed.
    /// </summary>
    static class OnlineDemo
    {
        public static void Run(string[] args)
        {
            // Drops the leading "online" word in any case, so "online plc2 ina" gives cpuName
            // "plc2" and line INA; Enum.Parse ignores case but throws on an unknown line name.
            args = args.SkipWhile(a => a.Equals("online", StringComparison.OrdinalIgnoreCase)).ToArray();
            string cpuName = args.Length > 0 ? args[0] : "plc1";
            PviLine line = args.Length > 1 ? (PviLine)Enum.Parse(typeof(PviLine), args[1], true) : PviLine.Automatic_ANSL_INA;
            string moduleFile = args.Length > 2 ? args[2] : null;

            // The ready and downloaded events reset themselves after one wait passes, while
            // disconnected stays set until it is reset explicitly.
            var ready = new AutoResetEvent(false);
            var disconnected = new ManualResetEvent(false);
            var downloaded = new AutoResetEvent(false);
            OnlineCommunication online = OnlineCommunication.GetOnlineCommunication();
            online.ConnectionReady += (s, e) =>
            {
                Cpu cpu = (Cpu)s;
                Console.WriteLine("ConnectionReady: {0}, error {1} {2}| {3} | connected {4}, over ANSL {5}, runtime {6}",
                    e.Action, e.ErrorCode, e.ErrorText, cpu.Connection, cpu.IsConnected, online.IsCpuConnectedOverAnsl, cpu.RuntimeVersion);
                // Set for every action, failed or not, so the wait below ends on the first
                // ConnectionReady of any kind.
                ready.Set();
                if (e.Action == VALVINOR.AN.PviServices.Action.Disconnect)
                {
                    disconnected.Set();
                }
            };
            online.ConnectionChangedToSameConnection += (s, e) => Console.WriteLine("ConnectionChangedToSameConnection");
            online.SNMP_BootModeChanged += (s, e) =>
                Console.WriteLine("BootModeChanged: {0} (target {1}, runtime {2}, error {3})", e.BootState, e.TargetType, e.RuntimeVersion, e.ErrorCode);
            online.ModuleDownloadProgress += (s, e) => Console.WriteLine("ModuleDownloadProgress: {0} {1}%", e.Name, e.Percentage);
            online.ModuleDownloadReady += (s, e) =>
            {
                Console.WriteLine("ModuleDownloadReady: {0}, error {1} {2}", e.Name, e.ErrorCode, e.ErrorText);
                downloaded.Set();
            };

            Console.WriteLine("Connecting to {0} over {1} (PVI {2})", cpuName, line, online.GetPviVersion());
            online.ConnectCpu("TcpIp", "/IF=tcpip /SA=113", "/DAIP=" + cpuName + " /REPO=11159 /PT=11169", line);
            // The result is ignored: after 10 s without an event the demo goes on unconnected.
            ready.WaitOne(10000);
            Thread.Sleep(500);

            if (moduleFile != null)
            {
                Console.WriteLine("Downloading {0}", moduleFile);
                // The module name is the file name without its extension, e.g. "mods\task1.br"
                // gives "task1".
                online.DownloadModule(Path.GetFileNameWithoutExtension(moduleFile), moduleFile, MemoryType.UserRom, InstallMode.Overload);
                downloaded.WaitOne(10000);
            }

            Console.WriteLine("Press Enter to disconnect (change the device-state file meanwhile to see the events).");
            Console.ReadLine();
            // Clears any Disconnect seen earlier, so the wait below only ends on the event this
            // DisconnectCpu causes.
            disconnected.Reset();
            online.DisconnectCpu();
            disconnected.WaitOne(5000);
            online.Dispose();
            // Polls at most 50 × 100 ms = 5 s for the library to report that it is no longer
            // initialized.
            for (int i = 0; i < 50 && OnlineCommunication.IsInitialized; i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
