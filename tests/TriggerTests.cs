extern alias xlite;
extern alias oc29;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;
using static Tests.CalteLorTests;

namespace Tests
{
    /// <summary>
    /// The automatic mode of both CalteLor programs (X.Lite ProCap alias xlite, pelmevex OC29 alias oc29): start/stop trigger, ready
    /// output and signal recording over the camera input line, TwinCAT ADS, Siemens S7 and B&amp;R PVI, all on the stand-in
    /// devices of the device-state file. Recording lies behind the licence check, so each test sets Main up as after a
    /// successful CamMainConnect (stand-in camera open, CamBasicParaReadSet done) and drives the window from there.
    /// </summary>
    [Collection("CalteLor")]
    public class TriggerTests
    {
        static void Warten(Func<bool> bedingung, int ms, string was, Anlage a = null)
        {
            DateTime ende = DateTime.Now.AddMilliseconds(ms);
            while (!bedingung())
            {
                Assert.True(DateTime.Now < ende, "timeout: " + was + (a == null ? "" : " / " + string.Join(" / ", a.Meldungen().Skip(7))));
                Thread.Sleep(20);   // no painting meanwhile: libgdiplus draws on one thread at a time only
            }
            Application.DoEvents();
        }

        // Machine configs: interface (index of cobProtokollAuswahlNOL), ProtBasisDaten, start, ready, stop, signals 1-3.
        static readonly Dictionary<string, string[]> Konfig = new Dictionary<string, string[]>
        {
            { "ADS", new[] { "0", "851", "MAIN.bStart", "MAIN.bReady", "MAIN.bStop", "MAIN.bKlappe", "MAIN.fDruck", "MAIN.nTakt" } },
            { "S7", new[] { "1", "127.0.0.1 0 1", "5 0 0", "5 0 1", "5 0 2", "5 1 0", "5 10", "5 20" } },
            { "BR", new[] { "2", "127.0.0.1", "Presse bStart", "Presse bReady", "Halle bStop", "Presse bKlappe", "Halle fDruck", "nTakt" } },
        };

        // The stand-in devices: ximea camera (line1 = digital input, line2 = ready output), one PLC of each kind.
        const string Geraete = "camera=ximea\ncamera.serial=40112233\ncamera.line1=0\ncamera.line2=0\n"
            + "ads.port=851\nads.MAIN.bStart=False\nads.MAIN.bReady=False\nads.MAIN.bStop=False\nads.MAIN.bKlappe=True\nads.MAIN.fDruck=12.5\nads.MAIN.nTakt=42\n"
            + "s7.ip=127.0.0.1\ns7.132.5.0.0=0\ns7.132.5.0.1=0\ns7.132.5.0.2=0\ns7.132.5.1.0=1\ns7.132.5.10=12.5\ns7.132.5.20=42\n"
            + "pvi.cpu.127.0.0.1.runtime=A4.08\npvi.127.0.0.1.Presse.bStart=0\npvi.127.0.0.1.Presse.bReady=False\npvi.127.0.0.1.Halle.bStop=0\n"
            + "pvi.127.0.0.1.Presse.bKlappe=True\npvi.127.0.0.1.Halle.fDruck=12.5\npvi.127.0.0.1.nTakt=42\n";

        // Device-state keys of start, ready and stop per interface.
        static readonly Dictionary<string, string[]> Signal = new Dictionary<string, string[]>
        {
            { "Digital", new[] { "camera.line1", "camera.line2", "camera.line1" } },
            { "ADS", new[] { "ads.MAIN.bStart", "ads.MAIN.bReady", "ads.MAIN.bStop" } },
            { "S7", new[] { "s7.132.5.0.0", "s7.132.5.0.1", "s7.132.5.0.2" } },
            { "BR", new[] { "pvi.127.0.0.1.Presse.bStart", "pvi.127.0.0.1.Presse.bReady", "pvi.127.0.0.1.Halle.bStop" } },
        };

