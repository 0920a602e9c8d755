/*
 * Starts each of the two programs aliased xlite and oc29 as a real WinForms main window inside a
 * throw-away folder tree, then drives it the way a user would and checks the results. Prog owns
 * one such start. It redirects the XDG folders and the device-state variable, seeds the user data,
 * shows the form, and on Dispose closes everything and puts the environment back. The helpers G, S
 * and M read and write the form's private fields and call its private methods by name through
 * reflection. Warten polls a condition and pumps messages once it holds. Each theory runs once per
 * program, and every test disposes its Prog in a finally block, so one failed test leaves no
 * changed environment for the next.
 */
extern alias xlite;
extern alias oc29;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The CalteLor programs X.Lite ProCap (alias xlite) and pelmevex OC29 (alias oc29), started in
    /// their own data folders with a stand-in camera from the device-state file. Recording tests begin behind the
    /// licence check: Main is set up as after a successful CamMainConnect (camera open, CamBasicParaReadSet done).
    /// </summary>
    public class CalteLorTests
    {
        /// <summary>
        /// Reflection flags for G, S and M, so that private and public instance members are both
        /// found.
        /// </summary>
        const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Reads a field by name. It walks up from the runtime type through every base class,
        /// because GetField with these flags does not return private fields declared on a base
        /// type.
        /// </summary>
        internal static object G(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BF);
                if (f != null) return f.GetValue(o);
            }
            // Reached only when no class in the chain declares the field.
            throw new MissingFieldException(name);
        }

        /// <summary>
        /// Unlike G, this searches only the runtime type itself, so the field must be declared
        /// there; otherwise GetField returns null and SetValue throws.
        /// </summary>
        internal static void S(object o, string name, object value) { o.GetType().GetField(name, BF).SetValue(o, value); }

        /// <summary>
        /// Calls an instance method by name. A null argument matches any parameter type, so a call
        /// such as M(F, "x_Leave", null, EventArgs.Empty) finds a two-parameter event handler.
        /// </summary>
        internal static object M(object o, string name, params object[] args)
        {
            // Takes the first method in GetMethods order whose name and parameter count match and
            // whose non-null arguments all fit their parameter types. With overloads that all fit,
            // that order decides which one runs.
            MethodInfo m = o.GetType().GetMethods(BF).First(x => x.Name == name && x.GetParameters().Length == args.Length
                && x.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(b => b));
            // An exception thrown inside the called method reaches the test wrapped in a
            // TargetInvocationException.
            return m.Invoke(o, args);
        }

        /// <summary>
        /// Polls the condition every 20 ms until it holds. If it still fails at the deadline, it
        /// fails the test with the label and, when p is given, the program's status message. For
        /// example, ms = 5000 allows roughly 250 polls.
        /// </summary>
        static void Warten(Func<bool> bedingung, int ms, string was, Prog p = null)
        {
            DateTime ende = DateTime.Now.AddMilliseconds(ms);
            while (!bedingung())
            {
                Assert.True(DateTime.Now < ende, "timeout: " + was + (p == null ? "" : ", " + p.Meldung));
                Thread.Sleep(20);   // no painting meanwhile: libgdiplus draws text on one thread at a time only
            }
            // Pumps queued window messages once, so that UI updates posted while waiting are
            // applied before the caller asserts.
            Application.DoEvents();
        }

        /// <summary>One start of a program: own HOME-like folders, the data its installer places, a device-state file.</summary>
        internal sealed class Prog : IDisposable
        {
            /// <summary>
            /// The three environment variables this class overrides. Their old values are kept in
            /// alt and restored in Dispose.
            /// </summary>
            static readonly string[] Vars = { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "STUB_DEVICE_FILE" };
            readonly Dictionary<string, string> alt = new Dictionary<string, string>();
            /// <summary>
            /// Files this start copied or expects the program to create outside Temp; Dispose
            /// deletes exactly these.
            /// </summary>
            readonly List<string> angelegt = new List<string>();
            /// <summary>
            /// Temp is the root of this start, Daten holds the program's data, Slots is the
            /// recording folder (always with a trailing slash) and Geraet is the device-state file.
            /// </summary>
            public readonly string Temp, Daten, Slots, Geraet;
            public readonly bool Oc29;
            public Form F;
            /// <summary>
            /// When set, Dispose leaves Temp in place so a test can read the saved user data
            /// afterwards; that test then deletes Temp itself.
            /// </summary>
            public bool Behalten;

            /// <summary>
            /// The kamera text becomes the device-state file. vorStart runs after the folders exist
            /// but before the form is created, so it can change files the form reads at start.
            /// Passing temp reuses an earlier start's folder instead of creating a fresh one.
            /// </summary>
            public Prog(string prog, string kamera = null, Action<Prog> vorStart = null, string temp = null)
            {
                Oc29 = prog == "oc29";
                Temp = temp ?? Path.Combine(Path.GetTempPath(), "caltelor-" + Guid.NewGuid().ToString("N"));
                // Old values are saved before anything is set, so Dispose restores them even if a
                // later step throws.
                foreach (string v in Vars) alt[v] = Environment.GetEnvironmentVariable(v);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
                // Each program keeps its data under a different XDG root; the two paths here must
                // match where that program looks.
                Daten = Oc29 ? Path.Combine(Temp, "data", "pelmevex OC29 Software") : Path.Combine(Temp, "config", "X.Lite ProCap");
                Slots = Path.Combine(Temp, "slots") + "/";
                Geraet = Path.Combine(Temp, "device.txt");
                Environment.SetEnvironmentVariable("STUB_DEVICE_FILE", Geraet);
                // The program's own output folder, found from the assembly that holds its Main
                // form. The seed files come from there.
                string bin = Path.GetDirectoryName((Oc29 ? typeof(oc29::CalteLor.Main) : typeof(xlite::CalteLor.Main)).Assembly.Location);
                // Only a fresh start is seeded. A reused folder keeps its user data and device
                // file, so a second start sees what the first one saved.
                if (temp == null)
                {
                    Directory.CreateDirectory(Daten);
                    Directory.CreateDirectory(Slots);
                    File.Copy(Path.Combine(bin, "SprachDatenbank.xml"), Path.Combine(Daten, "SprachDatenbank.xml"));
                    XDocument ud = XDocument.Load(Path.Combine(bin, "UserData.xml"));
                    // Turns off the standard slot folder and points the program at Slots, so
                    // recordings land inside Temp.
                    ud.Root.Element("PathSlotsStandard").Value = "false";
                    ud.Root.Element("PathSlots").Value = Slots;
                    ud.Save(Path.Combine(Daten, "UserData.xml"));
                    // Lines of the device-state file: the camera kind (which may carry further
                    // key=value lines after a newline) and a fixed serial number that the unlock
                    // test expects.
                    if (kamera != null) File.WriteAllText(Geraet, "camera=" + kamera + "\ncamera.serial=40112233\n");
                }
                // files the programs open beside the exe (pelmevex OC29) and in the working directory (Play/Pause.png)
                Daneben(bin, Application.StartupPath, "pelmevex.ico", "pelmevexLogo.png");
                // Daneben copies only files that are missing, so files already present are neither
                // overwritten nor deleted later.
                Daneben(bin, Environment.CurrentDirectory, "Play.png", "Pause.png");
                // If no LogFile.txt exists in the working directory yet, the one that appears
                // during the run is listed so Dispose removes it. File.Delete does not throw when
                // the file is missing.
                if (!File.Exists("LogFile.txt")) angelegt.Add(Path.GetFullPath("LogFile.txt"));
                // If vorStart or the form's constructor throws, Dispose still restores the
                // environment and removes copies before the exception propagates.
                try
                {
                    if (vorStart != null) vorStart(this);
                    // Constructing the form runs the program's whole start-up, including reading
                    // the camera and user data.
                    F = Oc29 ? (Form)new oc29::CalteLor.Main() : new xlite::CalteLor.Main();
                    F.Show();
                    Application.DoEvents();
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Copies each named file from bin to ziel unless it is already there, and records
            /// every copy for removal.
            /// </summary>
            void Daneben(string bin, string ziel, params string[] namen)
            {
                foreach (string n in namen)
                    if (!File.Exists(Path.Combine(ziel, n)))
                    {
                        File.Copy(Path.Combine(bin, n), Path.Combine(ziel, n));
                        angelegt.Add(Path.Combine(ziel, n));
                    }
            }

            /// <summary>
            /// Returns the form's field with that name cast to T; a wrong T throws
            /// InvalidCastException.
            /// </summary>
            public T C<T>(string name) { return (T)G(F, name); }

            /// <summary>
            /// Current status-bar message. Tests compare it against Msg(n) so that the checks
            /// follow the chosen language.
            /// </summary>
            public string Meldung { get { return C<ToolStripStatusLabel>("statBarMessage").Text; } }

            /// <summary>
            /// Message text number n in the program's current language, from its private
            /// GetMessageString.
            /// </summary>
            public string Msg(int n) { return (string)M(F, "GetMessageString", n); }

            /// <summary>
            /// Changes one element of the saved UserData.xml. The element must already exist,
            /// because Element returns null for a missing name. It is meant for vorStart, before
            /// the form has read the file.
            /// </summary>
            public void Setze(string name, string wert)
            {
                XDocument ud = XDocument.Load(Path.Combine(Daten, "UserData.xml"));
                ud.Root.Element(name).Value = wert;
                ud.Save(Path.Combine(Daten, "UserData.xml"));
            }

            /// <summary>
            /// Reads the file again on each call, so it shows what the program last saved rather
            /// than a cached copy.
            /// </summary>
            public XElement UserData(string name) { return XDocument.Load(Path.Combine(Daten, "UserData.xml")).Root.Element(name); }

            /// <summary>
            /// Any open unlock form, found by type name because that type is not referenced here.
            /// It is null when none is open.
            /// </summary>
            public static Form Freischalten { get { return Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "frmFreischalten"); } }

            /// <summary>As after a successful CamMainConnect: the unlock check passed (the code has none here).</summary>
            public Prog HinterDerPruefung(string kamera = "bFlagBasler")
            {
                // The device file must have made the program set this camera flag (bFlagBasler by
                // default); otherwise there is nothing to connect.
                Assert.True((bool)G(F, kamera));
                if (Freischalten != null) Freischalten.Close();
                // Sets by hand the state a successful connect leaves behind: unlock form closed,
                // connect label green, no camera error. SetAnsicht then recomputes which controls
                // are enabled from that state.
                C<ToolStripStatusLabel>("statBarCamConnect").BackColor = Color.Green;
                S(F, "bFlagCamError", false);
                M(F, "SetAnsicht");
                // Confirms that the record button is usable, since every recording test depends on
                // it.
                Assert.True(C<Button>("btnAufnahmeNOL").Enabled);
                return this;
            }

            /// <summary>
            /// Only .pcr files count as recordings; other files in the slot folder are ignored.
            /// </summary>
            public string[] Aufnahmen() { return Directory.GetFiles(Slots, "*.pcr"); }

            /// <summary>
            /// Frame count of a recording: (file length - 100) divided by the image length that the
            /// program itself reads from the stream. For example, a file of 100 + 30·L bytes, where
            /// getImageLengthFromPCR returns L, gives 30.
            /// </summary>
            public int Bilder(string pcr)
            {
                // Shares read, write and delete so the file can be opened while the program still
                // holds it open for writing.
                using (FileStream fs = new FileStream(pcr, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return (int)((fs.Length - 100) / (long)M(F, "getImageLengthFromPCR", fs));
            }

            /// <summary>Record with the REC button (time mode, seconds) until the end or until Stop after stoppMs.</summary>
            public void Aufnehmen(bool direkt, int sekunden, int stoppMs = 0)
            {
                // Chooses time mode in seconds. Calling the Leave handler makes the program take
                // over the typed duration, because setting Text alone is not enough.
                C<RadioButton>("rdbAufnahmeZeit").Checked = true;
                C<RadioButton>("rdbAufnDauerEinhs").Checked = true;
                C<TextBox>("txtDauerAufnahmeNOL").Text = sekunden.ToString();
                M(F, "txtDauerAufnahme_Leave", null, EventArgs.Empty);
                // A limit of 0 combined with Mono's reading of 0 available bytes keeps direct save
                // from stopping early.
                if (direkt)
                {
                    // under Mono the counter "Memory/Available Bytes" reads 0: with limit 0 direct save records the whole time
                    C<TextBox>("txtSpeicherNutzungLimitNOL").Text = "0";
                    M(F, "txtSpeicherNutzungLimit_Leave", null, EventArgs.Empty);
                }
                // The button toggles direct save, so it is clicked only when the current flag
                // differs from the wanted mode.
                if (direkt != (bool)G(F, "bFlagDirektspeichern")) C<Button>("btnDirektspeichernAktiv").PerformClick();
                var status = C<ToolStripStatusLabel>("statBarAufnahme");
                C<Button>("btnAufnahmeNOL").PerformClick();
                // Waits until the status turns green or the recording thread has already finished;
                // a short recording can end before the green state is ever seen. The && binds
                // tighter than ||.
                Warten(() => status.BackColor == Color.Green || G(F, "thAufnahme") != null && !((Thread)G(F, "thAufnahme")).IsAlive, 5000, "recording starts");
                // With stoppMs set, it waits that long and then presses Stop, so the recording
                // ends before its set duration.
                if (stoppMs > 0)
                {
                    DateTime stopp = DateTime.Now.AddMilliseconds(stoppMs);
                    Warten(() => DateTime.Now > stopp, stoppMs + 1000, "");
                    C<Button>("btnAufnahmeStopNOL").PerformClick();
                }
                // Allows the full duration plus 15 s; for example, 60 seconds gives 75000 ms.
                Warten(() => !((Thread)G(F, "thAufnahme")).IsAlive, sekunden * 1000 + 15000, "recording ends");
                Application.DoEvents();
            }

            /// <summary>Confirms the next modal dialog (file/folder dialog, message box) with the path, as a user would;
            /// a dialog still open a moment later is cancelled, so that no test hangs.</summary>
            public static void DialogBestaetigen(CommonDialog dlg, string pfad)
            {
                // A WinForms timer ticks on the UI thread, so the handler can touch the dialog
                // while the program sits in ShowDialog. The timer must be armed before the click
                // that opens the dialog.
                var t = new System.Windows.Forms.Timer { Interval = 400 };
                // bestaetigt is the dialog this timer confirmed; gesehen is the modal form seen on
                // the previous tick.
                Form bestaetigt = null, gesehen = null;
                var fb = dlg as FolderBrowserDialog;
                // A folder browser gets its path preset; file dialogs get it typed into their
                // editable combo boxes instead.
                if (fb != null) fb.SelectedPath = pfad;
                t.Tick += (s, e) =>
                {
                    // The most recently opened modal form counts as the current dialog.
                    Form d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                    // The same dialog still open one tick after confirmation is cancelled, so the
                    // test does not hang.
                    if (d != null && d == bestaetigt) d.DialogResult = DialogResult.Cancel;
                    // Acts only on the second tick that sees the same dialog. For example, the
                    // dialog is first seen at 400 ms, accepted at 800 ms, and cancelled at 1200 ms
                    // if it is still open. Until a dialog has been confirmed, the timer keeps
                    // ticking.
                    if (d == null || d == bestaetigt || d != gesehen)
                    {
                        // Once something was confirmed and no new dialog is waiting, the timer
                        // stops and frees itself.
                        if (bestaetigt != null) { t.Stop(); t.Dispose(); }
                        gesehen = d;
                        return;
                    }
                    bestaetigt = d;
                    // A null dlg stands for a message box: nothing is typed and only its accept
                    // button is clicked.
                    if (fb == null && dlg != null)
                        foreach (ComboBox cb in Alle(d).OfType<ComboBox>().Where(c => c.DropDownStyle == ComboBoxStyle.DropDown)) cb.Text = pfad;
                    ((IButtonControl)d.AcceptButton).PerformClick();
                };
                t.Start();
            }

            /// <summary>
            /// Yields every control below c, depth-first, with each parent before its children.
            /// </summary>
            static IEnumerable<Control> Alle(Control c)
            {
                foreach (Control k in c.Controls)
                {
                    yield return k;
                    foreach (Control kk in Alle(k)) yield return kk;
                }
            }

            /// <summary>
            /// Closing order matters: the unlock form first, then the main window, then the camera,
            /// the user form and the window itself. The finally block undoes the environment
            /// changes even when closing throws or F was never created.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (Freischalten != null) Freischalten.Close();
                    // If the form was never created, the return still runs the finally block.
                    if (F == null) return;
                    if (!F.IsDisposed) F.Close();
                    // Disconnects the camera explicitly after closing, so its handles are released
                    // before the next start.
                    M(F, "CamDisconnect");
                    ((Form)G(F, "frmUser")).Dispose();
                    F.Dispose();
                    Application.DoEvents();
                }
                finally
                {
                    // Setting a saved null value removes the variable again, as it was before.
                    foreach (string v in Vars) Environment.SetEnvironmentVariable(v, alt[v]);
                    foreach (string f in angelegt) File.Delete(f);
                    // Temp is kept when Behalten is set; an IOException while deleting is ignored
                    // so cleanup cannot fail the test.
                    try { if (!Behalten) Directory.Delete(Temp, true); } catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// Shorthand for a fresh start in a new temp folder.
        /// </summary>
        static Prog Start(string prog, string kamera = null, Action<Prog> vorStart = null)
        {
            return new Prog(prog, kamera, vorStart);
        }

        // Start without camera: texts of the language, user data read and saved, configs listed, message 1.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Start_OhneKamera_Meldung1_Nutzerdaten_Konfigurationen(string prog)
        {
            // Before start: one machine config file and a delay of 40 in the user data, so the
            // test can see both being read.
            Prog p = Start(prog, null, x =>
            {
                Directory.CreateDirectory(Path.Combine(x.Daten, "ProtokollConfig"));
                File.WriteAllText(Path.Combine(x.Daten, "ProtokollConfig", "Linie1.xml"), "<body/>");
                x.Setze("Verzoegerung", "40");
            });
            try
            {
                Assert.Equal("Keine Kamera verbunden!", p.Meldung);
                Assert.Equal(Color.Red, p.C<ToolStripStatusLabel>("statBarMessage").ForeColor);
                Assert.Equal("Aufnahme", p.C<GroupBox>("grbAufnahme").Text);
                // The delay slider shows the stored value negated, so 40 appears as -40.
                Assert.Equal(-40, p.C<TrackBar>("trbVerzoegerung").Value);
                Assert.Contains("Linie1", p.C<ComboBox>("cobMachineKonfigSel").Items.Cast<string>());
                Assert.False(p.C<Button>("btnAufnahmeNOL").Enabled);
                Assert.False(p.C<CheckBox>("btnKommStart").Enabled);
                // The Leave handler makes the program take over the limit; the saved file is
                // checked after Dispose.
                p.C<TextBox>("txtSpeicherNutzungLimitNOL").Text = "2000";
                M(p.F, "txtSpeicherNutzungLimit_Leave", null, EventArgs.Empty);
                // Switching to the standard folder must later be saved as the program's own
                // default path.
                p.C<RadioButton>("rdbPathSlotsStandard").Checked = true;

                // a recording in the standard folder that can't be opened: message 27, no new try on the same folder
                // (the standard folder lies in HOME, which Mono reads once a process: the test folder stands for it)
                string standard = (string)G(p.F, "sPathSlots");
                // The program's folder is pointed at the test's slot folder for this one check and
                // restored afterwards, so the standard folder itself is untouched.
                S(p.F, "sPathSlots", p.Slots);
                // A symbolic link to a missing target: a .pcr that is listed but cannot be opened.
                System.Diagnostics.Process.Start("ln", "-s fehlt.pcr " + Path.Combine(p.Slots, "Rec1.pcr")).WaitForExit();
                // Leaving the slot-count box makes the program read the slot folder again; the
                // unreadable file must yield message 27.
                M(p.F, "txtSlotsAnzahl_Leave", null, EventArgs.Empty);
                Assert.Equal(p.Msg(27), p.Meldung);
                S(p.F, "sPathSlots", standard);
            }
            finally { p.Behalten = true; p.Dispose(); }
            // Values are read after Dispose, because the program writes them while it closes.
            Assert.Equal("2000", p.UserData("PufferLimit").Value);
            // the standard slot folder is the one the program itself reads at its next start
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + (p.Oc29 ? @"\pelmevex OC29 Software\" : @"\X.Lite ProCap\"), p.UserData("PathSlots").Value);
            // Behalten kept Temp only for these reads; it is removed here.
            Directory.Delete(p.Temp, true);
        }

        // An attached camera that is not unlocked: the unlock form with its serial, recording stays disabled;
        // the code typed in goes into the first free KameraN, and it makes nothing pass at the next start.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Start_KameraNichtFreigeschaltet_Freischaltform_AufnahmeGesperrt(string prog)
        {
            // An earlier code already occupies Kamera1, so a new code must go into the next free
            // slot.
            Prog p = Start(prog, "basler", x => x.Setze("Kamera1", "0815/alte Kamera"));
            try
            {
                Form of = Prog.Freischalten;
                Assert.NotNull(of);
                // The serial shown comes from the device-state file.
                Assert.Equal("40112233", of.Controls.Find("txtSeriennummer", false)[0].Text);
                Assert.False(p.C<Button>("btnAufnahmeNOL").Enabled);
                Assert.False(p.C<CheckBox>("btnKommStart").Enabled);
                Assert.NotEqual(Color.Green, p.C<ToolStripStatusLabel>("statBarCamConnect").BackColor);
                // The code is typed in lower case; the program stores it upper-cased.
                of.Controls.Find("txtFreischaltcode", false)[0].Text = "1234abcd";
                ((Button)of.Controls.Find("btnFreischalten", false)[0]).PerformClick();
                // Kamera2 is the first free slot, and Kamera1 is left as it was.
                Assert.Equal("1234ABCD", p.UserData("Kamera2").Value);
                Assert.Equal("0815/alte Kamera", p.UserData("Kamera1").Value);
            }
            finally { p.Behalten = true; p.Dispose(); }

            // A second start in the same folder skips seeding, so it sees the saved code and the
            // same device file.
            Prog p2 = new Prog(prog, "basler", null, p.Temp);
            try
            {
                // The stored code does not unlock this camera, so the form appears again and
                // recording stays disabled.
                Assert.NotNull(Prog.Freischalten);
                Assert.False(p2.C<Button>("btnAufnahmeNOL").Enabled);
                Assert.Equal("1234ABCD", p2.UserData("Kamera2").Value);
            }
            finally { p2.Dispose(); }
        }

        // Language switch: texts, tooltips, lists and messages change, the choice is saved.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Sprachumschaltung_Englisch(string prog)
        {
            // No camera; only texts are checked.
            Prog p = Start(prog);
            try
            {
                Assert.Equal("Speicher: leer", p.C<ComboBox>("cobSelAufnahmeMainNOL").Items[0]);
                // Index 1 is English; the change applies at once, without a restart.
                p.C<ComboBox>("cobSprachumschaltungNOL").SelectedIndex = 1;
                Application.DoEvents();
                Assert.Equal("Recording", p.C<GroupBox>("grbAufnahme").Text);
                Assert.Equal("Playback", p.C<ToolStripStatusLabel>("statBarAbspielen").Text);
                Assert.Equal("Start recording", p.C<ToolTip>("toolTip1").GetToolTip(p.C<Button>("btnAufnahmeNOL")));
                Assert.Equal("Memory: empty", p.C<ComboBox>("cobSelAufnahmeMainNOL").Items[0]);
                Assert.Equal("Recording duration [ms]", p.C<Label>("lblAufnDauerNOL").Text);
                Assert.Equal("No camera connected!", p.Msg(1));
                Assert.Equal("Save", p.C<Button>("btnMachineConfigSave").Text);
            }
            finally { p.Behalten = true; p.Dispose(); }
            // The chosen language index is saved while the program closes.
            Assert.Equal("1", p.UserData("Sprache").Value);
            Directory.Delete(p.Temp, true);
        }

        // Camera settings reach the stand-in camera; wrong input gives messages 38/39 and keeps the value.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Kameraeinstellungen_ErreichenKamera_FalscheEingabe38und39(string prog)
        {
            // an IDS camera whose longest exposure (40 ms at 25 fps) is above 32.7 ms: its ranges are read, then comes the unlock check
            Prog ids = Start(prog, "ids\ncamera.fps=25");
            try
            {
                Assert.NotNull(Prog.Freischalten);
                // The exposure range has already been set from the camera even though the unlock
                // form is still open.
                Assert.Equal(5000, ids.C<TrackBar>("trbExposure").Maximum);
            }
            finally { ids.Dispose(); }

            // A camera treated as unlocked, so its settings can be changed and recorded.
            Prog p = Start(prog, "basler").HinterDerPruefung();
            try
            {
                object cam = G(p.F, "camBasler");
                var txt = p.C<TextBox>("txttrbExposureNOL");
                // The value takes effect only through the Leave handler.
                txt.Text = "2000";
                M(p.F, "txtExposure_Leave", null, EventArgs.Empty);
                Assert.Equal(2000, p.C<TrackBar>("trbExposure").Value);
                // 333 is not a valid width and is reduced to 320.
                p.C<TrackBar>("trbImgWidth").Value = 333;
                Assert.Equal(320, p.C<TrackBar>("trbImgWidth").Value);
                p.C<ComboBox>("cobDrehenSelNOL").SelectedIndex = 2;
                Assert.Equal(RotateFlipType.Rotate90FlipNone, (RotateFlipType)G(p.F, "bRotate"));
                // Settings reach the camera object during recording, so a one-second recording
                // runs before its fields are checked.
                p.Aufnehmen(true, 1);
                Assert.Equal(2000.0, (double)G(cam, "exposure"));
                Assert.Equal(320L, (long)G(cam, "width"));

                // Non-numeric input gives message 39 and restores the last valid text.
                txt.Text = "abc";
                M(p.F, "txtExposure_Leave", null, EventArgs.Empty);
                Assert.Equal(p.Msg(39), p.Meldung);
                Assert.Equal("2000", txt.Text);
                // A value outside the slider's range gives message 38 followed by the range, and
                // the slider keeps 2000.
                txt.Text = "6000";
                M(p.F, "txtExposure_Leave", null, EventArgs.Empty);
                var trb = p.C<TrackBar>("trbExposure");
                Assert.Equal(p.Msg(38) + trb.Minimum + " - " + trb.Maximum + "!", p.Meldung);
                Assert.Equal(2000, trb.Value);
            }
            finally { p.Dispose(); }
        }

        // Direct save records into a .pcr with live view and FPS display until Stop.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Aufnahme_Direktspeichern_BisStopp(string prog)
        {
            Prog p = Start(prog, "basler").HinterDerPruefung();
            try
            {
                DateTime t0 = DateTime.Now;
                // A 60-second recording stopped after 2.6 s; the 20 s bound shows that Stop really
                // ended it.
                p.Aufnehmen(true, 60, 2600);
                Assert.True(DateTime.Now - t0 < TimeSpan.FromSeconds(20));
                // Exactly one recording, holding more than 20 frames from about 2.6 s of capture.
                string pcr = Assert.Single(p.Aufnahmen());
                Assert.True(p.Bilder(pcr) > 20, "frames: " + p.Bilder(pcr));
                Assert.EndsWith(" FPS", p.C<Label>("lblFPSAnzeige").Text);
                // StartsWith, because the message carries more text after message 6.
                Assert.StartsWith(p.Msg(6), p.Meldung);
                Assert.True(p.C<Button>("btnAufnahmeNOL").Enabled);
                Assert.False(p.C<Button>("btnAufnahmeStopNOL").Enabled);
            }
            finally { p.Dispose(); }
        }

        // A recording in memory (under Mono it ends at the memory limit) saved into the slot folder and listed.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Speicher_AufnahmeSpeichern_InSlotGelistet(string prog)
        {
            // "Memory/Available Bytes" reads 0 under Mono: a limit below it lets memory recording run as with free memory
            Prog p = Start(prog, "basler\ncamera.fps=25\ncamera.width=1920\ncamera.height=1200", x => x.Setze("PufferLimit", "-1")).HinterDerPruefung();
            try
            {
                p.C<TextBox>("txtAufnName").Text = "Probe";
                p.Aufnehmen(false, 2);
                // Frames held in memory: the entries after index 0 up to the first zero. This
                // count must match the saved file and must stay the same after the cancelled
                // second save.
                int n = ((int[])G(p.F, "iPufferBildzuordnung")).Skip(1).TakeWhile(i => i != 0).Count();
                Assert.True(n >= 1);
                Assert.True(p.C<Button>("btnSpeichern").Enabled);
                // the saving thread hands its changes of the window to the UI thread (checked here): they are shown once it has ended
                Control.CheckForIllegalCrossThreadCalls = true;
                try
                {
                    // Saving runs on the thread thSpeichern; Warten then waits for that thread to
                    // end.
                    p.C<Button>("btnSpeichern").PerformClick();
                    Warten(() => !((Thread)G(p.F, "thSpeichern")).IsAlive, 30000, "saving", p);
                }
                finally { Control.CheckForIllegalCrossThreadCalls = false; }
                // Message 10 means the save is done, and the export flag is cleared again.
                Assert.Equal(p.Msg(10), p.Meldung);
                Assert.False((bool)G(p.F, "bFlagSpeichernExport"));
                string pcr = Assert.Single(p.Aufnahmen());
                Assert.Equal(n, p.Bilder(pcr));
                var cob = p.C<ComboBox>("cobSelAufnahmeMainNOL");
                // Item 0 is the empty-memory entry and item 1 is the saved recording.
                Assert.Equal(2, cob.Items.Count);
                // The list entry shows the timestamp, the name and the frame count.
                Assert.Matches(@"^\S+ \S+ Probe: " + n + " Bilder$", (string)cob.Items[1]);

                // saved again and cancelled while saving: its own file goes (message 9), the recording stays in memory
                Thread.Sleep(1000);
                p.C<Button>("btnSpeichern").PerformClick();
                // Spins until the second file appears or saving ends, then clicks again, which
                // cancels the save while it runs.
                var speichern = (Thread)G(p.F, "thSpeichern");
                while (p.Aufnahmen().Length < 2 && speichern.IsAlive) Thread.Sleep(1);
                p.C<Button>("btnSpeichern").PerformClick();
                Warten(() => !((Thread)G(p.F, "thSpeichern")).IsAlive, 30000, "cancelled", p);
                Assert.Equal(p.Msg(9), p.Meldung);
                // The cancelled save removes only its own file; the first recording stays.
                Assert.Equal(pcr, Assert.Single(p.Aufnahmen()));
                // Cancelling leaves the recording in memory unchanged.
                Assert.Equal(n, ((int[])G(p.F, "iPufferBildzuordnung")).Skip(1).TakeWhile(i => i != 0).Count());
            }
            finally { p.Dispose(); }
        }

        // Play back a .pcr: pause, step forward and back, stop.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Abspielen_Pause_Einzelschritt_Stopp(string prog)
        {
            Prog p = Start(prog, "basler").HinterDerPruefung();
            try
            {
                // Two seconds of direct save produce the .pcr to play back.
                p.Aufnehmen(true, 2);
                var cob = p.C<ComboBox>("cobSelAufnahmeMainNOL");
                // Index 1 selects the recording; index 0 is the memory entry.
                cob.SelectedIndex = 1;
                // Sets the playback delay field directly so that playback runs at a known pace.
                S(p.F, "iVerzögerung", 100);
                var play = p.C<CheckBox>("chbAbspielenStartNOL");
                var trb = p.C<TrackBar>("trbEinzelschritt");
                play.Checked = true;
                // Playback is running once the frame slider has moved to frame 3.
                Warten(() => trb.Value >= 3, 10000, "playing");
                Assert.Equal(Color.Green, p.C<ToolStripStatusLabel>("statBarAbspielen").BackColor);
                // Recording is blocked while playback runs.
                Assert.False(p.C<Button>("btnAufnahmeNOL").Enabled);
                // Unchecking pauses playback; the short sleep lets the player thread settle before
                // the frame is read.
                play.Checked = false;
                Thread.Sleep(300);
                int v = trb.Value;
                // Each single step moves exactly one frame, so forward and then back returns to v.
                p.C<Button>("btnBildVorNOL").PerformClick();
                Warten(() => trb.Value == v + 1, 3000, "step forward");
                p.C<Button>("btnBildZurueckNOL").PerformClick();
                Warten(() => trb.Value == v, 3000, "step back");
                // Stop ends the player thread and clears the green status.
                p.C<Button>("btnPlayStopNOL").PerformClick();
                Warten(() => !((Thread)G(p.F, "thPlay")).IsAlive, 5000, "playback ends");
                Assert.NotEqual(Color.Green, p.C<ToolStripStatusLabel>("statBarAbspielen").BackColor);
            }
            finally { p.Dispose(); }
        }

        // Export the chosen recording as an .avi (video dialog confirmed as a user would).
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Videoexport_Avi(string prog)
        {
            // a mono camera (8-bit indexed frames, which libgdiplus does not clone into 32 bpp for the labels)
            Prog p = Start(prog, "basler").HinterDerPruefung();
            try
            {
                p.Aufnehmen(true, 1);
                p.C<ComboBox>("cobSelAufnahmeMainNOL").SelectedIndex = 1;
                string avi = Path.Combine(p.Temp, "video.avi");
                // The timer is armed before the click, which opens the save dialog and receives
                // the path.
                Prog.DialogBestaetigen((CommonDialog)G(p.F, "saveFileDialogVideo"), avi);
                p.C<Button>("btnVidExport").PerformClick();
                // Export runs on the same thread field as saving and ends with message 10.
                Warten(() => !((Thread)G(p.F, "thSpeichern")).IsAlive, 30000, "export", p);
                Assert.Equal(p.Msg(10), p.Meldung);
                Assert.True(File.Exists(avi));
                // An AVI file begins with the RIFF tag.
                using (var r = new BinaryReader(File.OpenRead(avi)))
                    Assert.Equal("RIFF", new string(r.ReadChars(4)));
            }
            finally { p.Dispose(); }
        }

        // Cut after the current frame of a paused .pcr, then delete the recording.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Schneiden_UndLoeschen(string prog)
        {
            Prog p = Start(prog, "basler").HinterDerPruefung();
            try
            {
                p.Aufnehmen(true, 2);
                string pcr = Assert.Single(p.Aufnahmen());
                // Frame count before cutting, to compare against.
                int vorher = p.Bilder(pcr);
                p.C<ComboBox>("cobSelAufnahmeMainNOL").SelectedIndex = 1;
                S(p.F, "iVerzögerung", 100);
                var play = p.C<CheckBox>("chbAbspielenStartNOL");
                var trb = p.C<TrackBar>("trbEinzelschritt");
                // Plays to at least frame 4, then pauses, so that frames after the current one
                // exist to be cut.
                play.Checked = true;
                Warten(() => trb.Value >= 4, 10000, "playing");
                play.Checked = false;
                p.C<Button>("btnNachherLoeschenNOL").PerformClick(); // returns once playback has ended
                Control.CheckForIllegalCrossThreadCalls = true;
                try
                {
                    Application.DoEvents(); // the cut runs on the UI thread after the click
                }
                finally { Control.CheckForIllegalCrossThreadCalls = false; }
                var cob = p.C<ComboBox>("cobSelAufnahmeMainNOL");
                // The cut is done once the delete flag is cleared and the list entry no longer
                // shows the old frame count.
                Warten(() => !(bool)G(p.F, "bFlagLoeschen") && cob.Items.Count == 2 && !((string)cob.Items[1]).EndsWith(": " + vorher + " Bilder"), 10000, "cut");
                Assert.True(p.Bilder(pcr) < vorher);

                // Selects the shortened recording and deletes it; the list falls back to the
                // memory entry alone.
                cob.SelectedIndex = 1;
                p.C<Button>("btnLoeschen").PerformClick();
                Warten(() => !File.Exists(pcr) && cob.Items.Count == 1, 10000, "delete");
            }
            finally { p.Dispose(); }
        }

        // A folder of IMG_n.bmp with timestamp.txt becomes one .pcr in the slot folder.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Migration_BmpOrdner_ZuPcr(string prog)
        {
            Prog p = Start(prog);
            try
            {
                string ordner = Path.Combine(p.Temp, "alt");
                Directory.CreateDirectory(ordner);
                // Three blank 64x48 bitmaps, numbered from 1.
                for (int i = 1; i <= 3; i++)
                    using (var b = new Bitmap(64, 48))
                        b.Save(Path.Combine(ordner, "IMG_" + i + ".bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
                // The first line gives the recording's timestamp and the second its name, as the
                // list entry checked below shows.
                File.WriteAllText(Path.Combine(ordner, "timestamp.txt"), "01.02.2020 10:11:12\nAlt\n");
                // The migration tab is opened before its button is used.
                p.C<TabControl>("tabControl1").SelectedTab = p.C<TabPage>("tabpMigrationNOL");
                // The folder dialog gets the folder and is confirmed when the click opens it.
                Prog.DialogBestaetigen((CommonDialog)G(p.F, "FolderBrowse"), ordner);
                p.C<Button>("btnMigrieren").PerformClick();
                // Migration finishes within the click: one .pcr holding 3 frames.
                string pcr = Assert.Single(p.Aufnahmen());
                Assert.Equal(3, p.Bilder(pcr));
                Assert.Contains("01.02.2020 10:11:12 Alt: 3 Bilder", p.C<ComboBox>("cobSelAufnahmeMainNOL").Items.Cast<string>());

                // an image missing in the folder: message 49, the record file is closed and the window leaves the export state
                File.Delete(Path.Combine(ordner, "IMG_2.bmp"));
                // Waits until the first dialog's timer has stopped, so it cannot act on the second
                // dialog.
                Thread.Sleep(1000);
                Application.DoEvents(); // the first dialog's timer ends
                Prog.DialogBestaetigen((CommonDialog)G(p.F, "FolderBrowse"), ordner);
                p.C<Button>("btnMigrieren").PerformClick();
                // With IMG_2 missing, migration fails with message 49 and the window returns to
                // normal.
                Assert.Equal(p.Msg(49), p.Meldung);
                Assert.False((bool)G(p.F, "bFlagSpeichernExport"));
                Assert.True(p.C<Button>("btnMigrieren").Enabled);
                // The file started by the failed migration stays in the folder, so there are two.
                Assert.Equal(2, p.Aufnahmen().Length);
            }
            finally { p.Dispose(); }
        }

        // Machine config: empty name -> message 86; new with a name, select, change, delete.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Maschinenkonfiguration_Neu_Waehlen_Aendern_Loeschen(string prog)
        {
            Prog p = Start(prog);
            try
            {
                // The config controls are on the extras tab and need protocol-trigger mode.
                p.C<TabControl>("tabControl1").SelectedTab = p.C<TabPage>("tabpZusatzfeaturesNOL");
                p.C<RadioButton>("rdbProtokollTriggerNOL").Checked = true;
                var cob = p.C<ComboBox>("cobMachineKonfigSel");
                var btn = p.C<Button>("btnMachineConfigSave");
                var basis = p.C<TextBox>("txtProtokollBasisDatenNOL");
                // Saving with an empty name gives message 86.
                btn.PerformClick();
                Assert.Equal(p.Msg(86), p.Meldung);

                // A name with a slash is rejected with message 28.
                cob.Text = "Linie/2";
                btn.PerformClick();
                Assert.Equal(p.Msg(28), p.Meldung);

                cob.Text = "Linie2";
                basis.Text = "851";
                btn.PerformClick();
                string datei = Path.Combine(p.Daten, "ProtokollConfig", "Linie2.xml");
                // A valid name is saved as Name.xml in ProtokollConfig, with the basis text in
                // ProtBasisDaten.
                Assert.Equal("851", XDocument.Load(datei).Root.Element("ProtBasisDaten").Value);
                Assert.Contains("Linie2", cob.Items.Cast<string>());

                basis.Text = "";
                // Selecting an existing config reloads its values into the boxes.
                cob.SelectedIndex = cob.Items.IndexOf("Linie2");
                Assert.Equal("851", basis.Text);
                // With an existing config selected, the save button becomes the delete button.
                Assert.Equal("Löschen", btn.Text);
                basis.Text = "852";
                // Leaving an edited field of a selected config saves it at once, with message 85.
                M(p.F, "txtProt_Leave", basis, EventArgs.Empty);
                Assert.Equal(p.Msg(85), p.Meldung);
                Assert.Equal("852", XDocument.Load(datei).Root.Element("ProtBasisDaten").Value);

                // Null arms the timer to accept the message box that the delete click opens.
                Prog.DialogBestaetigen(null, null);
                // After confirmation the file and its list entry are gone, with message 89.
                btn.PerformClick();
                Assert.False(File.Exists(datei));
                Assert.DoesNotContain("Linie2", cob.Items.Cast<string>());
                Assert.Equal(p.Msg(89), p.Meldung);
            }
            finally { p.Dispose(); }
        }
    }
}
