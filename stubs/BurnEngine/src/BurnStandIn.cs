// Stand-in for the WiX 3 Burn engine (the native setup.exe host that loads a managed bootstrapper
// application through mbahost). Burn is a Windows program and cannot run here, so this class implements
// the real IBootstrapperEngine of BootstrapperCore.dll (NuGet "wix" 3.14.1, tools/sdk) and drives the BA's
// real IBootstrapperApplication callbacks the way Burn does, over a small bundle description file,
// keeping what is installed in a state file so that a later run detects it.
//
// ENTRY POINT (namespace BurnEngine)
//   var engine = new BurnStandIn(bundleFile, stateFile, "/quiet /norestart -updatestrategy UpOnce");
//   // or with the Command's values given (the state file's Resume is then not used):
//   //     new BurnStandIn(bundleFile, stateFile, LaunchAction.Install, Display.Full, Restart.Prompt,
//   //                     ResumeType.None, "-any -ba -arguments")
//   int exitCode = engine.Run(baDirectory);          // optional 2nd argument: timeout in ms (TimeoutException)
//   foreach (string line in engine.LogLines) ...     // engine log: the BA's Engine.Log lines and Burn's own
//   engine.Command                                   // the Command handed to the BA
// Run(baDirectory) does what mbahost does: it creates an AppDomain whose ApplicationBase is baDirectory and
// whose ConfigurationFile is baDirectory/BootstrapperCore.config (<wix.bootstrapper><host assemblyName="..."/>);
// baDirectory must hold the BA, BootstrapperCore.dll, BurnEngine.dll and that config (a build output that references
// the BA and this project has them all). The engine works inside that domain (so that
// the BA reaches it directly, as it reaches native Burn through COM), creates the BA through the real
// BootstrapperApplicationFactory.Create(engine, ref command), then on its own engine thread calls OnStartup (the real
// BootstrapperApplication starts Run() on its "UIThread") and serves the BA's requests until the BA calls
// Quit(exitCode); then OnShutdown, the domain is unloaded and Run returns the code given to Quit (a failure to
// create the BA is an InvalidOperationException). Detect/Plan/Apply only queue a request and return at once; all
// callbacks (OnDetect*, OnPlan*, OnApply*, OnCache*, OnExecute*, OnProgress, OnError, ...) come on the engine thread.
//
// COMMAND LINE (setup.exe switches, '/' or '-', any case). Consumed by the engine into Command:
//   /? /h /help -> Action Help          /layout [dir] -> Action Layout, LayoutDirectory
//   /install (default) /modify /repair /uninstall -> Action Install/Modify/Repair/Uninstall
//   /q /quiet /s /silent -> Display None    /passive -> Display Passive    (default Display Full)
//   /norestart -> Restart Never   /forcerestart -> Always   /promptrestart -> Prompt
//   (default Prompt; Automatic when /quiet or /passive is given without a restart switch)
//   /l /log <file> -> the engine log is also written to that file
//   /burn.runonce -> this start is the one after a reboot: Command.Resume = Reboot
// Command.CommandLine is the whole command line as given, minus the /burn.* switches (as Burn passes it:
// the BA sees Burn's switches too and skips what it doesn't know from Burn). Note: Command.GetCommandLineArgs()
// of the real dll calls shell32!CommandLineToArgvW, which does not exist here; split Command.CommandLine instead.
// Command.Resume: Reboot with /burn.runonce or when the state file says Resume="Reboot" (a restart was initiated
// by the previous run); RebootPending when the state file says Resume="RebootPending" (the previous run asked
// for a restart that was not done); else None.
//
// BUNDLE FILE (XML):
//   <Bundle Id="{GUID}" Name="pylon Runtime" Version="6.2.0.1" UpgradeCode="{GUID}" Manufacturer="Basler"
//           Tag="" PerMachine="yes">
//     <Variable Name="InstallFolder" Value="/tmp/pylon" Type="string|numeric|version" />   (any number)
//     <Package Id="Runtime" Size="1000000" Duration="500" Vital="yes" />
//     <Package Id="Driver" RestartRequired="yes" />          asks a restart after it is installed/removed
//     <Package Id="Broken" ErrorCode="1603" ErrorMessage="Fatal error during installation." />  fails with it
//     <RelatedBundle Id="{GUID}" Version="5.0.4" Relation="Upgrade|Detect|Addon|Patch|Dependent" Tag="" />
//   </Bundle>
//   Defaults: Size 1000000 bytes, Duration 500 ms (time one package takes to cache+execute, 0 = instant),
//   Vital yes, RestartRequired no, ErrorCode 0. A <RelatedBundle> stands for another bundle installed on the
//   machine; bundles installed through this stand-in (listed in the state file) with the same UpgradeCode and
//   another Id are related bundles too (Relation Upgrade). Operation (as Burn): Upgrade relation with a lower
//   version -> MajorUpgrade, higher -> Downgrade, same -> None; Addon/Patch -> Install/Repair/Remove by action.
//
// STATE FILE (XML, written by the engine; missing file = nothing installed):
//   <BurnState Resume="None|RebootPending|Reboot" RestartPackage="Driver">
//     <Bundle Id="{GUID}" UpgradeCode="{GUID}" Name="..." Version="6.2.0.1">
//       <Package Id="Runtime" />
//     </Bundle>
//   </BurnState>
//   Detect: a package listed under any bundle is Present (else Absent); WixBundleInstalled = 1 when this bundle's
//   Id is listed. Apply: installed packages are added under this bundle, uninstalled ones removed; the bundle entry
//   is removed when it holds no package; related bundles planned Absent (an upgrade removes them) are removed
//   (those of the bundle file are then listed as <RemovedBundle Id="{GUID}"/>). RestartPackage: the package whose
//   restart the previous run initiated; the run after it (Resume Reboot) has it in WixBundleForcedRestartPackage.
//
// VARIABLES: the bundle's <Variable>s plus built-ins: WixBundleName, WixBundleVersion (version),
//   WixBundleInstalled, WixBundleAction (LaunchAction number, set by Plan), WixBundleProviderKey, WixBundleTag,
//   WixBundleManufacturer, WixBundleOriginalSource, WixBundleOriginalSourceFolder, WixBundleLog,
//   WixBundleElevated, WixBundleUILevel, VersionNT/VersionNT64 (version), ProgramFilesFolder,
//   ProgramFiles64Folder, CommonFilesFolder, TempFolder, LocalAppDataFolder, AppDataFolder, WindowsFolder,
//   SystemFolder, Privileged, RebootPending, WixBundleForcedRestartPackage (see the state file).
//   Strings/numbers/versions convert into each other as in Burn; an unknown name gives E_NOTFOUND.
//   FormatString expands [Name]; EvaluateCondition knows names, quoted strings, numbers, v1.2.3 versions,
//   = <> < > <= >=, NOT, AND, OR and parentheses.
//
// PROGRESS (as Burn): OnCacheAcquireProgress carries the cache phase's overall percentage, OnExecuteProgress the
//   execute phase's, OnProgress the whole apply's (cache, then execute). Packages are all cached, then executed.
//
// RESULTS HONOURED: Cancel from any *Begin/progress callback stops the operation with
//   HRESULT_FROM_WIN32(ERROR_INSTALL_USEREXIT) (0x80070642) and rolls back what this apply executed; the request
//   state returned by OnPlanPackageBegin/OnPlanRelatedBundle is used; OnError: Retry retries the package, Ignore
//   goes on as if it had succeeded, anything else fails it (status HRESULT_FROM_WIN32(ErrorCode)) and rolls back;
//   a required restart is initiated (logged, state Resume="Reboot") when OnApplyComplete returns Restart or the
//   Command's Restart is Automatic (quiet/passive), and always with Restart Always, never with Restart Never;
//   a required restart not initiated leaves Resume="RebootPending".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnEngine
{
    public sealed class BurnStandIn : MarshalByRefObject, IBootstrapperEngine
    {
        const int S_OK = 0;
        const int E_FAIL = unchecked((int)0x80004005);
        const int E_NOTFOUND = unchecked((int)0x80070490);
        const int E_MOREDATA = unchecked((int)0x800700EA);
        const int E_INVALIDSTATE = unchecked((int)0x8007139F);
        const int E_USEREXIT = unchecked((int)0x80070642);
        const int DISP_E_TYPEMISMATCH = unchecked((int)0x80020005);

        sealed class Package
        {
            public string Id, ErrorMessage;
            public long Size;
            public int Duration, ErrorCode;
            public bool Vital, RestartRequired;
            public PackageState State;
            public RequestState Requested;
            public ActionState Execute, Rollback;
        }

        sealed class RelatedBundle
        {
            public string Id, Tag;
            public Version Version;
            public RelationType Relation;
            public RelatedOperation Operation;
            public RequestState Requested;
            public bool Installed; // found in the state file (else described in the bundle file)
        }

        string bundleFile, stateFile, bundleId, upgradeCode, logFile;
        Version bundleVersion;
        bool perMachine;
        readonly List<Package> packages = new List<Package>();
        readonly List<RelatedBundle> related = new List<RelatedBundle>();
        readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.Ordinal);
        readonly List<string> log = new List<string>();
        readonly BlockingCollection<Action> requests = new BlockingCollection<Action>();
        Command command;
        IBootstrapperApplication ba;
        LaunchAction plannedAction;
        bool planned;
        int exitCode;
        string restartPackage;
        int ticks, totalTicks; // progress of the whole apply (cache and execute) for OnProgress

        public BurnStandIn(string bundleFile, string stateFile, string commandLine)
        {
            LaunchAction action = LaunchAction.Install;
            Display display = Display.Full;
            Restart restart = Restart.Unknown;
            ResumeType resume = ResumeType.None;
            string layoutDirectory = null;
            List<string> args = SplitCommandLine(commandLine ?? "");
            var passed = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                string arg = args[i];
                string sw = arg.Length > 1 && (arg[0] == '/' || arg[0] == '-') ? arg.Substring(1).ToLowerInvariant() : null;
                if (sw != null && sw.StartsWith("burn."))
                {
                    if (sw == "burn.runonce") resume = ResumeType.Reboot;
                    continue;
                }
                passed.Add(arg.Contains(" ") ? "\"" + arg + "\"" : arg);
                switch (sw)
                {
                    case "?": case "h": case "help": action = LaunchAction.Help; break;
                    case "layout":
                        action = LaunchAction.Layout;
                        if (i + 1 < args.Count && args[i + 1][0] != '/' && args[i + 1][0] != '-') passed.Add(layoutDirectory = args[++i]);
                        break;
                    case "install": action = LaunchAction.Install; break;
                    case "modify": action = LaunchAction.Modify; break;
                    case "repair": action = LaunchAction.Repair; break;
                    case "uninstall": action = LaunchAction.Uninstall; break;
                    case "q": case "quiet": case "s": case "silent": display = Display.None; break;
                    case "passive": display = Display.Passive; break;
                    case "norestart": restart = Restart.Never; break;
                    case "forcerestart": restart = Restart.Always; break;
                    case "promptrestart": restart = Restart.Prompt; break;
                    case "l": case "log":
                        if (i + 1 < args.Count) passed.Add(logFile = args[++i]);
                        break;
                }
            }
            if (restart == Restart.Unknown) restart = display == Display.Full ? Restart.Prompt : Restart.Automatic;
            Load(bundleFile, stateFile);
            XElement state = LoadState();
            if (resume == ResumeType.None)
            {
                string saved = (string)state.Attribute("Resume");
                if (saved == "Reboot") resume = ResumeType.Reboot;
                else if (saved == "RebootPending") resume = ResumeType.RebootPending;
            }
            if (resume == ResumeType.Reboot && state.Attribute("Resume") != null) // this start follows the restart: no longer pending
            {
                state.SetAttributeValue("Resume", null);
                SaveState(state);
            }
            SetCommand(MakeCommand(action, display, restart, resume, string.Join(" ", passed), layoutDirectory));
        }

        public BurnStandIn(string bundleFile, string stateFile, LaunchAction action, Display display, Restart restart, ResumeType resume, string commandLine)
        {
            Load(bundleFile, stateFile);
            SetCommand(MakeCommand(action, display, restart, resume, commandLine ?? "", null));
        }

        // the engine's instance in the BA's AppDomain, made by Run
        BurnStandIn(string bundleFile, string stateFile, Command command, string logFile)
        {
            this.logFile = logFile;
            Load(bundleFile, stateFile);
            SetCommand(command);
        }

        void Load(string bundleFile, string stateFile)
        {
            this.bundleFile = Path.GetFullPath(bundleFile);
            this.stateFile = Path.GetFullPath(stateFile);
            XElement bundle = XDocument.Load(this.bundleFile).Root;
            bundleId = (string)bundle.Attribute("Id");
            upgradeCode = (string)bundle.Attribute("UpgradeCode") ?? bundleId;
            bundleVersion = ParseVersion((string)bundle.Attribute("Version") ?? "1.0.0.0");
            perMachine = !"no".Equals((string)bundle.Attribute("PerMachine"), StringComparison.OrdinalIgnoreCase);
            foreach (XElement p in bundle.Elements("Package"))
            {
                packages.Add(new Package
                {
                    Id = (string)p.Attribute("Id"),
                    Size = (long?)p.Attribute("Size") ?? 1000000,
                    Duration = (int?)p.Attribute("Duration") ?? 500,
                    Vital = !"no".Equals((string)p.Attribute("Vital"), StringComparison.OrdinalIgnoreCase),
                    RestartRequired = "yes".Equals((string)p.Attribute("RestartRequired"), StringComparison.OrdinalIgnoreCase),
                    ErrorCode = (int?)p.Attribute("ErrorCode") ?? 0,
                    ErrorMessage = (string)p.Attribute("ErrorMessage") ?? "",
                });
            }
            string source = Path.Combine(Path.GetDirectoryName(this.bundleFile), "setup.exe");
            variables["WixBundleName"] = (string)bundle.Attribute("Name") ?? "";
            variables["WixBundleVersion"] = bundleVersion;
            variables["WixBundleManufacturer"] = (string)bundle.Attribute("Manufacturer") ?? "";
            variables["WixBundleTag"] = (string)bundle.Attribute("Tag") ?? "";
            variables["WixBundleProviderKey"] = bundleId;
            variables["WixBundleOriginalSource"] = source;
            variables["WixBundleOriginalSourceFolder"] = Path.GetDirectoryName(source) + Path.DirectorySeparatorChar;
            variables["WixBundleElevated"] = 0L;
            variables["VersionNT"] = new Version(6, 1, 0, 0);
            variables["VersionNT64"] = new Version(6, 1, 0, 0);
            string temp = Path.GetTempPath();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            variables["ProgramFilesFolder"] = Path.Combine(temp, "ProgramFiles") + Path.DirectorySeparatorChar;
            variables["ProgramFiles64Folder"] = Path.Combine(temp, "ProgramFiles") + Path.DirectorySeparatorChar;
            variables["CommonFilesFolder"] = Path.Combine(temp, "CommonFiles") + Path.DirectorySeparatorChar;
            variables["TempFolder"] = temp;
            variables["LocalAppDataFolder"] = Path.Combine(home, ".local", "share") + Path.DirectorySeparatorChar;
            variables["AppDataFolder"] = Path.Combine(home, ".config") + Path.DirectorySeparatorChar;
            variables["WindowsFolder"] = temp;
            variables["SystemFolder"] = temp;
            variables["Privileged"] = 1L;
            foreach (XElement v in bundle.Elements("Variable"))
            {
                string value = (string)v.Attribute("Value") ?? "";
                switch (((string)v.Attribute("Type") ?? "string").ToLowerInvariant())
                {
                    case "numeric": variables[(string)v.Attribute("Name")] = long.Parse(value, CultureInfo.InvariantCulture); break;
                    case "version": variables[(string)v.Attribute("Name")] = ParseVersion(value); break;
                    default: variables[(string)v.Attribute("Name")] = value; break;
                }
            }
            XElement state = LoadState();
            variables["WixBundleInstalled"] = FindBundle(state, bundleId) != null ? 1L : 0L;
            foreach (XElement r in bundle.Elements("RelatedBundle"))
            {
                if (state.Elements("RemovedBundle").Any(x => (string)x.Attribute("Id") == (string)r.Attribute("Id"))) continue;
                related.Add(new RelatedBundle
                {
                    Id = (string)r.Attribute("Id"),
                    Tag = (string)r.Attribute("Tag") ?? "",
                    Version = ParseVersion((string)r.Attribute("Version") ?? "0.0.0.0"),
                    Relation = (RelationType)Enum.Parse(typeof(RelationType), (string)r.Attribute("Relation") ?? "Upgrade", true),
                });
            }
        }

        void SetCommand(Command command)
        {
            this.command = command;
            variables["WixBundleAction"] = (long)command.Action;
            variables["WixBundleUILevel"] = (long)command.Display;
            variables["WixBundleLog"] = logFile ?? "";
            variables["RebootPending"] = command.Resume == ResumeType.RebootPending ? 1L : 0L;
            string package = command.Resume == ResumeType.Reboot ? (string)LoadState().Attribute("RestartPackage") : null;
            if (package != null) variables["WixBundleForcedRestartPackage"] = package;
        }

        public Command Command { get { return command; } }

        public string[] LogLines { get { lock (log) return log.ToArray(); } }

        public override object InitializeLifetimeService()
        {
            return null; // the caller holds the engine in the BA's AppDomain as long as the BA runs
        }

        public int Run(string baDirectory, int timeoutMilliseconds = Timeout.Infinite)
        {
            baDirectory = Path.GetFullPath(baDirectory);
            var setup = new AppDomainSetup
            {
                ApplicationBase = baDirectory,
                ConfigurationFile = Path.Combine(baDirectory, "BootstrapperCore.config"),
            };
            AppDomain domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);
            BurnStandIn engine = null;
            try
            {
                // The engine works in the BA's domain, so that the BA's calls (StringBuilder out parameters too) reach it directly.
                // loaded by name from baDirectory, so that it binds to the same BootstrapperCore.dll as the BA
                Type type = typeof(BurnStandIn);
                engine = (BurnStandIn)domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName, false,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { bundleFile, stateFile, command, logFile }, null, null);
                int code = E_FAIL;
                Exception failure = null;
                var engineThread = new Thread(() => { try { code = engine.EngineMain(); } catch (Exception ex) { failure = ex; } }) { Name = "Burn engine", IsBackground = true };
                engineThread.Start();
                if (!engineThread.Join(timeoutMilliseconds))
                    throw new TimeoutException("The bootstrapper application did not quit within " + timeoutMilliseconds + " ms.");
                if (failure != null) throw new InvalidOperationException("The bootstrapper application failed: " + failure.Message, failure);
                return code;
            }
            finally
            {
                try { if (engine != null) lock (log) log.AddRange(engine.LogLines); } catch (Exception) { }
                var unload = new Thread(() => { try { AppDomain.Unload(domain); } catch (Exception) { } }) { IsBackground = true };
                unload.Start();
                unload.Join(10000);
            }
        }

        int EngineMain()
        {
            try
            {
                WriteLog(LogLevel.Standard, string.Format("Burn stand-in, bundle {0} ({1}) version {2}, command line: '{3}'", variables["WixBundleName"], bundleId, bundleVersion, command.CommandLine));
                WriteLog(LogLevel.Standard, string.Format("Command: action {0}, display {1}, restart {2}, resume {3}", command.Action, command.Display, command.Restart, command.Resume));
                ba = new BootstrapperApplicationFactory().Create(this, ref command);
                WriteLog(LogLevel.Standard, "Loaded managed bootstrapper application.");
                ba.OnStartup();
            }
            catch (Exception ex)
            {
                WriteLog(LogLevel.Error, "Failed to create the bootstrapper application: " + ex);
                throw;
            }
            foreach (Action request in requests.GetConsumingEnumerable())
            {
                if (request == null) break;
                request();
            }
            Result shutdown = ba.OnShutdown();
            WriteLog(LogLevel.Standard, string.Format("Shutting down, exit code: 0x{0:x}, BA shutdown result: {1}", exitCode, shutdown));
            return exitCode;
        }

        // ---- requests of the BA (IBootstrapperEngine) ----

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = packages.Count;
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            pllValue = 0;
            object value;
            lock (variables) if (!variables.TryGetValue(wzVariable, out value)) return E_NOTFOUND;
            if (value is long) pllValue = (long)value;
            else if (value is Version || !long.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pllValue)) return DISP_E_TYPEMISMATCH;
            return S_OK;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value;
            lock (variables)
            {
                object o;
                if (!variables.TryGetValue(wzVariable, out o)) return E_NOTFOUND;
                value = ToText(o);
            }
            if (wzValue == IntPtr.Zero || pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }
            char[] chars = (value + "\0").ToCharArray();
            Marshal.Copy(chars, 0, wzValue, chars.Length);
            pcchValue = value.Length;
            return S_OK;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            pqwValue = 0;
            object value;
            lock (variables) if (!variables.TryGetValue(wzVariable, out value)) return E_NOTFOUND;
            Version version = value as Version;
            if (value is long) pqwValue = (long)value;
            else if (version != null || TryParseVersion((string)value, out version)) pqwValue = Engine.VersionToLong(version);
            else return DISP_E_TYPEMISMATCH;
            return S_OK;
        }

        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            return CopyOut(Format(wzIn ?? ""), wzOut, ref pcchOut);
        }

        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            return CopyOut(Regex.Replace(wzIn ?? "", @"[\[\]{}]", m => "[\\" + m.Value + "]"), wzOut, ref pcchOut);
        }

        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            var c = new Condition(this, wzCondition ?? "");
            pf = c.Evaluate();
        }

        public void Log(LogLevel level, string wzMessage)
        {
            WriteLog(level, wzMessage);
        }

        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult)
        {
            WriteLog(LogLevel.Error, "Embedded error " + dwErrorCode + ": " + wzMessage);
            pnResult = 0;
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            pnResult = 0;
        }

        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwSize, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
            WriteLog(LogLevel.Standard, "Update source set: " + (wzLocalSource ?? wzDownloadSource));
        }

        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
            WriteLog(LogLevel.Standard, string.Format("Local source of {0}: {1}", wzPackageOrContainerId, wzPath));
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
            WriteLog(LogLevel.Standard, string.Format("Download source of {0}: {1}", wzPackageOrContainerId, wzUrl));
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            lock (variables) variables[wzVariable] = llValue;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            lock (variables)
            {
                if (wzValue == IntPtr.Zero) variables.Remove(wzVariable);
                else variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
            }
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            lock (variables) variables[wzVariable] = Engine.LongToVersion(qwValue);
        }

        public void CloseSplashScreen()
        {
            WriteLog(LogLevel.Verbose, "Splash screen closed.");
        }

        public void Detect(IntPtr hwndParent)
        {
            requests.Add(DoDetect);
        }

        public void Plan(LaunchAction action)
        {
            requests.Add(() => DoPlan(action));
        }

        public int Elevate(IntPtr hwndParent)
        {
            lock (variables) variables["WixBundleElevated"] = 1L;
            return S_OK;
        }

        public void Apply(IntPtr hwndParent)
        {
            requests.Add(DoApply);
        }

        public void Quit(int dwExitCode)
        {
            exitCode = dwExitCode;
            WriteLog(LogLevel.Standard, string.Format("Quit requested, exit code: {0} (0x{0:x})", dwExitCode));
            requests.Add(null);
        }

        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
            requests.Add(() =>
            {
                int hr = ba.OnLaunchApprovedExeBegin() == Result.Cancel ? E_USEREXIT : E_NOTFOUND;
                WriteLog(LogLevel.Error, "No approved exe " + wzApprovedExeForElevationId + " in this bundle.");
                ba.OnLaunchApprovedExeComplete(hr, 0);
            });
        }

        // ---- the engine's work, on the engine thread ----

        void DoDetect()
        {
            int hr = S_OK;
            try
            {
                XElement state = LoadState();
                XElement own = FindBundle(state, bundleId);
                bool installed = own != null;
                lock (variables) variables["WixBundleInstalled"] = installed ? 1L : 0L;
                WriteLog(LogLevel.Standard, string.Format("Detect begin, {0} packages, bundle installed: {1}", packages.Count, installed));
                if (ba.OnDetectBegin(installed, packages.Count) == Result.Cancel) { hr = E_USEREXIT; return; }
                related.RemoveAll(r => r.Installed);
                foreach (XElement b in state.Elements("Bundle"))
                {
                    if ((string)b.Attribute("UpgradeCode") == upgradeCode && (string)b.Attribute("Id") != bundleId)
                        related.Add(new RelatedBundle { Id = (string)b.Attribute("Id"), Tag = "", Version = ParseVersion((string)b.Attribute("Version")), Relation = RelationType.Upgrade, Installed = true });
                }
                foreach (RelatedBundle r in related)
                {
                    r.Operation = RelatedOperation.None;
                    if (r.Relation == RelationType.Upgrade && command.Action != LaunchAction.Uninstall)
                        r.Operation = r.Version < bundleVersion ? RelatedOperation.MajorUpgrade : r.Version > bundleVersion ? RelatedOperation.Downgrade : RelatedOperation.None;
                    else if (r.Relation == RelationType.Addon || r.Relation == RelationType.Patch)
                        r.Operation = command.Action == LaunchAction.Uninstall ? RelatedOperation.Remove : command.Action == LaunchAction.Repair ? RelatedOperation.Repair : RelatedOperation.Install;
                    WriteLog(LogLevel.Standard, string.Format("Detected related bundle: {0}, type: {1}, version: {2}, operation: {3}", r.Id, r.Relation, r.Version, r.Operation));
                    if (ba.OnDetectRelatedBundle(r.Id, r.Relation, r.Tag, perMachine, Engine.VersionToLong(r.Version), r.Operation) == Result.Cancel) { hr = E_USEREXIT; return; }
                }
                foreach (Package p in packages)
                {
                    if (ba.OnDetectPackageBegin(p.Id) == Result.Cancel) { hr = E_USEREXIT; return; }
                    p.State = state.Elements("Bundle").Elements("Package").Any(x => (string)x.Attribute("Id") == p.Id) ? PackageState.Present : PackageState.Absent;
                    WriteLog(LogLevel.Standard, string.Format("Detected package: {0}, state: {1}", p.Id, p.State));
                    ba.OnDetectPackageComplete(p.Id, S_OK, p.State);
                }
            }
            catch (Exception ex)
            {
                hr = Failed("detect", ex);
            }
            finally
            {
                WriteLog(LogLevel.Standard, string.Format("Detect complete, result: 0x{0:x}", hr));
                ba.OnDetectComplete(hr);
            }
        }

        void DoPlan(LaunchAction action)
        {
            int hr = S_OK;
            planned = false;
            plannedAction = action;
            lock (variables) variables["WixBundleAction"] = (long)action;
            try
            {
                WriteLog(LogLevel.Standard, string.Format("Plan begin, {0} packages, action: {1}", packages.Count, action));
                if (ba.OnPlanBegin(packages.Count) == Result.Cancel) { hr = E_USEREXIT; return; }
                foreach (RelatedBundle r in related)
                {
                    RequestState state = RequestState.None;
                    if (r.Operation == RelatedOperation.MajorUpgrade && action != LaunchAction.Layout && action != LaunchAction.Help) state = RequestState.Absent;
                    else if (r.Operation == RelatedOperation.Remove) state = RequestState.Absent;
                    else if (r.Operation == RelatedOperation.Repair) state = RequestState.Repair;
                    if (ba.OnPlanRelatedBundle(r.Id, ref state) == Result.Cancel) { hr = E_USEREXIT; return; }
                    r.Requested = state;
                    WriteLog(LogLevel.Standard, string.Format("Planned related bundle: {0}, type: {1}, requested: {2}", r.Id, r.Relation, state));
                }
                foreach (Package p in packages)
                {
                    RequestState state = action == LaunchAction.Uninstall ? RequestState.Absent
                        : action == LaunchAction.Repair ? RequestState.Repair
                        : action == LaunchAction.Layout ? RequestState.Cache : RequestState.Present;
                    RequestState defaultState = state;
                    if (ba.OnPlanPackageBegin(p.Id, ref state) == Result.Cancel) { hr = E_USEREXIT; return; }
                    p.Requested = state;
                    p.Execute = p.Rollback = ActionState.None;
                    if (p.State == PackageState.Present && (state == RequestState.Absent || state == RequestState.ForceAbsent)) { p.Execute = ActionState.Uninstall; p.Rollback = ActionState.Install; }
                    else if (p.State == PackageState.Present && state == RequestState.Repair) p.Execute = ActionState.Repair;
                    else if (p.State != PackageState.Present && (state == RequestState.Present || state == RequestState.Repair)) { p.Execute = ActionState.Install; p.Rollback = ActionState.Uninstall; }
                    WriteLog(LogLevel.Standard, string.Format("Planned package: {0}, state: {1}, default requested: {2}, ba requested: {3}, execute: {4}, rollback: {5}", p.Id, p.State, defaultState, state, p.Execute, p.Rollback));
                    ba.OnPlanPackageComplete(p.Id, S_OK, p.State, state, p.Execute, p.Rollback);
                }
                planned = true;
            }
            catch (Exception ex)
            {
                hr = Failed("plan", ex);
            }
            finally
            {
                WriteLog(LogLevel.Standard, string.Format("Plan complete, result: 0x{0:x}", hr));
                ba.OnPlanComplete(hr);
            }
        }

        void DoApply()
        {
            int hr = S_OK;
            ApplyRestart restart = ApplyRestart.None;
            XElement state = null;
            var done = new List<Package>();
            try
            {
                WriteLog(LogLevel.Standard, "Apply begin");
                if (!planned) { hr = E_INVALIDSTATE; return; }
                if (ba.OnApplyBegin() == Result.Cancel) { hr = E_USEREXIT; return; }
                ba.OnApplyPhaseCount(2);
                if (perMachine && ba.OnElevate() == Result.Cancel) { hr = E_USEREXIT; return; }
                lock (variables) variables["WixBundleElevated"] = perMachine ? 1L : 0L;
                state = LoadState();
                if (plannedAction != LaunchAction.Uninstall && plannedAction != LaunchAction.Layout)
                {
                    if (ba.OnRegisterBegin() == Result.Cancel) { hr = E_USEREXIT; return; }
                    ba.OnRegisterComplete(S_OK);
                }
                List<Package> toCache = packages.Where(p => p.Execute == ActionState.Install || p.Execute == ActionState.Repair || p.Requested == RequestState.Cache).ToList();
                List<Package> toExecute = packages.Where(p => p.Execute != ActionState.None).ToList();
                ticks = 0;
                totalTicks = Math.Max(1, toCache.Count * 4 + (plannedAction == LaunchAction.Layout ? 0 : toExecute.Count * 5));
                hr = Cache(toCache);
                if (plannedAction == LaunchAction.Uninstall) toExecute.Reverse();
                if (hr == S_OK && plannedAction != LaunchAction.Layout)
                {
                    hr = ba.OnExecuteBegin(toExecute.Count) == Result.Cancel ? E_USEREXIT : S_OK;
                    for (int i = 0; hr == S_OK && i < toExecute.Count; i++)
                    {
                        hr = Execute(toExecute[i], toExecute[i].Execute, i, toExecute.Count, state, ref restart);
                        if (hr == S_OK) done.Add(toExecute[i]);
                    }
                    if (hr == S_OK)
                    {
                        foreach (RelatedBundle r in related.Where(x => x.Requested == RequestState.Absent || x.Requested == RequestState.ForceAbsent).ToList())
                        {
                            if (ba.OnExecutePackageBegin(r.Id, true) == Result.Cancel) { hr = E_USEREXIT; break; }
                            WriteLog(LogLevel.Standard, string.Format("Removed related bundle: {0}, version: {1}", r.Id, r.Version));
                            XElement b = FindBundle(state, r.Id);
                            if (b != null) b.Remove(); else state.Add(new XElement("RemovedBundle", new XAttribute("Id", r.Id)));
                            related.Remove(r);
                            ba.OnExecutePackageComplete(r.Id, S_OK, ApplyRestart.None, 0);
                        }
                    }
                    ba.OnExecuteComplete(hr);
                    if (hr != S_OK)
                    {
                        done.Reverse();
                        ApplyRestart ignored = ApplyRestart.None;
                        foreach (Package p in done)
                            if (p.Rollback != ActionState.None) Execute(p, p.Rollback, -1, done.Count, state, ref ignored);
                    }
                }
                XElement own = FindBundle(state, bundleId);
                if (own != null && !own.HasElements)
                {
                    ba.OnUnregisterBegin();
                    own.Remove();
                    ba.OnUnregisterComplete(S_OK);
                }
            }
            catch (Exception ex)
            {
                hr = Failed("apply", ex);
            }
            finally
            {
                if (state == null) state = LoadState();
                WriteLog(LogLevel.Standard, string.Format("Apply complete, result: 0x{0:x}, restart: {1}", hr, restart));
                Result result = ba.OnApplyComplete(hr, restart);
                bool restartNow = command.Restart != Restart.Never && (restart == ApplyRestart.RestartRequired && (result == Result.Restart || command.Restart == Restart.Automatic) || command.Restart == Restart.Always);
                if (restartNow) WriteLog(LogLevel.Standard, "Restart initiated (stand-in: the next run gets ResumeType.Reboot).");
                else if (restart == ApplyRestart.RestartRequired) WriteLog(LogLevel.Standard, "Restart required, not initiated (the next run gets ResumeType.RebootPending).");
                if (restartNow || restart == ApplyRestart.RestartRequired) state.SetAttributeValue("Resume", restartNow ? "Reboot" : "RebootPending");
                state.SetAttributeValue("RestartPackage", restartNow ? restartPackage : null);
                SaveState(state);
                WriteLog(LogLevel.Standard, "BA requested after apply: " + result);
            }
        }

        int Cache(List<Package> toCache)
        {
            if (toCache.Count == 0) return S_OK;
            int hr = ba.OnCacheBegin() == Result.Cancel ? E_USEREXIT : S_OK;
            long total = Math.Max(1, toCache.Sum(p => p.Size)), before = 0;
            for (int i = 0; hr == S_OK && i < toCache.Count; i++)
            {
                Package p = toCache[i];
                if (ba.OnCachePackageBegin(p.Id, 1, p.Size) == Result.Cancel || ba.OnCacheAcquireBegin(p.Id, p.Id, CacheOperation.Copy, Path.Combine(Path.GetDirectoryName(bundleFile), p.Id)) == Result.Cancel) { hr = E_USEREXIT; break; }
                for (int step = 1; hr == S_OK && step <= 4; step++)
                {
                    Thread.Sleep(p.Duration / 8);
                    long progress = p.Size * step / 4;
                    if (ba.OnCacheAcquireProgress(p.Id, p.Id, progress, p.Size, (int)((before + progress) * 100 / total)) == Result.Cancel
                        || ba.OnProgress(step * 25, ++ticks * 100 / totalTicks) == Result.Cancel) hr = E_USEREXIT;
                }
                before += p.Size;
                ba.OnCacheAcquireComplete(p.Id, p.Id, hr, 0);
                if (hr == S_OK && ba.OnCacheVerifyBegin(p.Id, p.Id) == Result.Cancel) hr = E_USEREXIT;
                if (hr == S_OK) ba.OnCacheVerifyComplete(p.Id, p.Id, S_OK, 0);
                ba.OnCachePackageComplete(p.Id, hr, 0);
            }
            ba.OnCacheComplete(hr);
            return hr;
        }

        // index < 0: rollback (no cancel, no failure)
        int Execute(Package p, ActionState action, int index, int count, XElement state, ref ApplyRestart restart)
        {
            bool rollback = index < 0;
            while (true)
            {
                int hr = S_OK;
                WriteLog(LogLevel.Standard, string.Format("{0} package: {1}, action: {2}", rollback ? "Rolling back" : "Applying", p.Id, action));
                if (ba.OnExecutePackageBegin(p.Id, !rollback) == Result.Cancel && !rollback) return E_USEREXIT;
                for (int step = 1; hr == S_OK && step <= 5; step++)
                {
                    Thread.Sleep(p.Duration / 10);
                    int overall = rollback ? 100 : (index * 100 + step * 20) / count;
                    if ((ba.OnExecuteProgress(p.Id, step * 20, overall) == Result.Cancel || ba.OnProgress(step * 20, rollback ? 100 : ++ticks * 100 / totalTicks) == Result.Cancel) && !rollback) hr = E_USEREXIT;
                }
                if (hr == S_OK && p.ErrorCode != 0 && !rollback && action != ActionState.Uninstall)
                {
                    WriteLog(LogLevel.Error, string.Format("Package {0} failed with error {1}: {2}", p.Id, p.ErrorCode, p.ErrorMessage));
                    Result answer = ba.OnError(ErrorType.WindowsInstaller, p.Id, p.ErrorCode, p.ErrorMessage, 0x10, 0, new string[0], 0);
                    if (answer == Result.Retry) continue;
                    if (answer != Result.Ignore && p.Vital) hr = unchecked((int)(0x80070000 | (uint)(p.ErrorCode & 0xFFFF)));
                }
                ApplyRestart packageRestart = ApplyRestart.None;
                if (hr == S_OK)
                {
                    XElement own = FindBundle(state, bundleId);
                    if (action == ActionState.Uninstall)
                    {
                        state.Elements("Bundle").Elements("Package").Where(x => (string)x.Attribute("Id") == p.Id).Remove();
                        p.State = PackageState.Absent;
                    }
                    else
                    {
                        if (own == null) state.Add(own = new XElement("Bundle", new XAttribute("Id", bundleId), new XAttribute("UpgradeCode", upgradeCode), new XAttribute("Name", variables["WixBundleName"]), new XAttribute("Version", bundleVersion)));
                        own.SetAttributeValue("Version", bundleVersion);
                        if (!own.Elements("Package").Any(x => (string)x.Attribute("Id") == p.Id)) own.Add(new XElement("Package", new XAttribute("Id", p.Id)));
                        p.State = PackageState.Present;
                    }
                    if (p.RestartRequired && !rollback)
                    {
                        restart = packageRestart = ApplyRestart.RestartRequired;
                        if (restartPackage == null) restartPackage = p.Id;
                    }
                }
                WriteLog(LogLevel.Standard, string.Format("{0} package: {1}, result: 0x{2:x}, restart: {3}", rollback ? "Rolled back" : "Applied", p.Id, hr, packageRestart));
                if (ba.OnExecutePackageComplete(p.Id, hr, packageRestart, 0) == Result.Retry && hr != S_OK && hr != E_USEREXIT) continue;
                return hr;
            }
        }

        int Failed(string what, Exception ex)
        {
            WriteLog(LogLevel.Error, "The bootstrapper application failed during " + what + ": " + ex);
            return E_FAIL;
        }

        // ---- state file, log, variables, command line ----

        XElement LoadState()
        {
            return File.Exists(stateFile) ? XDocument.Load(stateFile).Root : new XElement("BurnState");
        }

        void SaveState(XElement state)
        {
            new XDocument(state).Save(stateFile);
        }

        static XElement FindBundle(XElement state, string id)
        {
            return state.Elements("Bundle").FirstOrDefault(b => (string)b.Attribute("Id") == id);
        }

        void WriteLog(LogLevel level, string message)
        {
            string line = string.Format("[{0:HH:mm:ss.fff}] {1}: {2}", DateTime.Now, level == LogLevel.Error ? "e" : level == LogLevel.Verbose ? "v" : level == LogLevel.Debug ? "d" : "i", message);
            lock (log)
            {
                log.Add(line);
                if (!string.IsNullOrEmpty(logFile)) File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }

        static string ToText(object value)
        {
            return value is long ? ((long)value).ToString(CultureInfo.InvariantCulture) : value.ToString();
        }

        static bool TryParseVersion(string text, out Version version)
        {
            text = (text ?? "").Trim().TrimStart('v', 'V');
            if (!text.Contains(".")) text += ".0";
            return Version.TryParse(text, out version);
        }

        static Version ParseVersion(string text)
        {
            Version version;
            if (!TryParseVersion(text, out version)) throw new FormatException("Not a version: " + text);
            return Engine.NormalizeVersion(version);
        }

        string Format(string text)
        {
            return Regex.Replace(text, @"\[(\\.|[^\[\]]+)\]", m =>
            {
                string name = m.Groups[1].Value;
                if (name[0] == '\\') return name.Substring(1);
                if (name[0] == '!') name = name.Substring(1);
                object value;
                lock (variables) return variables.TryGetValue(name, out value) ? ToText(value) : "";
            });
        }

        static int CopyOut(string value, StringBuilder output, ref int pcch)
        {
            if (output == null || pcch <= value.Length)
            {
                pcch = value.Length;
                return E_MOREDATA;
            }
            output.Clear().Append(value);
            pcch = value.Length;
            return S_OK;
        }

        static Command MakeCommand(LaunchAction action, Display display, Restart restart, ResumeType resume, string commandLine, string layoutDirectory)
        {
            object boxed = new Command(); // Burn fills this struct natively; its fields are private
            Type t = typeof(Command);
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            t.GetField("action", flags).SetValue(boxed, action);
            t.GetField("display", flags).SetValue(boxed, display);
            t.GetField("restart", flags).SetValue(boxed, restart);
            t.GetField("wzCommandLine", flags).SetValue(boxed, commandLine);
            t.GetField("nCmdShow", flags).SetValue(boxed, 1);
            t.GetField("resume", flags).SetValue(boxed, resume);
            t.GetField("relation", flags).SetValue(boxed, RelationType.None);
            t.GetField("wzLayoutDirectory", flags).SetValue(boxed, layoutDirectory);
            return (Command)boxed;
        }

        static List<string> SplitCommandLine(string commandLine)
        {
            var args = new List<string>();
            foreach (Match m in Regex.Matches(commandLine, @"""([^""]*)""|(\S+)"))
                args.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            return args;
        }

        // Burn condition: names, "strings", numbers, v1.2.3 versions, = <> < > <= >=, NOT, AND, OR, ( ).
        sealed class Condition
        {
            readonly BurnStandIn engine;
            readonly List<string> tokens = new List<string>();
            int pos;

            public Condition(BurnStandIn engine, string text)
            {
                this.engine = engine;
                foreach (Match m in Regex.Matches(text, @"""[^""]*""|<>|<=|>=|[=<>()]|[^\s=<>()""]+"))
                    tokens.Add(m.Value);
            }

            public bool Evaluate()
            {
                return tokens.Count == 0 || Or();
            }

            string Peek { get { return pos < tokens.Count ? tokens[pos] : null; } }

            bool Or()
            {
                bool value = And();
                while ("OR".Equals(Peek, StringComparison.OrdinalIgnoreCase)) { pos++; value = And() | value; }
                return value;
            }

            bool And()
            {
                bool value = Not();
                while ("AND".Equals(Peek, StringComparison.OrdinalIgnoreCase)) { pos++; value = Not() & value; }
                return value;
            }

            bool Not()
            {
                if ("NOT".Equals(Peek, StringComparison.OrdinalIgnoreCase)) { pos++; return !Not(); }
                if (Peek == "(") { pos++; bool inner = Or(); pos++; return inner; }
                object left = Operand();
                string op = Peek;
                if (op != "=" && op != "<>" && op != "<" && op != ">" && op != "<=" && op != ">=")
                    return left != null && !(left is long && (long)left == 0) && ToText(left) != "";
                pos++;
                object right = Operand();
                if (left == null || right == null) return op == "<>" ? left != right : op == "=" && left == right;
                int c;
                Version lv, rv;
                long ln, rn;
                if ((left is Version || right is Version) && TryParseVersion(ToText(left), out lv) && TryParseVersion(ToText(right), out rv)) c = lv.CompareTo(rv);
                else if (long.TryParse(ToText(left), out ln) && long.TryParse(ToText(right), out rn)) c = ln.CompareTo(rn);
                else c = string.CompareOrdinal(ToText(left), ToText(right));
                return op == "=" ? c == 0 : op == "<>" ? c != 0 : op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0;
            }

            object Operand()
            {
                string token = tokens[pos++];
                long number;
                Version version;
                if (token.StartsWith("\"")) return token.Trim('"');
                if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
                if ((token[0] == 'v' || token[0] == 'V') && TryParseVersion(token, out version)) return version;
                object value;
                lock (engine.variables) return engine.variables.TryGetValue(token, out value) ? value : null;
            }
        }
    }
}