        /// <summary>One program in its own folders with the stand-in devices, set up as after a successful camera connect.</summary>
        sealed class Anlage : IDisposable
        {
            readonly CalteLorTests.Prog p;

            public Anlage(string prog, string geraete = Geraete, int verzoegerung = 0)
            {
                p = new CalteLorTests.Prog(prog, null, x =>
                {
                    x.Setze("Verzoegerung", "250"); // live view: fewer frames drawn beside the recording
                    Directory.CreateDirectory(Path.Combine(x.Daten, "ProtokollConfig"));
                    foreach (KeyValuePair<string, string[]> k in Konfig)
                        new XElement("body", new[] { "ProtBasisDaten", "ProtBasisStart", "ProtBasisReady", "ProtBasisStop", "ProtSignal1", "ProtSignal2", "ProtSignal3" }
                            .Select((n, i) => new XElement(n, k.Value[i + 1])),
                            new XElement("ProtSignal1Type", "B"), new XElement("ProtSignal2Type", "D"), new XElement("ProtSignal3Type", "I"),
                            new XElement("TriggerVerzoegerung", verzoegerung)).Save(Path.Combine(x.Daten, "ProtokollConfig", k.Key + ".xml"));
                    File.WriteAllText(x.Geraet, geraete);
                });
                p.HinterDerPruefung("bFlagximea");
            }

            public Form F { get { return p.F; } }

            public string Slots { get { return p.Slots; } }

            string geraet { get { return p.Geraet; } }

            public T C<T>(string name) { return p.C<T>(name); }

            public CheckBox Automatik { get { return C<CheckBox>("btnKommStart"); } }

            public string Msg(int n) { return p.Msg(n); }

