// The profiler part of library VALVINOR.AN.Diagnostics (Profiler, DefinitionModule, IntelliBinReaderWriter with
// ProfilerConfiguration.xml) and Extension.IsConnectedOverAnsl. Input module files are made here through the
// BRModules stand-in, input XML as text; each test works in its own temp folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using VALVINOR.AN.BRModules;
using VALVINOR.AN.Diagnostics;
using VALVINOR.AN.Diagnostics.Helpers;
using VALVINOR.AN.Diagnostics.OnlineCommunication;
using VALVINOR.AN.PviServices;
using Xunit;

namespace Tests
{
    public class DiagnosticsTests : IDisposable
    {
        /// <summary>
        /// A new folder per test instance; the GUID in "N" form has no hyphens.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by the library's events on the InOrder thread and read from the test thread, so
        /// every access takes its lock.
        /// </summary>
        readonly List<string> events = new List<string>();
        /// <summary>
        /// Set by the FileRead and FileWritten handlers; Wait consumes it and resets it.
        /// </summary>
        readonly ManualResetEventSlim finished = new ManualResetEventSlim();

        /// <summary>
        /// Captured during field initialization, before the constructor installs InOrder, so
        /// Dispose can restore it.
        /// </summary>
        readonly SynchronizationContext oldContext = SynchronizationContext.Current;

        public DiagnosticsTests()
        {
            Directory.CreateDirectory(dir);
            // Installed on the test thread before any module is created, so workers started by
            // LoadFile and SaveFile post back to it.
            SynchronizationContext.SetSynchronizationContext(new InOrder());
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(oldContext);
            Directory.Delete(dir, true);
        }

        /// <summary>The library's background workers post progress and completion to the context they start in. A program's
        /// window hands them on in order; without one (the thread pool) a late progress comes after the worker is unhooked.</summary>
        sealed class InOrder : SynchronizationContext
        {
            /// <summary>
            /// The queue is never marked complete, so the consumer keeps waiting for the life of
            /// the process; IsBackground lets the process exit anyway.
            /// </summary>
            readonly System.Collections.Concurrent.BlockingCollection<System.Action> queue = new System.Collections.Concurrent.BlockingCollection<System.Action>();

