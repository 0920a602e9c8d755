// The PLC-online part of library VALVINOR.AN.Diagnostics (OnlineCommunication, SnmpCommunication) against the
// PVI stand-in (stubs/PviServices); the CPUs and SNMP adapters are lines of a device-state file per test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VALVINOR.AN.Diagnostics.Online;
using VALVINOR.AN.Diagnostics.OnlineCommunication;
using VALVINOR.AN.PviServices;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so they never overlap here. This
    /// matters because STUB_DEVICE_FILE is a process-wide environment variable and
    /// OnlineCommunication is reached through a single shared instance.
    /// </summary>
    [Collection("DeviceFile")]
    public class OnlineTests : IDisposable
    {
        const string DeviceParam = "/IF=tcpip /SA=113";
        const string AdapterA = "pvi.snmp.00-60-65-00-00-0A.";
        const string AdapterB = "pvi.snmp.00-60-65-00-00-0B.";
        /// <summary>
        /// Each test has its own temporary folder, which holds devices.txt and any files written
        /// during the test.
        /// </summary>
        readonly string dir;
        readonly string deviceFile;
        /// <summary>
        /// Holds the earlier value of STUB_DEVICE_FILE so Dispose can put it back.
        /// </summary>
        readonly string oldDeviceFile;
        /// <summary>
        /// Event handlers add to this list, maybe from other threads, so every access to it goes
        /// through a lock on the list itself.
        /// </summary>
        readonly List<string> events = new List<string>();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own folder and
        /// a fresh device file. The environment variable is set before any Service is created in
        /// the test.
        /// </summary>
        public OnlineTests()
        {
            dir = Path.Combine(Path.GetTempPath(), "online-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            deviceFile = Path.Combine(dir, "devices.txt");
            oldDeviceFile = Environment.GetEnvironmentVariable("STUB_DEVICE_FILE");
            Environment.SetEnvironmentVariable("STUB_DEVICE_FILE", deviceFile);
            // Seeds three CPUs with different runtimes: plc2's A3.10 is the one below A4.08 that
            // the automatic-line cases use. The PVI version line is what GetPviVersion should
            // report.
            Device("pvi.cpu.plc1.runtime=A4.08", "pvi.cpu.plc2.runtime=A3.10", "pvi.cpu.plc3.runtime=A4.10", "pvi.version=4.2.1");
        }

        /// <summary>
        /// Disposes the shared OnlineCommunication so the next test's GetOnlineCommunication starts
        /// without it. It waits up to 5 s for IsInitialized to drop, but ignores the result of
        /// Until, so a slow shutdown does not fail the test. The temporary folder is deleted last.
        /// </summary>
        public void Dispose()
        {
            if (OnlineCommunication.IsInitialized)
            {
                OnlineCommunication.GetOnlineCommunication().Dispose();
                Until(() => !OnlineCommunication.IsInitialized, 5000);
            }
            Environment.SetEnvironmentVariable("STUB_DEVICE_FILE", oldDeviceFile);
            Directory.Delete(dir, true);
        }

        /// <summary>Writes the device-state file at once (a rename), as the stand-in may read it any time.</summary>
        void Device(params string[] lines)
        {
            // Writes to a side file first and then swaps it in: File.Replace when the target
            // exists, File.Move on the first write. A reader sees either the old content or the
            // new content, never a partial write.
            File.WriteAllLines(deviceFile + ".new", lines);
            if (File.Exists(deviceFile)) File.Replace(deviceFile + ".new", deviceFile, null);
            else File.Move(deviceFile + ".new", deviceFile);
        }

        /// <summary>
        /// Merges lines into the current file by key, the text before the first '='. Every line
        /// with that key is removed and the new line is appended. For example, Set("b=9") on
        /// ["a=1","b=2","c=3"] gives ["a=1","c=3","b=9"].
        /// </summary>
        void Set(params string[] lines)
        {
            var all = File.ReadAllLines(deviceFile).ToList();
            foreach (string line in lines)
            {
                // A line without '=' uses the whole line as its key.
                string key = line.Split('=')[0];
                all.RemoveAll(l => l.Split('=')[0] == key);
                all.Add(line);
            }
            Device(all.ToArray());
        }

        /// <summary>
        /// Builds the seven lines of one SNMP adapter under the given prefix. The target type and
        /// the runtime version are fixed; IP, host, node number, boot phase and state vary per
        /// test.
        /// </summary>
        static string[] Adapter(string prefix, string ip, string host, int node, int bootPhase, int state)
        {
            return new[] { prefix + "ipAddress=" + ip, prefix + "hostName=" + host, prefix + "inaNodeNumber=" + node,
                prefix + "targetTypeDescription=X20CP1586", prefix + "arVersion=A4.08", prefix + "arBootPhase=" + bootPhase, prefix + "arState=" + state };
        }

        void Log(string entry)
        {
            lock (events) events.Add(entry);
        }

        /// <summary>
        /// Returns a copy, so asserts and LINQ queries never enumerate the list while a handler is
        /// adding to it.
        /// </summary>
        string[] Events
        {
            get { lock (events) return events.ToArray(); }
        }

        /// <summary>
        /// Polls every 10 ms and returns true as soon as the condition holds, even on the first
        /// check. The counter adds only sleep time and ignores the time the condition takes. With
        /// ms=5000 the last check comes at waited=5010, after 501 sleeps, and then the method
        /// returns false.
        /// </summary>
        static bool Until(Func<bool> condition, int ms)
        {
            for (int waited = 0; !condition(); waited += 10)
            {
                if (waited > ms) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Matches by prefix, so "Ready" also counts "Ready Connect …" and "Ready Disconnect …".
        /// The assert fails if fewer than count matching entries arrive within 8 s, and its message
        /// lists every event logged so far.
        /// </summary>
        void WaitFor(string entry, int count = 1)
        {
            Assert.True(Until(() => Events.Count(e => e.StartsWith(entry)) >= count, 8000),
                "no " + entry + " in: " + string.Join(", ", Events));
        }

        /// <summary>
        /// Builds the /DAIP form of connection parameters. The CPU name given here is the one the
        /// device file's pvi.cpu.&lt;name&gt; lines are keyed by; plc9 has no such line.
        /// </summary>
        static string Params(string cpu)
        {
            return "/DAIP=" + cpu + " /REPO=11159 /PT=11169";
        }

        /// <summary>
        /// Fetches the shared instance, subscribes handlers that log fixed-format entries, and
        /// returns only once the central CPU's service is connected. snmp switches UseSnmp before
        /// any connect.
        /// </summary>
        OnlineCommunication Open(bool snmp = false)
        {
            OnlineCommunication.SetRetryTimeout(100);
            OnlineCommunication oc = OnlineCommunication.GetOnlineCommunication();
            oc.UseSnmp = snmp;
            // The Ready entry is "Ready <action> <error code> <runtime version of the sending
            // Cpu>". With no runtime the entry ends in a space, as in the 4808 case below.
            oc.ConnectionReady += (s, e) => Log("Ready " + e.Action + " " + e.ErrorCode + " " + ((Cpu)s).RuntimeVersion);
            oc.ConnectionChangedToSameConnection += (s, e) => Log("Same");
            oc.SNMP_BootModeChanged += (s, e) => Log("Boot " + e.BootState);
            oc.ModuleDownloadProgress += (s, e) => Log("Progress " + e.Percentage);
            oc.ModuleDownloadReady += (s, e) => Log("Downloaded " + e.ErrorCode);
            Assert.True(Until(() => oc.GetCentralCpu().Service.IsConnected, 5000));
            var barrier = new Service("Barrier");
            barrier.Connect();
            Assert.True(Until(() => barrier.IsConnected, 5000)); // the stand-in raises events in order: oc has seen its service connect
            return oc;
        }

        // INA, ANSL, and automatic ANSL that falls back to INA for a runtime below A4.08 (only when automatic).
        [Theory]
        [InlineData(PviLine.INA, "plc1", "Ready Connect 0 A4.08", false, PviLine.INA)]
        [InlineData(PviLine.ANSL, "plc1", "Ready Connect 0 A4.08", true, PviLine.ANSL)]
        [InlineData(PviLine.ANSL, "plc2", "Ready Connect 0 A3.10", true, PviLine.ANSL)]
        [InlineData(PviLine.Automatic_ANSL_INA, "plc1", "Ready Connect 0 A4.08", true, PviLine.Automatic_ANSL_INA)]
        [InlineData(PviLine.Automatic_ANSL_INA, "plc2", "Ready ConnectionChanged 0 A3.10", false, PviLine.INA)]
        public void ConnectCpu_ConnectsOverTheLine(PviLine line, string cpu, string ready, bool overAnsl, PviLine lineAfter)
        {
            OnlineCommunication oc = Open();
            Cpu central = oc.ConnectCpu("TcpIp", DeviceParam, Params(cpu), line);

            WaitFor("Ready");
            // The pause after the first Ready lets any later, unexpected event arrive before the
            // exact-match assert.
            Thread.Sleep(100);
            Assert.Equal(new[] { ready }, Events);
            Assert.True(central.IsConnected);
            Assert.Equal(overAnsl, oc.IsCpuConnectedOverAnsl);
            // Only the automatic line falls back. ANSL to plc2 stays ANSL despite A3.10, while
            // automatic to plc2 reports ConnectionChanged and ends on INA.
            Assert.Equal(lineAfter, oc.conParams.line);
        }

        // A CPU that answers on no line: ANSL, INA fallback, ANSL again, then one ConnectionReady with the error.
        [Fact]
        public void ConnectCpu_UnreachableCpu_TriesInaAndAnslAgain()
        {
            OnlineCommunication oc = Open();
            Cpu central = oc.ConnectCpu("TcpIp", DeviceParam, Params("plc9"), PviLine.Automatic_ANSL_INA);

            WaitFor("Ready");
            // This pause is longer than the 100 ms retry timeout, so a second Ready from another
            // attempt would show up in the assert.
            Thread.Sleep(200);
            Assert.Equal(new[] { "Ready ConnectionChanged 4808 " }, Events);
            // The line left in conParams is ANSL, the line of the final attempt.
            Assert.Equal(PviLine.ANSL, oc.conParams.line);
            Assert.False(central.IsConnected);
            Assert.False(oc.IsCpuConnectedOverAnsl);
        }

        // ConnectCpu on a connected CPU changes the connection; the same connection again gives 4804.
        [Fact]
        public void ConnectCpu_WhenConnected_ChangesConnection()
        {
            OnlineCommunication oc = Open();
            oc.ConnectCpu("TcpIp", DeviceParam, Params("plc1"), PviLine.INA);
            WaitFor("Ready");

            // Repeating the same parameters raises ConnectionChangedToSameConnection and still
            // ends in a Ready with ConnectionChanged, as the expected list shows.
            oc.ConnectCpu("TcpIp", DeviceParam, Params("plc1"), PviLine.INA);
            WaitFor("Ready", 2);
            oc.ConnectCpu("TcpIp", DeviceParam, Params("plc2"), PviLine.INA);
            WaitFor("Ready", 3);

            Assert.Equal(new[] { "Ready Connect 0 A4.08", "Same", "Ready ConnectionChanged 0 A4.08", "Ready ConnectionChanged 0 A3.10" }, Events);
            // The destination address comes from the /DAIP value of the last ConnectCpu.
            Assert.Equal("plc2", oc.GetCentralCpu().Connection.TcpIp.DestinationIpAddress);
        }

        // Commands given while one runs wait in the queue; changes in a row are merged into the last one.
        [Fact]
        public void Commands_WhileConnecting_AreQueued()
        {
            OnlineCommunication oc = Open();
            Cpu central = oc.ConnectCpu("TcpIp", DeviceParam, Params("plc1"), PviLine.ANSL);
            oc.ConnectCpu("TcpIp", DeviceParam, Params("plc2"), PviLine.ANSL);
            oc.ConnectCpu("TcpIp", DeviceParam, Params("plc3"), PviLine.ANSL);
            oc.DisconnectCpu();

            // Waits for the queued disconnect, which can only arrive after the connect commands
            // before it have been handled.
            WaitFor("Ready Disconnect");
            // The changes to plc2 and plc3 are merged when the second arrives before the first has started.
            Assert.Equal("Ready Connect 0 A4.08", Events.First());
            // The second event already carries plc3's A4.10, so no separate Ready for plc2 is
            // expected. Only the first, second and last entries are checked.
            Assert.Equal("Ready ConnectionChanged 0 A4.10", Events[1]);
            Assert.Equal("Ready Disconnect 0 A4.10", Events.Last());
            Assert.False(central.HasPVIConnection);
            // After the disconnect, the stored connection parameter is empty.
            Assert.Equal("", oc.conParams.connectionParam);
        }

        // Remote PVI manager, timeouts, the PVI version and the logger entries.
        [Fact]
        public void Service_TakesRemoteParametersAndKeepsLoggerEntries()
        {
            // These are static settings, set before Open so the service it waits on is created
            // with them. The finally block resets only the remote parameters.
            OnlineCommunication.SetRemoteParameters("localhost", 4711);
            OnlineCommunication.SetTimeout(2000);
            try
            {
                OnlineCommunication oc = Open();
                Service service = oc.GetCentralCpu().Service;
                Assert.True(oc.IsRemoteConnection);
                Assert.Equal("localhost", service.Server);
                Assert.Equal(4711, service.Port);
                Assert.Equal(2000, service.Timeout);
                // This is the value of the pvi.version line seeded in the constructor.
                Assert.Equal("4.2.1", oc.GetPviVersion());

                oc.ConnectCpu("TcpIp", DeviceParam, Params("plc1"), PviLine.INA);
                WaitFor("Ready");
                Assert.NotEqual(0, oc.GetLoggerEntries().Count);
                oc.ResetLoggerEntries();
                Assert.Equal(0, oc.GetLoggerEntries().Count);
            }
            finally
            {
                OnlineCommunication.SetRemoteParameters("", 0);
            }
        }

        // The module file goes onto the PLC with progress, then ModuleDownloadReady.
        [Fact]
        public void DownloadModule_CopiesTheModuleWithProgress()
        {
            // The values 0..999 are cast to byte, so the pattern wraps: 256 becomes 0, 257 becomes
            // 1, and so on.
            byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            string module = Path.Combine(dir, "profiler.br");
            File.WriteAllBytes(module, data);
            OnlineCommunication oc = Open();
            oc.ConnectCpu("TcpIp", DeviceParam, Params("plc1"), PviLine.INA);
            WaitFor("Ready");

            oc.DownloadModule("profiler", module, MemoryType.UserRom, InstallMode.Overload);

            WaitFor("Downloaded");
            // Skip(1) drops the connect's Ready. What follows must be exactly ten progress steps,
            // 10 to 100, and then a single Downloaded with code 0.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "Progress " + i * 10).Concat(new[] { "Downloaded 0" }), Events.Skip(1));
            // The expected copy lies in a pvi.<cpu> folder inside the test folder, named after the
            // module with .br.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "pvi.plc1", "profiler.br")));
        }

        // A cancelled download ends with an error and leaves no module; without a connection nothing starts.
        [Fact]
        public void CancelDownload_StopsTheDownload()
        {
            string module = Path.Combine(dir, "profiler.br");
            File.WriteAllBytes(module, new byte[1000]);
            OnlineCommunication oc = Open();
            oc.ConnectCpu("TcpIp", DeviceParam, Params("plc1"), PviLine.INA);
            WaitFor("Ready");

            oc.DownloadModule("profiler", module, MemoryType.UserRom, InstallMode.Overload);
            // The cancel is issued right after the start, so the download should end with a
            // non-zero code and no file.
            oc.CancelDownload("profiler");
            WaitFor("Downloaded");
            Assert.DoesNotContain("Downloaded 0", Events);
            Assert.False(File.Exists(Path.Combine(dir, "pvi.plc1", "profiler.br")));

            oc.DisconnectCpu();
            WaitFor("Ready Disconnect");
            oc.DownloadModule("profiler", module, MemoryType.UserRom, InstallMode.Overload);
            Thread.Sleep(500);
            // After the disconnect the second DownloadModule must not produce another
            // ModuleDownloadReady within 500 ms, so the count stays at one.
            Assert.Equal(1, Events.Count(e => e.StartsWith("Downloaded")));
        }

        // A partner CPU is a second CPU over the same line whose connection names the given address.
        [Theory]
        [InlineData(PviLine.ANSL, "/DAIP=plc1 /REPO=11159 /PT=11169")]
        [InlineData(PviLine.INA, "/IP=plc1 /REPO=11159")]
        public void GetPartnerCpu_ConnectsASecondCpu(PviLine line, string connection)
        {
            OnlineCommunication oc = Open();
            Cpu central = oc.ConnectCpu("TcpIp", DeviceParam, connection, line);
            WaitFor("Ready");

            Cpu partner = oc.GetPartnerCpu("plc2");

            Assert.True(partner.IsConnected);
            Assert.Equal("A3.10", partner.RuntimeVersion);
            // EndsWith is used because ToString has more text before the parameters. For both the
            // ANSL /DAIP form and the INA /IP form, the partner's string is the central one with
            // plc1 swapped for plc2.
            Assert.EndsWith(connection.Replace("plc1", "plc2"), partner.Connection.ToString());
            Assert.EndsWith(connection, central.Connection.ToString());
            oc.ReleasePartnerCpu(partner);
            Assert.False(partner.HasPVIConnection);
        }

        // SNMP follows the boot phase of a CPU that is starting up until it is connected and running.
        [Fact]
        public void SnmpBootMode_FollowsTheBootPhase()
        {
            Device(Adapter(AdapterA, "127.0.0.5", "plc5", 5, 10, 0));
            OnlineCommunication oc = Open(true);
            oc.ConnectCpu("TcpIp", DeviceParam, "/DAIP=127.0.0.5 /REPO=11159", PviLine.INA);
            WaitFor("Boot StartUp");
            WaitFor("Ready Connect 4808");

            // Raises the adapter's boot phase and state and gives the CPU a runtime in one write.
            // After this the test expects ReadyRun followed by a successful connect.
            Set(AdapterA + "arBootPhase=50", AdapterA + "arState=1", "pvi.cpu.127.0.0.5.runtime=A4.08");

            WaitFor("Boot ReadyRun");
            WaitFor("Ready Connect 0");
        }

        // The adapter of the CPU is found by its IP address, its host name or its INA node number.
        [Theory]
        [InlineData("/DAIP=127.0.0.5 /PT=11169", PviLine.ANSL, "127.0.0.5")]
        [InlineData("/DAIP=plc5 /PT=11169", PviLine.ANSL, "plc5")]
        [InlineData("/DA=5 /REPO=11159", PviLine.INA, "5")]
        public void SnmpCpu_FindsTheAdapterOfTheCpu(string connection, PviLine line, string cpu)
        {
            // Adapter B and adapter A differ in IP, host, node, phase and state. Only the form
            // named by cpu gets a runtime line, and every connection form points at adapter A's
            // values, so the single expected event must come from A and not from B.
            Device(Adapter(AdapterB, "127.0.0.6", "plc6", 6, 10, 0).Concat(Adapter(AdapterA, "127.0.0.5", "plc5", 5, 50, 2))
                .Concat(new[] { "pvi.cpu." + cpu + ".runtime=A4.08" }).ToArray());
            var service = new Service("SnmpTest");
            service.Connect();
            Assert.True(Until(() => service.IsConnected, 5000));
            // SnmpCommunication is driven directly here with its own Service, without
            // OnlineCommunication.
            var snmp = new SnmpCommunication();
            snmp.BootModeChanged += (s, e) => Log("Boot " + e.BootState + " " + e.RuntimeVersion);
            try
            {
                Assert.True(snmp.ConnectCpu(service, "SNMP_Cpu", new ConParams("TcpIp", DeviceParam, connection, line), 0));
                WaitFor("Boot");
                // The pause checks that exactly one BootModeChanged is raised, not one per poll.
                Thread.Sleep(200);
                Assert.Equal(new[] { "Boot ReadyService A4.08" }, Events);
                Assert.True(snmp.RemoveCpu());
            }
            finally
            {
                // The service is disposed even when an assert fails, since it is not the shared
                // instance that Dispose cleans up.
                service.Dispose();
            }
        }

        // An adapter of the connected CPU that SNMP shows offline: the boot state is the CPU's boot mode.
        [Fact]
        public void SnmpCpu_AdapterOfflineWhileConnected_TakesTheCpuBootMode()
        {
            Device(Adapter(AdapterB, "127.0.0.6", "plc6", 6, 50, 1).Concat(new[] { "pvi.cpu.127.0.0.5.runtime=A4.08", "pvi.cpu.127.0.0.5.bootmode=Service" }).ToArray());
            var service = new Service("SnmpTest");
            service.Connect();
            Assert.True(Until(() => service.IsConnected, 5000));
            var snmp = new SnmpCommunication();
            snmp.BootModeChanged += (s, e) => Log("Boot " + e.BootState);
            try
            {
                Assert.True(snmp.ConnectCpu(service, "SNMP_Cpu", new ConParams("TcpIp", DeviceParam, "/DAIP=127.0.0.5 /PT=11169", PviLine.ANSL), 0));
                Thread.Sleep(1500);
                Set(Adapter(AdapterA, "127.0.0.5", "plc5", 5, 0, 0));

                WaitFor("Boot");
                Assert.Equal(new[] { "Boot ReadyService" }, Events);
                Assert.True(snmp.RemoveCpu());
            }
            finally
            {
                service.Dispose();
            }
        }

        // Two adapters that answer for one CPU are an error.
        [Fact]
        public void SnmpCpu_TwoAdaptersForOneCpu_IsAnError()
        {
            // Both adapters share IP, host and node number, so each lookup form matches two
            // adapters.
            Device(Adapter(AdapterA, "127.0.0.5", "plc5", 5, 50, 1).Concat(Adapter(AdapterB, "127.0.0.5", "plc5", 5, 50, 1)).ToArray());
            OnlineCommunication oc = Open(true);
            oc.ConnectCpu("TcpIp", DeviceParam, "/DAIP=127.0.0.5 /PT=11169", PviLine.ANSL);

            WaitFor("Boot Error");
            Assert.DoesNotContain(Events, e => e.StartsWith("Boot Ready"));
        }
    }
}