            /// <summary>The messages shown so far (StatusMessageShow logs each into LogFile.txt).</summary>
            public List<string> Meldungen()
            {
                using (var r = new StreamReader(new FileStream("LogFile.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return r.ReadToEnd().Split('\n').ToList();
            }

            public bool Gemeldet(int n, bool fehler = false) { return Meldungen().Any(l => l.Contains((fehler ? "Error: " : "") + Msg(n))); }

            /// <summary>The device-state file, written whole at once (as an editor saves) so a polling stand-in never reads half
            /// of it; the stand-ins open it too, which Mono may briefly refuse: try again.</summary>
            string[] Zeilen(string[] schreiben = null)
            {
                for (int i = 0; ; i++)
                    try
                    {
                        if (schreiben != null)
                        {
                            File.WriteAllLines(geraet + ".neu", schreiben);
                            File.Replace(geraet + ".neu", geraet, null);
                            return schreiben;
                        }
                        using (var r = new StreamReader(new FileStream(geraet, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                            return r.ReadToEnd().Split('\n');
                    }
                    catch (IOException) when (i < 50) { Thread.Sleep(10); }
            }

            public string Wert(string key)
            {
                return Zeilen().Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1).Trim()).LastOrDefault();
            }

            public void Setze(string key, string value)
            {
                Zeilen(Zeilen().Where(l => l.Trim() != "" && !l.StartsWith(key + "=")).Concat(value == null ? new string[0] : new[] { key + "=" + value }).ToArray());
            }

            /// <summary>Chooses the interface, the machine config and the trigger mode as the user does on the Trigger page.</summary>
            public void Waehle(string schnittstelle, int modus)
            {
                if (schnittstelle == "Digital")
                    C<RadioButton>("rdbDigitalTrigger").Checked = true;
                else
                {
                    C<RadioButton>("rdbProtokollTriggerNOL").Checked = true;
                    C<ComboBox>("cobProtokollAuswahlNOL").SelectedIndex = int.Parse(Konfig[schnittstelle][0]);
                    C<ComboBox>("cobMachineKonfigSel").SelectedItem = schnittstelle;
                }
                C<ComboBox>("cobSelectTriggerMode").SelectedIndex = modus;
            }

            /// <summary>Ring buffer of 10 s; Mono's memory counter reads 0, so the memory limit goes below it.</summary>
            public void Ringpuffer()
            {
                S(F, "iSpeichernutzungLimit", -1);
                C<RadioButton>("rdbAufnDauerEinhs").Checked = true;
                C<TextBox>("txtDauerAufnahmeNOL").Text = "10";
                M(F, "txtDauerAufnahme_Leave", null, EventArgs.Empty);
            }

            public Thread Aufnahme { get { return (Thread)G(F, "thAufnahme"); } }

            public void Dispose()
            {
                try
                {
                    // the trigger, recording and saving threads touch the window: let them end before it goes
                    if (!F.IsDisposed && Automatik.Checked) Automatik.Checked = false;
                    // the signal thread ends with a recording only; automatic mode off leaves it reading
                    S(F, "bFlagSignaleAufzeichnen", false);
                    DateTime ende = DateTime.Now.AddSeconds(10);
                    while (new[] { "thRead", "thAufnahme", "thSpeichern" }.Any(n => G(F, n) != null && ((Thread)G(F, n)).IsAlive) && DateTime.Now < ende)
                    {
                        Thread.Sleep(20);
                    }
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

        // Start trigger: automatic mode on -> 18, 14, Ready written to the PLC; start signal true -> after the
        // trigger delay (83) recording starts (16); the recording ends, Ready goes false, automatic mode goes off.
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Starttrigger_Ready_Verzoegerung_Aufnahme(string prog)
        {
            using (var a = new Anlage(prog, Geraete, 1))
            {
                a.Waehle("ADS", 1);
                Assert.Equal("1", a.C<TextBox>("txtTriggerDelay").Text);
                Assert.True(a.Automatik.Enabled);
                a.Automatik.Checked = true;
                Assert.True(a.Gemeldet(18) && a.Gemeldet(14), string.Join("\n", a.Meldungen()));
                Assert.Equal(Color.Green, a.C<ToolStripStatusLabel>("statBarKomm").BackColor);
                Warten(() => a.Wert("ads.MAIN.bReady") == "True", 3000, "ready", a);
                Assert.Null(a.Aufnahme);
                DateTime t0 = DateTime.Now;
                a.Setze("ads.MAIN.bStart", "True");
                Warten(() => a.Gemeldet(16), 5000, "start trigger", a);
                Assert.True(DateTime.Now - t0 >= TimeSpan.FromSeconds(1));
                Assert.True(a.Gemeldet(83) && a.Gemeldet(2));
                Warten(() => !a.Automatik.Checked && !a.Aufnahme.IsAlive, 10000, "recording ends, automatic mode off", a);
                Assert.Equal("False", a.Wert("ads.MAIN.bReady"));
            }
        }

        // Stop trigger: the ring buffer records at once; the stop signal -> 17, recording stops, is saved at once
        // into the slot folder (10) and the automatic mode waits for the next trigger (14 again).
        [Theory, InlineData("xlite"), InlineData("oc29")]
        public void Stopptrigger_Ringpuffer_SofortSpeichern(string prog)
        {
            using (var a = new Anlage(prog))
            {
                a.Ringpuffer();
                a.C<CheckBox>("chbSofortSpeichernEB").Checked = true;
                a.Waehle("ADS", 2);
                Assert.True(a.C<RadioButton>("rdbRingpuffer").Checked);
                a.Automatik.Checked = true;
                Warten(() => a.C<ToolStripStatusLabel>("statBarAufnahme").BackColor == Color.Green, 5000, "ring buffer records", a);
                Thread.Sleep(800);
                a.Setze("ads.MAIN.bStop", "True");
                Warten(() => a.Gemeldet(17), 5000, "stop trigger", a);
                Warten(() => a.Gemeldet(10) && Directory.GetFiles(a.Slots, "*.pcr").Length == 1 && !((Thread)G(a.F, "thSpeichern")).IsAlive, 20000, "saved at once", a);
                Warten(() => a.Meldungen().Count(l => l.Contains(a.Msg(14))) == 2, 15000, "armed again", a);
                Assert.True(a.Automatik.Checked);
                Assert.Equal(2, (int)G(a.F, "iTriggerAufnahmezaehler"));
            }
        }

        // Signal recording: the three signals (B, D, I) are read while recording and written into each frame's text.
        [Theory]
        [InlineData("xlite", "ADS", " | True | 12.5 | 42"), InlineData("oc29", "ADS", " | True | 12.5 | 42")]
        [InlineData("xlite", "S7", " | 1 | 12.5 | 42"), InlineData("oc29", "S7", " | 1 | 12.5 | 42")]
        [InlineData("xlite", "BR", " | True | 12.5 | 42"), InlineData("oc29", "BR", " | True | 12.5 | 42")]
        public void Signalaufzeichnung_InJedemBild(string prog, string schnittstelle, string text)
        {
            using (var a = new Anlage(prog))
            {
                a.Ringpuffer();
                a.Waehle(schnittstelle, 2);
                a.Automatik.Checked = true;
                Warten(() => a.C<ToolStripStatusLabel>("statBarAufnahme").BackColor == Color.Green, 5000, "ring buffer records", a);
                Thread.Sleep(800);
                a.Setze(Signal[schnittstelle][2], schnittstelle == "ADS" ? "True" : "1");
                Warten(() => a.Gemeldet(17) && !a.Aufnahme.IsAlive, 10000, "stop trigger", a);
                // the signal reader starts 0.5 s after the ring buffer: from its first value on, every frame has them
                string[] texte = ((string[])G(a.F, "sPufferBeschriftung")).Skip(1).Take((int)G(a.F, "iPufferEnde")).ToArray();
                string[] mitSignalen = texte.SkipWhile(t => !t.Contains(" | ")).ToArray();
                Assert.True(mitSignalen.Length > 5, string.Join("\n", texte));
                Assert.All(mitSignalen, t => Assert.EndsWith(text, t));
            }
        }

        // Each interface: start trigger over the camera input line (config fields disabled, named "Digital"),
        // S7 and B&R (ADS: the start trigger test above): Ready written to the device, the start signal starts the recording.
        [Theory]
        [InlineData("xlite", "Digital"), InlineData("oc29", "Digital")]
        [InlineData("xlite", "S7"), InlineData("oc29", "S7")]
        [InlineData("xlite", "BR"), InlineData("oc29", "BR")]
        public void Schnittstelle_Starttrigger_Ready(string prog, string schnittstelle)
        {
            using (var a = new Anlage(prog))
            {
                a.Waehle(schnittstelle, 1);
                if (schnittstelle == "Digital")
                {
                    Assert.Equal("Digital", a.C<ComboBox>("cobMachineKonfigSel").Text);
                    Assert.False(a.C<TextBox>("txtProtokollBasisDatenNOL").Enabled || a.C<TextBox>("txtProtokollStartNOL").Enabled);
                }
                a.Automatik.Checked = true;
                Assert.True(a.Gemeldet(14));
                string[] s = Signal[schnittstelle];
                Warten(() => a.Wert(s[1]) == "1" || a.Wert(s[1]) == "True", 3000, "ready", a);
                a.Setze(s[0], "1");
                Warten(() => a.Gemeldet(16) && a.Aufnahme != null, 5000, "start trigger", a);
                Warten(() => !a.Automatik.Checked && !a.Aufnahme.IsAlive, 10000, "recording ends", a);
                Assert.True(a.Wert(s[1]) == "0" || a.Wert(s[1]) == "False");
            }
        }

        // Errors: no trigger mode -> 84; PLC not reachable or a symbol unknown -> 19 (with the reason) or 30 and the
        // automatic mode stays off; a read failing while running -> 31/32 and the automatic mode ends.
        [Theory]
        [InlineData("xlite", "ADS", 0, null, null, 84, "")]
        [InlineData("oc29", "ADS", 0, null, null, 84, "")]
        [InlineData("xlite", "ADS", 1, "ads.port", null, 30, "")]
        [InlineData("oc29", "ADS", 1, "ads.MAIN.bStart", null, 19, "0x710")]
        [InlineData("xlite", "S7", 1, "s7.ip", "10.0.0.9", 19, "")]
        [InlineData("oc29", "BR", 2, "pvi.cpu.127.0.0.1.runtime", null, 19, "127.0.0.1")]
        public void Fehler_KeinStart(string prog, string schnittstelle, int modus, string key, string wert, int meldung, string grund)
        {
            using (var a = new Anlage(prog))
            {
                a.Waehle(schnittstelle, modus);
                if (key != null) a.Setze(key, wert);
                a.Automatik.Checked = true;
                string zeile = a.Meldungen().Single(l => l.Contains("Error: " + a.Msg(meldung)));
                Assert.Contains(grund, zeile);
                Assert.False(a.Automatik.Checked);
                Assert.False((bool)G(a.F, "bFlagAutomatik"));
                Assert.False(a.Gemeldet(14));
            }
        }

        [Theory]
        [InlineData("xlite", 1, 31), InlineData("oc29", 1, 31)]
        [InlineData("xlite", 2, 32), InlineData("oc29", 2, 32)]
        public void Fehler_LesenImBetrieb_AutomatikEndet(string prog, int modus, int meldung)
        {
            using (var a = new Anlage(prog))
            {
                a.Ringpuffer();
                a.Waehle("BR", modus);
                a.Automatik.Checked = true;
                Warten(() => a.Wert("pvi.127.0.0.1.Presse.bReady") == "True", 3000, "ready", a);
                // waiting for the start signal only the trigger thread runs: it hands its changes of the window to the UI thread (checked)
                Control.CheckForIllegalCrossThreadCalls = modus == 1;
                try
                {
                    a.Setze(Signal["BR"][modus == 1 ? 0 : 2], null);
                    Warten(() => a.Gemeldet(meldung, true), 5000, "read error", a);
                    Warten(() => !((Thread)G(a.F, "thRead")).IsAlive, 5000, "trigger thread ends: automatic mode off on the UI thread", a);
                }
                finally { Control.CheckForIllegalCrossThreadCalls = false; }
                Warten(() => !a.Automatik.Checked && (a.Aufnahme == null || !a.Aufnahme.IsAlive), 10000, "automatic mode ends", a);
                Assert.NotEqual(Color.Green, a.C<ToolStripStatusLabel>("statBarKomm").BackColor);
            }
        }

        // Automatic mode off, closing the program -> MainProtDisconnect closes the connection to the PLC.
        [Theory]
        [InlineData("xlite", "ADS"), InlineData("oc29", "ADS")]
        [InlineData("xlite", "S7"), InlineData("oc29", "S7")]
        public void AutomatikAus_Schliessen_VerbindungZu(string prog, string schnittstelle)
        {
            using (var a = new Anlage(prog))
            {
                a.Waehle(schnittstelle, 1);
                a.Automatik.Checked = true;
                Warten(() => a.Wert(Signal[schnittstelle][1]) == "1" || a.Wert(Signal[schnittstelle][1]) == "True", 3000, "ready", a);
                a.Automatik.Checked = false;
                Warten(() => !((Thread)G(a.F, "thRead")).IsAlive, 3000, "trigger thread ends", a);
                Func<bool> verbunden = () => schnittstelle == "ADS" ? ((TwinCAT.Ads.TcAdsClient)G(a.F, "ADSClient")).IsConnected
                    : ((Snap7.S7Client)G(a.F, "SiemSnap7Client")).ReadArea(132, 5, 0, 1, 1, new byte[1]) == 0;
                Assert.True(verbunden());
                a.F.Close();
                Assert.False(verbunden());
            }
        }
    }
}