            public InOrder()
            {
                // A single thread runs the callbacks one at a time in the order Post queued them,
                // so a handler that blocks holds up every later callback.
                new Thread(() => { foreach (System.Action a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // Only Post is overridden; Send keeps the base behaviour and runs on the calling
                // thread.
                queue.Add(() => d(state));
            }
        }

        static string Config
        {
            // The library's own configuration, looked up beside its assembly, so the tests read
            // and write with the same layout definitions the library uses.
            get { return Path.Combine(Path.GetDirectoryName(typeof(Profiler).Assembly.Location), "ProfilerConfiguration.xml"); }
        }

        static string Text(string key)
        {
            // Expected messages come from the library's resources, so the assertions follow
            // whatever text those resources hold.
            return new ResourceManager("VALVINOR.AN.Diagnostics.Properties.ProfilerResources", typeof(Profiler).Assembly).GetString(key);
        }

        /// <summary>A path in the test folder as the library's Windows callers give it (the library splits at '\\').</summary>
        string WinPath(string name)
        {
            return dir + "\\" + name;
        }

        Profiler.DefinitionModule Module()
        {
            var module = new Profiler.DefinitionModule(Config);
            // Each event becomes its action and position, plus the progress text when there is
            // one, e.g. "Read 100" or "Error -1 " followed by the message.
            EventHandler<FileProgressEventArgs> log = (s, e) => { lock (events) events.Add(e.Action + " " + e.Position + (e.ProgressText == null ? "" : " " + e.ProgressText)); };
            module.FileError += log;
            module.FileReadingProgress += log;
            module.FileWriteProgress += log;
            // Only completion events release Wait; errors and progress are just logged.
            module.FileRead += (s, e) => { log(s, e); finished.Set(); };
            module.FileWritten += (s, e) => { log(s, e); finished.Set(); };
            return module;
        }

        string[] Events
        {
            get { lock (events) return events.ToArray(); }
        }

        void Wait()
        {
            // Fails after 10 seconds and lists what arrived, so a hang shows which events were
            // raised.
            Assert.True(finished.Wait(10000), "no finished event: " + string.Join(" | ", Events));
            // Reset so that the next Wait needs a new completion event.
            finished.Reset();
            // Gives callbacks still queued behind the completion a moment to run before the test
            // reads Events.
            Thread.Sleep(100);
        }

        Profiler.DefinitionModule Load(string path)
        {
            // Cleared first so that the events checked belong to this load only.
            lock (events) events.Clear();
            var module = Module();
            module.LoadFile(path);
            Wait();
            // A failed read ends with "Read -1", so this check stops callers from continuing with
            // a load that ended in error.
            Assert.Contains("Read 100", Events);
            return module;
        }

        /// <summary>Data section bytes as ProfilerConfiguration.xml describes them (format 2 or, with v3, 3 and later).</summary>
        static byte[] DataBytes(int identifier, bool v3)
        {
            // Byte 1 takes the identifier; the rest is fixed data that the loaded Data record
            // reflects, e.g. BufferEntries=2000 in LoadFile_ReadsAModuleFile.
            var bytes = new List<byte> { 0, (byte)identifier, 0, 0, 0x07, 0xD0, 2, 0, 0, 0x27, 0x10, 0, 0x01, 0x86, 0xA0, 1, 0, 0 };
            if (v3)
                bytes.AddRange(new byte[] { 0, 20, 0, (byte)'T', (byte)'1', 0 });
            return bytes.ToArray();
        }

        static void WriteModule(string path, char type, string version, params byte[][] sections)
        {
            // Every module gets the same name; the type letter is cast through byte to the module
            // type, so 'K' and 'L' give different types.
            var module = new BRModule(path) { Name = "prfmod$e", Type = (BRModuleType)(byte)type };
            module.DescriptionSection.Version = new BRModuleVersion(version);
            for (int i = 0; i < sections.Length; i++)
            {
                // Sections are numbered from 1 in argument order; with no byte arrays the module
                // has no sections, which is what empty.br needs.
                Section section = module.Sections.CreateSection(i + 1);
                for (uint b = 0; b < sections[i].Length; b++)
                    section.WriteByte(b, sections[i][b]);
            }
            // The file is written only here, after all sections are filled.
            module.Save();
        }

        void WriteXpc(string path, string arVersion, string systemGeneration)
        {
            // Only the AR version and system generation vary; the other values reappear in the
            // Data record the tests expect, e.g. BufferEntries=2000 and three task class cycles.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ProfilerConfiguration xmlns=\"http://br.example/AS/XmlGrid\">" +
                "<MemTypeConfig Value=\"2\"/><ARVersion Value=\"" + arVersion + "\"/><SystemGeneration Value=\"" + systemGeneration + "\"/>" +
                "<Identifier Value=\"4\"/><BufferEntries Value=\"2000\"/><TaskClassCount Value=\"3\"/>" +
                "<TaskClassCycle><Item Value=\"10000\"/><Item Value=\"100000\"/><Item Value=\"200000\"/></TaskClassCycle>" +
                "<Enabled Value=\"True\"/><ExceptionEntries Value=\"20\"/><StackCheck Value=\"False\"/><UserTask Value=\"Cyclic 1\"/></ProfilerConfiguration>");
        }

        static string Show(object value)
        {
            // RecordList is tested before the general IEnumerable case, so a record list prints as
            // sorted key=value pairs rather than as a list of items.
            if (value is RecordList)
                return "[" + Show((RecordList)value) + "]";
            // A StringCollection prints as one quoted string of its words, e.g. "on off", matching
            // how fixed strings are split at blanks.
            if (value is StringCollection)
                return "\"" + string.Join(" ", ((StringCollection)value).Cast<string>()) + "\"";
            // Strings are excluded because they are IEnumerable of char and must print as plain
            // text.
            if (value is IEnumerable && !(value is string))
                return "[" + string.Join(",", ((IEnumerable)value).Cast<object>().Select(Show)) + "]";
            return Convert.ToString(value);
        }

        static string Show(RecordList records)
        {
            // Keys are sorted so the output does not depend on the order in which the reader
            // filled the record. Nested values go through Show again, giving e.g. Pair=[[A=1
            // B=2],[A=3 B=4]].
            return string.Join(" ", records.Keys.Cast<string>().OrderBy(k => k).Select(k => k + "=" + Show(records[k])));
        }

        // Target type and profiler version of an AR version.
        [Theory]
        [InlineData("V2.60", TargetType.SG4)]
        [InlineData("V260", TargetType.SG4)]
        [InlineData("A4.08", TargetType.SG4)]
        [InlineData("V2.45", TargetType.SG3)]
        [InlineData("X2.90", TargetType.SG3)]
        [InlineData("Y2.20", TargetType.SG4)]
        [InlineData("V0.00", TargetType.SGC)]
        [InlineData("V1.50", TargetType.SGC)]
        [InlineData("", TargetType.None)]
        [InlineData(null, TargetType.None)]
        public void GetTargetType_SortsTheRuntimeVersion(string runtimeVersion, TargetType expected)
        {
            // Covers dotted and undotted versions, other leading letters, an empty string and
            // null; the last two give TargetType.None.
            Assert.Equal(expected, Profiler.GetTargetType(runtimeVersion));
        }

        [Theory]
        [InlineData("V2.60", "SG4", "2.00.0")]
        [InlineData("V2.70", "SG3", "3.00.0")]
        [InlineData("V2.85", "SG4", "4.00.0")]
        [InlineData("V2.85", "SGC", "4.00.1")]
        [InlineData("V300", "SG4", "4.00.2")]
        [InlineData("A4.08", "SG4", "4.00.2")]
        [InlineData("V2.50", "SG4", "0.00.0")]
        [InlineData("V3.00", "SG5", "0.00.0")]
        [InlineData("", "SG4", "0.00.0")]
        [InlineData("V3.00", "", "0.00.0")]
        public void GetProfilerVersion_FollowsTheArVersion(string runtimeVersion, string targetType, string expected)
        {
            // The result depends on both inputs: V2.85 gives 4.00.0 for SG4 but 4.00.1 for SGC,
            // while unsupported combinations give 0.00.0.
            Assert.Equal(expected, Profiler.GetProfilerVersion(runtimeVersion, targetType));
        }

        // A module file read on the background worker, with progress and the finished event; the APIInfo
        // section missing from the module is made from the version.
        [Fact]
        public void LoadFile_ReadsAModuleFile()
        {
            string path = Path.Combine(dir, "prf.br");
            // A module of version 2.00.0 with only a Data section, so APIInfo has to be created on
            // load.
            WriteModule(path, 'K', "2.00.0", DataBytes(2, false));

            var module = Load(path);

            // Progress at 50 comes between the start and the final "Read 100" that Load checks.
            Assert.Contains("Reading 50", Events);
            Assert.Equal("2.00.0", module.Version);
            Assert.Equal(TargetType.SG4, module.SystemGeneration);
            Assert.Equal("BufferEntries=2000 Enabled=True Identifier=2 Reserve=[0,0] TaskClassCount=2 TaskClassCycle=[10000,100000]", Show(module["Data"]));
            // For version 2.00.0 the created APIInfo holds only ARVersion V260.
            Assert.Equal("ARVersion=\"V260\"", Show(module["APIInfo"]));
        }

        [Fact]
        public void LoadFile_ReadsAnXmlFile()
        {
            string path = Path.Combine(dir, "prf.xpc");
            WriteXpc(path, "V2.85", "SGC");

            var module = Load(path);

            // The XML path reports exactly three progress steps before completion and raises no
            // error.
            Assert.Equal(new[] { "Reading 33", "Reading 66", "Reading 100", "Read 100" }, Events);
            Assert.Equal("4.00.1", module.Version);
            Assert.Equal(TargetType.SGC, module.SystemGeneration);
            Assert.Equal("BufferEntries=2000 Enabled=True ExceptionEntries=20 Identifier=4 Reserve=[0,0] StackCheck=False TaskClassCount=3 " +
                "TaskClassCycle=[10000,100000,200000] UserTask=\"Cyclic 1\"", Show(module["Data"]));
            // APIInfo keeps the XML's own AR version, memory type and system generation as given.
            Assert.Equal("ARVersion=\"V2.85\" MemTypeConfig=2 SystemGeneration=\"SGC\"", Show(module["APIInfo"]));
        }

        // Modules of version 0.00.0 carry the format in the data's first word (big-endian).
        [Theory]
        [InlineData(2, "2.00.0", "ARVersion=\"V260\"")]
        [InlineData(3, "3.00.0", "ARVersion=\"N270\"")]
        public void LoadFile_OldModule_TakesTheVersionFromTheData(int identifier, string version, string apiInfo)
        {
            string path = Path.Combine(dir, "old.pc");
            // Version 0.00.0 leaves the format to the data; identifier 3 also brings the longer
            // format-3 layout.
            WriteModule(path, 'K', "0.00.0", DataBytes(identifier, identifier >= 3));

            var module = Load(path);

            Assert.Equal(version, module.Version);
            // Identifier may come back as another numeric type, hence the Convert.
            Assert.Equal(identifier, Convert.ToInt32(module["Data"]["Identifier"]));
            Assert.Equal(apiInfo, Show(module["APIInfo"]));
        }

        [Theory]
        [InlineData("wrong.txt", "ErrorWrongFileExtention")]
        [InlineData("garbage.br", "ErrorNoBrModule")]
        [InlineData("data.br", "ErrorNoProfilerConfigurationModule")]
        [InlineData("empty.br", "ErrorNoValidDataInModule")]
        [InlineData("format1.pc", "ErrorVersionNotSupported")]
        [InlineData("format9.pc", "ErrorVersionNotSupported")]
        public void LoadFile_BadFile_RaisesTheMatchingError(string name, string error)
        {
            string path = Path.Combine(dir, name);
            // Plain text serves both as a file with the wrong extension and as a .br file that is
            // no module.
            if (name == "wrong.txt" || name == "garbage.br")
                File.WriteAllText(path, "no module");
            else if (name == "data.br")
                WriteModule(path, 'L', "2.00.0", DataBytes(2, false));
            else if (name == "empty.br")
                WriteModule(path, 'K', "0.00.0");
            else
                WriteModule(path, 'K', "1.00.0", DataBytes(name == "format1.pc" ? 1 : 9, false));

            var module = Module();
            // LoadFile returns false for every bad file in this theory.
            Assert.False(module.LoadFile(path));
            // The test waits for a completion event only for files that get past the extension
            // check.
            if (name != "wrong.txt")
                Wait();

            // The first event is the matching error, at position -1.
            Assert.Equal("Error -1 " + Text(error), Events.First());
            // A failed load leaves no Data record.
            Assert.Null(module["Data"]);
        }

        [Fact]
        public void LoadFile_MissingFile_DoesNothing()
        {
            var module = Module();
            // A path that does not exist returns false and raises nothing, not even an error.
            Assert.False(module.LoadFile(Path.Combine(dir, "missing.pc")));
            // Leaves time for any posted event to arrive before checking that none did.
            Thread.Sleep(200);
            Assert.Empty(Events);
        }

        [Fact]
        public void LoadFile_WhileReading_IsRefused()
        {
            string path = Path.Combine(dir, "garbage.br");
            File.WriteAllText(path, "no module");
            var module = Module();
            // held signals that the worker has reached the error and gate lets it go on; the
            // 5-second timeouts keep a broken test from hanging.
            var held = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            module.FileError += (s, e) => { if (e.ProgressText == Text("ErrorNoBrModule")) { held.Set(); gate.Wait(5000); } }; // holds the worker

            // The log handler from Module() was added before the holding handler, so the first
            // error is recorded before the hold begins.
            module.LoadFile(path);
            Assert.True(held.Wait(5000));
            // This second call comes while the first read is still unfinished.
            module.LoadFile(path);
            gate.Set();
            Wait();

            // The refusal is logged at -1 between the first read's error and its final "Read -1";
            // only one Read event appears, for the first call.
            Assert.Equal(new[] { "Error -1 " + Text("ErrorNoBrModule"), "Error -1 " + Text("ErrorReadingInProgress"), "Read -1" }, Events);
        }

        // Saved as .xpc and as .pc, the configuration loads back to the same data.
        [Theory]
        [InlineData("V2.60", "SG4", "out.xpc")]
        [InlineData("V2.85", "SGC", "out.pc")]
        [InlineData("V3.00", "SG4", "out.pc")]
        public void SaveFile_LoadsBackTheSameData(string arVersion, string systemGeneration, string name)
        {
            string source = Path.Combine(dir, "in.xpc");
            WriteXpc(source, arVersion, systemGeneration);
            var module = Load(source);

            module.SaveFile(WinPath(name));
            Wait();
            // The save runs on the worker and finishes with "Written 100".
            Assert.Contains("Written 100", Events);
            // Loaded back through the same path as any input, so .xpc is read as XML and .pc as a
            // module.
            var loaded = Load(Path.Combine(dir, name));

            Assert.Equal(module.Version, loaded.Version);
            Assert.Equal(module.SystemGeneration, loaded.SystemGeneration);
            // Data and APIInfo are compared in printed form, which sorts keys and flattens nested
            // lists.
            Assert.Equal(Show(module["Data"]), Show(loaded["Data"]));
            Assert.Equal(Show(module["APIInfo"]), Show(loaded["APIInfo"]));
        }

        // The .pc module: definition module type, SG4 marker and the hardware dependencies of the version.
        [Theory]
        [InlineData("V2.60", "SG4", "2.00.0", 0x40, "SG4")]
        [InlineData("V2.85", "SGC", "4.00.1", 0, "SGC")]
        [InlineData("V3.00", "SG3", "4.00.2", 0, "SG3 SG4 SGC")]
        public void SaveFile_Pc_WritesTheModuleHeader(string arVersion, string systemGeneration, string version, int specific, string accepted)
        {
            string source = Path.Combine(dir, "in.xpc");
            WriteXpc(source, arVersion, systemGeneration);
            var module = Load(source);

            module.SaveFile(WinPath("out.pc"));
            Wait();

            // The written .pc is opened directly as a module, apart from the profiler code.
            var saved = new BRModule(Path.Combine(dir, "out.pc"));
            Assert.True(saved.Load());
            Assert.Equal((BRModuleType)(byte)'K', saved.Type);
            Assert.Equal(version, saved.DescriptionSection.Version.ToString());
            Assert.Equal(specific, (int)saved.ModuleSpecific);
            Assert.Equal(4, saved.Sections.Count);
            // Only dependencies marked Accept count, sorted by name so their order in the file
            // does not matter.
            Assert.Equal(accepted, string.Join(" ", saved.DependencySection.HardwareDependencies.Where(d => d.Accept).Select(d => d.TargetType.ToString()).OrderBy(t => t)));
        }

        [Fact]
        public void SaveFile_WrongExtension_IsRefused()
        {
            string source = Path.Combine(dir, "in.xpc");
            WriteXpc(source, "V3.00", "SG4");
            var module = Load(source);
            // Cleared after loading so that only the save's events are checked.
            lock (events) events.Clear();

            // The refusal comes back as false, and the test checks the events at once, without
            // Wait.
            Assert.False(module.SaveFile(WinPath("out.br")));

            Assert.Equal(new[] { "Error -2 " + Text("ErrorWrongFileExtention") }, Events);
            // Nothing is written under the refused name.
            Assert.False(File.Exists(Path.Combine(dir, "out.br")));
        }

        // IntelliBinReaderWriter over a configuration of its own.
        const string TestConfig = @"<Binary>
 <Methods><Info Type='UINT' Reader='ReadUINT' Writer='WriteUINT'/><Info Type='INT' Reader='ReadINT' Writer='WriteINT'/>
  <Info Type='USINT' Reader='ReadUSINT' Writer='WriteUSINT'/><Info Type='REAL' Reader='ReadREAL' Writer='WriteREAL'/>
  <Info Type='STRING' Reader='ReadSTRING' Writer='WriteSTRING'/></Methods>
 <Sections>
  <SectionInfo ID='M' FromVersion='1.00.0' ToVersion='1.99.9'><Section ID='Head' Number='1' Path='/Binary/Head/Section'/>
   <Section ID='Body' Number='2' Path='/Binary/Body/Section' Requires='Head'/><Section ID='More' Number='3' Path='/Binary/More/Section'/></SectionInfo>
  <SectionInfo ID='Newer' FromVersion='2.00.0'><Section ID='Head' Number='1' Path='/Binary/Head/Section'/></SectionInfo>
 </Sections>
 <Head>
  <Section Target='SG3'><Entry ID='Count' Method='UINT' Swap='true'/></Section>
  <Section ToVersion='1.00.9'><Entry ID='Count' Method='USINT'/></Section>
  <Section><Entry ID='Count' Method='UINT'/><Entry ID='Values' Method='INT' Swap='true' Repeat='Count'/>
   <Entry ID='Name' Method='STRING' Term='NULL'/><Entry ID='Fixed' Method='STRING' Length='6'/>
   <Entry ID='Factor' Method='REAL' Swap='true'/><Entry ID='Reserve' Method='USINT' Repeat='2'/></Section>
 </Head>
 <Body><Section><Entry ID='Words' Method='STRING' Length='8' Term='NULL'/>
  <Entry ID='Pair' Method='Group' Repeat='2'><Entry ID='A' Method='USINT'/><Entry ID='B' Method='USINT'/></Entry>
  <Entry ID='Tail' Method='USINT' Repeat='ExternalList/Count'/></Section></Body>
 <More><Section><Entry ID='Words' Method='STRING' Length='8' Term='NULL'/><Entry ID='Short' Method='STRING' Length='2'/>
  <Entry ID='One' Method='STRING' Length='1'/><Entry ID='Pair' Method='Group' Repeat='1'><Entry ID='V' Method='USINT' Repeat='2'/></Entry></Section></More>
</Binary>";

        /// <summary>
        /// The bytes that the default Head section reads as HeadRecords, and that writing
        /// HeadRecords must give back.
        /// </summary>
        static readonly byte[] HeadBytes = { 2, 0, 0, 5, 0xFF, 0xFE, (byte)'a', (byte)'b', 0, (byte)'x', (byte)'y', (byte)'z', 0, 0, 0, 0x40, 0, 0, 0, 0, 0 };
        const string HeadRecords = "Count=2 Factor=2 Fixed=\"xyz\" Name=\"ab\" Reserve=[0,0] Values=[5,-2]";

        IntelliBinReaderWriter Reader(string section, string target, string version = "1.01.0")
        {
            // The configuration is written fresh for every reader, so each test starts from the
            // same file.
            File.WriteAllText(Path.Combine(dir, "binary.xml"), TestConfig);
            var reader = new IntelliBinReaderWriter(Path.Combine(dir, "binary.xml"), version);
            // The path comes from module M's section list, e.g. /Binary/Head/Section; Configure
            // then picks one Section element at that path.
            Assert.True(reader.Configure(reader.Modules["M"][section].Path, target));
            return reader;
        }

        static RecordList Read(IntelliBinReaderWriter reader, byte[] bytes, RecordList external = null)
        {
            var records = new RecordList();
            // The reader must be initialized on a stream before reading and released afterwards;
            // one ReadNextRecord call fills the record for the whole section.
            reader.InitializeReader(new MemoryStream(bytes));
            // external supplies values for repeats that name another record list, such as
            // ExternalList/Count, and is null where none is needed.
            reader.ReadNextRecord(external, ref records);
            reader.DeInitializeReader();
            return records;
        }

        static byte[] Bytes(Stream stream)
        {
            // Passes null through so that a failed WriteData can be asserted as null.
            return stream == null ? null : ((MemoryStream)stream).ToArray();
        }

        [Fact]
        public void IntelliBinReaderWriter_ReadsAndWritesRecords()
        {
            var reader = Reader("Head", "");

            RecordList records = Read(reader, HeadBytes);

            Assert.Equal(HeadRecords, Show(records));
            // Writing the records that were read gives back the original bytes, byte for byte.
            Assert.Equal(HeadBytes, Bytes(reader.WriteData(records)));
        }

        [Fact]
        public void IntelliBinReaderWriter_WritesAnXmlFile()
        {
            var reader = Reader("Head", "");
            string xml = Path.Combine(dir, "head.xml");
            File.WriteAllText(xml, "<Root><Count Value='2'/><Values><Item Value='5'/><Item Value='-2'/></Values>" +
                "<Name Value='ab'/><Fixed Value='xyz'/><Factor Value='2'/></Root>");

            // The XML gives each value as a Value attribute and repeated values as Item elements,
            // and it leaves out Reserve; the output still equals HeadBytes.
            Assert.Equal(HeadBytes, Bytes(reader.WriteData(xml)));
            // A missing XML file makes WriteData return null instead of throwing.
            Assert.Null(reader.WriteData(Path.Combine(dir, "missing.xml")));
        }

        // The first section in version range whose Target matches; one without Target matches every target.
        [Theory]
        [InlineData("SG3", "1.01.0", 2)]
        [InlineData("", "1.01.0", 512)]
        [InlineData("", "1.00.0", 0)]
        public void IntelliBinReaderWriter_Configure_TakesTheMatchingSection(string target, string version, int count)
        {
            var reader = Reader("Head", target, version);

            // For bytes 0,2: SG3 picks the swapped UINT and reads 2. With no target at 1.01.0, the
            // SG3 and ToVersion 1.00.9 sections are passed over, and the plain UINT reads 512. At
            // 1.00.0 the USINT section reads only the first byte, 0.
            Assert.Equal(count, Convert.ToInt32(Read(reader, new byte[] { 0, 2, 0, 0, 0, 0 })["Count"]));
        }

        // Fixed strings split at blanks, a repeated group (each repetition kept, in order) and a repeat
        // counted in the required section.
        [Fact]
        public void IntelliBinReaderWriter_ReadsGroupsAndExternalCounts()
        {
            // Head is read first because Body requires it, and Tail takes its count from Head's
            // Count of 2.
            RecordList head = Read(Reader("Head", ""), HeadBytes);
            var reader = Reader("Body", "");

            // Words takes the first 8 bytes, "on", NUL, "off", NUL, NUL. Pair then takes 1,2,3,4
            // as two A/B pairs, and Tail takes the last two bytes.
            RecordList body = Read(reader, new byte[] { (byte)'o', (byte)'n', 0, (byte)'o', (byte)'f', (byte)'f', 0, 0, 1, 2, 3, 4, 7, 8 }, head);

            Assert.Equal("Pair=[[A=1 B=2],[A=3 B=4]] Tail=[7,8] Words=\"on off\"", Show(body));
            // Words holds two separate words, not one string with a blank.
            Assert.Equal(2, ((StringCollection)body["Words"]).Count);
        }

        // A fixed string that is also NULL-terminated is written (all its words), a longer value is cut to its length,
        // a string of length one is read, and a repeated field in a group keeps its own ID.
        [Fact]
        public void IntelliBinReaderWriter_FixedStringsAndGroupFields()
        {
            var reader = Reader("More", "");

            RecordList records = Read(reader, new byte[] { (byte)'o', (byte)'n', 0, (byte)'o', (byte)'f', (byte)'f', 0, 0, (byte)'a', (byte)'b', (byte)'c', 5, 6 });
            // Short takes "ab" from its 2 bytes and One takes the single byte "c"; V inside Pair
            // is listed under its own ID.
            Assert.Equal("One=\"c\" Pair=[V=[5,6]] Short=\"ab\" Words=\"on off\"", Show(records));

            // Three characters for a field of length 2.
            records["Short"] = new StringCollection { "xyz" };
            // Words is written with a blank between its words and zero padding up to 8 bytes, and
            // Short is cut to "xy".
            Assert.Equal(new byte[] { (byte)'o', (byte)'n', (byte)' ', (byte)'o', (byte)'f', (byte)'f', 0, 0, (byte)'x', (byte)'y', (byte)'c' }, Bytes(reader.WriteData(records)));
        }

        [Theory]
        [InlineData("1.00.0", true, "M")]
        [InlineData("2.00.0", true, "Newer")]
        [InlineData("1.0", false, "")]
        [InlineData("1.00.0", false, "missing")]
        public void IntelliBinReaderWriter_Init_TakesTheModulesOfTheVersion(string version, bool ok, string modules)
        {
            File.WriteAllText(Path.Combine(dir, "binary.xml"), TestConfig);
            // The parameterless constructor leaves loading to Init.
            var reader = new IntelliBinReaderWriter();

            // "1.0" fails and leaves no modules, as does a missing file.
            Assert.Equal(ok, reader.Init(Path.Combine(dir, modules == "missing" ? "missing.xml" : "binary.xml"), version));
            // Only the SectionInfo whose version range holds the version is loaded: M for 1.00.0,
            // Newer for 2.00.0.
            Assert.Equal(modules == "missing" ? "" : modules, string.Join(" ", reader.Modules.Keys.Cast<string>()));
        }
    }

    // A CPU counts as connected over ANSL only while it is connected over an ANSL device.
    [Collection("DeviceFile")]
    public class DiagnosticsAnslTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The variable is process-wide, so its old value is kept for Dispose, and the class is in
        /// the DeviceFile collection so its tests do not run alongside others in that collection.
        /// </summary>
        readonly string oldDeviceFile = Environment.GetEnvironmentVariable("STUB_DEVICE_FILE");

        public DiagnosticsAnslTests()
        {
            Directory.CreateDirectory(dir);
            // A single entry for the address that the connection below uses, in the file the
            // variable names.
            File.WriteAllText(Path.Combine(dir, "devices.txt"), "pvi.cpu.127.0.0.1.runtime=A4.08\n");
            Environment.SetEnvironmentVariable("STUB_DEVICE_FILE", Path.Combine(dir, "devices.txt"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_DEVICE_FILE", oldDeviceFile);
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData(PviLine.ANSL, true)]
        [InlineData(PviLine.INA, false)]
        public void IsConnectedOverAnsl_OnlyWhileConnectedOverAnsl(PviLine line, bool overAnsl)
        {
            var cpu = new Cpu(new Service("DiagnosticsTests"), "cpu");
            var connection = new AsConnection(cpu);
            // Only the line type varies between cases; the address and interface stay the same.
            connection.SetConnectionParameter(new ConParams("TcpIp", "/IF=tcpip", "/DAIP=127.0.0.1", line), "plc");
            cpu.Connection = connection;
            var connected = new ManualResetEventSlim();
            cpu.Connected += (s, e) => connected.Set();
            // Called on a null Cpu the extension returns false rather than throwing, and a CPU
            // that has not connected gives false as well.
            Assert.False(((Cpu)null).IsConnectedOverAnsl());
            Assert.False(cpu.IsConnectedOverAnsl());

            cpu.Connect();
            // Connect completes through the Connected event, so the check waits for it.
            Assert.True(connected.Wait(5000));
            Assert.Equal(overAnsl, cpu.IsConnectedOverAnsl());

            cpu.Disconnect(true);
            // After disconnecting, the answer goes back to false even over ANSL.
            Assert.False(cpu.IsConnectedOverAnsl());
            cpu.Dispose();
        }
    }
}
