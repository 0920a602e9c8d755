/*
 * Holds the main window of a camera recording program that works with ximea, uEye and Basler
 * cameras, buffers images, plays back and exports recordings, and reads signals over several
 * controller interfaces (TwinCAT ADS, Snap7 and a PVI service client). The constructor runs first.
 * It opens the log, builds the designer controls, sets the product paths and file dialogs, creates
 * the shared events, loads the language database, reads user data, fills the machine configuration
 * list, creates a memory counter, connects the camera and sets the startup view. It returns early
 * if the language, user data or counter step fails. Form1_Load then groups controls into index
 * arrays and loads texts and recordings. Main_FormClosing raises stop flags, waits on evClosing
 * for each still-active job, disconnects the protocol and writes user data back.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;
using xiApi.NET;   //für ximea Kameras (Funktionsbibliothek xiAPI.NET.dll von ximea)
using uEye;
using Basler;
using Basler.Pylon;

namespace CalteLor
{
    /// <summary>
    /// Class 'Main'
    ///     for the main-function of the MainForm
    /// </summary>
    public partial class Main : System.Windows.Forms.Form
    {
        // Constants
        public bool pelmevexVersion = true;
        private const string sSalt = "<SALT_PLACEHOLDER>";
        /// <summary>
        /// Started and stopped elsewhere. It is separate from stwTest, which the constructor
        /// creates.
        /// </summary>
        System.Diagnostics.Stopwatch stpwatchTest = new System.Diagnostics.Stopwatch(); 
        // Members
        private System.Xml.XmlNode xmlRoot, xmlRootSprache;
        XmlNode root;
        XmlNode node;
        private System.Xml.XmlNode rootMachine;
        private System.Xml.XmlNode nodeMachine;

        /// <summary>
        /// Refers to the const iImageBufferLength declared further down, which C# allows. Each form
        /// instance therefore allocates 5,000,000 bytes up front.
        /// </summary>
        byte[] imgArray = new byte[iImageBufferLength];

        /// <summary>
        /// Three separate XML documents. xmldocSprache is loaded in the constructor from the copy
        /// of SprachDatenbank.xml in the local application data folder.
        /// </summary>
        XmlDocument xmldoc = new XmlDocument();
        XmlDocument xmldocSprache = new XmlDocument();
        XmlDocument xmldocMachineConfig = new XmlDocument();
        /// <summary>
        /// AForge FFMPEG writer for AVI output. saveFileDialogVideo filters for *.avi.
        /// </summary>
        private AForge.Video.FFMPEG.VideoFileWriter writer = new AForge.Video.FFMPEG.VideoFileWriter();
        /// <summary>
        /// Worker threads for recording, playback, reading and saving. Each starts null. They are
        /// coordinated with the UI through the bool flags and the ManualResetEvents below.
        /// </summary>
        private System.Threading.Thread thAufnahme = null;
        private System.Threading.Thread thPlay = null;
        private System.Threading.Thread thRead = null;
        private System.Threading.Thread thSpeichern = null;
        private frmUserInfo frmUser;
        private xiApi.NET.xiCam xiCam1;
        private uEye.Camera CamuEye = null;
        private Basler.Pylon.Camera camBasler = null;
        private Basler.Pylon.IGrabResult grabResult = null;
        private Basler.Pylon.PixelDataConverter converter;
        private System.Drawing.Imaging.BitmapData bmpData = null;
        private IntPtr ptrBmp;
        private System.Drawing.Imaging.ColorPalette palette;
        /// <summary>
        /// One flag for each camera vendor. They are presumably set when CamMainConnect finds a
        /// camera of that kind.
        /// </summary>
        private bool bFlagIDS = false;
        private bool bFlagBasler = false;
        private bool bFlagximea = false;
        private bool bFlagBaumer = false;
        /// <summary>
        /// Six slots for camera serial numbers.
        /// </summary>
        private string[] sCamSerialNum = new string[6];
        /// <summary>
        /// Holds 5,000,000 Bitmap references, all initially null. sPufferBeschriftung and
        /// iPufferBildzuordnung have the same length, so one index addresses a buffered image, its
        /// label and its assignment.
        /// </summary>
        private Bitmap[] ImgPuffer = new Bitmap[iImageBufferLength];
        private Bitmap ImgIDSTemp = null;
        /// <summary>
        /// All six events are created unsignaled in the constructor. Being manual-reset, they stay
        /// signaled until Reset is called. This is why Main_FormClosing resets evClosing before
        /// every wait.
        /// </summary>
        private ManualResetEvent evImageAvailable, evClosing, evAbspielenEnde, evLoeschen, evBildanzeigeEnde,
             evBRGetValue;
        /// <summary>
        /// Created in the constructor on the "Memory" category's "Available Bytes" counter, so it
        /// reports free physical memory in bytes.
        /// </summary>
        private System.Diagnostics.PerformanceCounter perCnt1;
        private int iCamParaWidthSteps, iCamParaHeightSteps, iCamParaFpsMax,
            iSubsamplingAkt, iCamFPS;
        private Rectangle rectImgAnzeige = new Rectangle();
        private Rectangle rectImgGet = new Rectangle();
        private bool bFlagImAvailable = false;
        private RotateFlipType bRotate = RotateFlipType.RotateNoneFlipNone;
        private Bitmap safeImage = null;
        private string[] sPufferBeschriftung = new string[iImageBufferLength];
        private int[] iPufferBildzuordnung = new int[iImageBufferLength];
        private PixelFormat PixFormat;
        private BufferedGraphicsContext buffContext;
        private BufferedGraphics buffGraph;
        private int irecWidthMax, irectHeightMax;
        private int iImgWidthSetRec, iImgHeightSetRec;

        private const int iAnzahlSchnittstellen = 4;
        private const int iAnzahlProtSignale = 3;
        private bool bFlagReadSignals;

        // speichert die Protokollnamen,IP,Zuordnung, Triggeraufnahme,..
        private object[,] oProtokollVariablen = new object[14, 3];
        /// <summary>
        /// One row per interface (four), three columns each. The 14-row oProtokollVariablen beside
        /// it also has three columns.
        /// </summary>
        private object[,] oProtSignale = new object[iAnzahlSchnittstellen, 3];
        // int iAnzahl Elemente in oProtokollVariablen und oProtSignale
        private int iDigital = 1, iADS = 2, iSiemSnap7 = 3, iBR = 4;
        // speichert die gewählte Schnittstelle [0..3]
        private bool[] bFlagSchnittstelleAktiv = new bool[iAnzahlSchnittstellen + 1];
        // speichert den Namen der Protokolltagbasisdaten [0..3]
        private string[] sProtSignale = new string[iAnzahlSchnittstellen];
        // speichert den Namen der Signal-Tags [0..3]
        private string[] sProtBasisSignale = new string[iAnzahlSchnittstellen];
        /// <summary>
        /// Stop, pause, step and mode flags shared between the UI thread and the worker threads.
        /// Main_FormClosing sets bFlagStopAufnahme, bFlagAbspielenStop and
        /// bFlagSpeichernExportAbbrechen to ask running jobs to end.
        /// </summary>
        private bool bFlagStopAufnahme, bFlagAbspielenStop, bFlagBildanzeigeEnde,
            bFlagSpeichernExportAbbrechen, bFlagAbspielenPause, bFlagStart, bFlagBildVor,
            bFlagBildZurueck, bFlagCamError, bFlagAutomatik,
            bFlagSpeichernExport, bFlagVergleichsansicht, bFlagLoeschen,
            bFlagDirektspeichern, bFlagBlockEvent, bFlagBlockMouse;
        private bool bFlagTriggerStop, bFlagTriggerStart, bFlagSignaleAufzeichnen,
            bFlagROIChanged, bFlagSettingChange, bFlagImgChange;
        /// <summary>
        /// Four handle slots each for base and signal variables, matching the four interfaces.
        /// </summary>
        private int[] hADSBasis = new int[4];
        private int[] hADSSignal = new int[4];
        private TwinCAT.Ads.TcAdsClient ADSClient;
        private TwinCAT.Ads.AdsStream ADSStringStream;
        private System.IO.BinaryReader ADSBinReader;
        private int iADSStringLen;
        private string sADSStringTemp;
        /// <summary>
        /// Fixed Snap7 buffers of 100 bytes out, 1 byte of input bits and 256 bytes of input
        /// signals.
        /// </summary>
        private byte[] SiemBufferOut = new byte[100];
        private byte[] SiemBufferInBits = new byte[1];
        private byte[] SiemBufferInSignals = new byte[256];
        private Snap7.S7Client SiemSnap7Client;
        private int iSiemSnap7Area = 132;
        private VALVINOR.AN.PviServices.Service BRService;
        private VALVINOR.AN.PviServices.Cpu BRCpu;
        /// <summary>
        /// Arrays sized 14 modules, 7 tasks and 4 variables each for base and signal values.
        /// </summary>
        private VALVINOR.AN.PviServices.Module[] BRModule = new VALVINOR.AN.PviServices.Module[14];
        private VALVINOR.AN.PviServices.Task[] BRTask = new VALVINOR.AN.PviServices.Task[7];
        private VALVINOR.AN.PviServices.Variable[] BRVarBasis = new VALVINOR.AN.PviServices.Variable[4];
        private VALVINOR.AN.PviServices.Variable[] BRVarSignale = new VALVINOR.AN.PviServices.Variable[4];
        /// <summary>
        /// Room for 1200 timing samples, with iCnt as the running index.
        /// </summary>
        long[] iTimeToRead = new long[1200];
        int iCnt = 0;
        long iSpeicherbedarfAkt = 0;
        /// <summary>
        /// bTriggerStop is a separate flag from bFlagTriggerStop. Main_FormClosing sets
        /// bTriggerStop.
        /// </summary>
        private bool bTriggerStop = false, bTriggerError = false;
        private int iTriggerAufnahmezaehler,
            iSettingWidth, iSettingHeight, iVerzögerung, iTriggerDelay = 0;
        // Beschreibung der Verzögerungszeit in ms => in Sekunden
        private string sBeschrTag, sBeschrStunde, sBeschrMinute, sBeschrSekunde;
        //Beschreibung der Allgemeinen Systeminformationen [0..3]
        private string[] sProtBasisName, sProtBasisIP, sProtBasisStart, sProtBasisStop,
            sProtBasisReady, sProtSignal1, sProtSignal2, sProtSignal3, sProtSignalType1,
            sProtSignalType2, sProtSignalType3, sProtTriggerDelay;
        private string sProtSignals;
        /// <summary>
        /// Five directory slots and up to 200 .pcr file entries.
        /// </summary>
        System.IO.DirectoryInfo[] dirEB = new System.IO.DirectoryInfo[5];
        System.IO.FileInfo[] PCRFiles = new System.IO.FileInfo[200];
        System.Windows.Forms.FolderBrowserDialog FolderBrowse = new System.Windows.Forms.FolderBrowserDialog();
        System.Windows.Forms.SaveFileDialog SaveFile = new System.Windows.Forms.SaveFileDialog();


        /// <summary>
        /// Besides its name, this value is the timeout in milliseconds that Main_FormClosing waits
        /// on evClosing for each active job. With all four jobs active, closing can take up to 4 ×
        /// 500 = 2000 ms.
        /// </summary>
        const int iExposureMax = 500;
        /// <summary>
        /// Limits for recording length in seconds and buffer size. iPufferMaxConst equals
        /// iImageBufferLength.
        /// </summary>
        const int iAufnahmeSecondsMax = 60;
        const int iPufferMaxConst = 5000000;

        private int iPufferEnde;
        private int iPufferZaehlerAufnahme, iPufferZaehlerDirektspeichern;
        private int iSpeichernutzungLimit;
        private int iDauerAufnahmems;
        private int iDauerAufnahmeFaktor;
        private int iDauerAufnStartWert;
        private string sPathSlots;
        private string sPathDirekt;
        /// <summary>
        /// Fixed field widths used when reading or writing recording data: signals, image and
        /// record timestamps, recording name and header.
        /// </summary>
        private const int iLengthSignalsBuffer = 200;
        private const int iLengthImageTimestampBuffer = 15;
        private const int iLengthRecordTimestampBuffer = 19;
        private const int iLengthRecName = 81;
        private const int iLengthHeader = 100;
        private const int iImageBufferLength = 5000000;
        /// <summary>
        /// The constructor appends the product folder ("\X.Lite ProCap" or "\pelmevex OC29
        /// Software") to this path depending on pelmevexVersion. The language database and
        /// presumably user data live there.
        /// </summary>
        private string pathLocalApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private string sVideoExportPfad;
        /// <summary>
        /// Five slots each, matching the five entries of cobSelectAufnahme: the main view plus four
        /// comparison views.
        /// </summary>
        private System.IO.FileStream[] fsImageShow = new System.IO.FileStream[5];
        private System.IO.MemoryStream[] msImageShow = new System.IO.MemoryStream[5];
        private bool[] bShowStream = new bool[5];
        private long[] fsImageLength = new long[5];
        private int iBlockSave = 0;
        private Font MainFont = new Font("Arial", 10f);
        private Point pos = new Point(10, 10);
        private SaveFileDialog saveFileDialogVideo = new SaveFileDialog();
        private OpenFileDialog openFileDialog = new OpenFileDialog();
        private bool[] bFlagAbspVerglAns = new bool[5];
        private bool[] bFlagLoadFromFileArray = new bool[5];
        /// <summary>
        /// Number of comparison views. Index 0 of the view arrays is the main view or left empty.
        /// </summary>
        private int iAnzahlVergleichsansicht = 4;
        private Color backGroundColor = Color.FromArgb(193, 204, 210);

        // Arrays der Anzeige- und Eingabefelder
        private ComboBox[] cobSelectAufnahme;
        /// <summary>
        /// Arrays filled in Form1_Load. Their index convention differs per array, as noted there.
        /// </summary>
        private PictureBox[] pbxVerglAns;
        private TrackBar[] trbEinzelschrittArray;
        private TextBox[] txtProtokollSignal;
        private TextBox[] txtProtokollBasisSignale;
        private ComboBox[] cobProtSignalType;
        private RadioButton[] rdbAufnDauerEinh;
        private System.Diagnostics.Stopwatch stwTest;

        /// <summary>
        /// Runs after the constructor has loaded the language database and user data. It collects
        /// controls into indexed arrays, then applies language texts, recording info and views, and
        /// finally resets several combo boxes. bFlagStart, set true in the constructor, is cleared
        /// only at the very end, so it marks the whole startup span.
        /// </summary>
        private void Form1_Load(object sender, System.EventArgs e)
        {
            // alle Anzeigefelder in ein Array schreiben

            pbxVerglAns = new PictureBox[5] { null, pbxVerglAns1, pbxVerglAns2, pbxVerglAns3, pbxVerglAns4 };
            // Unlike pbxVerglAns, index 0 here is the main single-step trackbar, and indices 1 to
            // 4 are the comparison views.
            trbEinzelschrittArray = new TrackBar[5] { trbEinzelschritt,trbEinzelschrittVerglAns1, 
                trbEinzelschrittVerglAns2, trbEinzelschrittVerglAns3, trbEinzelschrittVerglAns4 };

            // sBasisName[0] ist Platzhalter, da Index bei 1 beginnt,
            // iAnzahlSchnittstellenverbindungen + 1 ergibt (3 + 1)
            txtProtokollBasisSignale = new TextBox[4] { null, txtProtokollStartNOL, txtProtokollReadyNOL,
                txtProtokollStopNOL };
            // Slot 0 is null so that signal numbers 1 to 3 index the text boxes and type combos
            // directly.
            txtProtokollSignal = new TextBox[4] { null, txtProtokollSignal1NOL, txtProtokollSignal2NOL,
                txtProtokollSignal3NOL };
            //prozoll Signaltypen
            cobProtSignalType = new ComboBox[4] {null, cobProtSignal1TypeNOL, cobProtSignal2TypeNOL,
                cobProtSignal3TypeNOL};
            //RadioButtons für Aufnahme-Dauer-Einheit [1..4]
            rdbAufnDauerEinh = new RadioButton[5] { null, rdbAufnDauerEinhms, rdbAufnDauerEinhs,
                rdbAufnDauerEinhmin, rdbAufnDauerEinhh, };
            // Slot 0 of rdbAufnDauerEinh is null, so iDauerAufnStartWert must be 1 to 4 (ms, s,
            // min, h) here. Otherwise, setting Checked dereferences null.
            rdbAufnDauerEinh[iDauerAufnStartWert].Checked = true;

            //ComboBoxes für Aufnahmeauswahl auf den diversen Seiten
            cobSelectAufnahme = new ComboBox[5] { cobSelAufnahmeMainNOL, cobSelAufnahmeVgl1NOL,
                cobSelAufnahmeVgl2NOL, cobSelAufnahmeVgl3NOL, cobSelAufnahmeVgl4NOL };

            // The order matters. Language texts are loaded first, then recordings for slot 0 (the
            // main selector), then the view layout and automatic-mode layout.
            SpracheLaden();
            GetAufnahmenInfo(0);
            SetAnsicht();
            SetAnsichtAutomatik();


            // FilterIndex is 1-based, so 2 preselects the second filter, "All files (*.*)", not
            // *.avi.
            saveFileDialogVideo.Filter = "avi files (*.avi)|*.avi|All files (*.*)|*.*";
            // The initial folder is a product subfolder of the user's Documents folder, chosen by
            // pelmevexVersion.
            if (!pelmevexVersion)
                saveFileDialogVideo.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                    "\\X.Lite ProCap";
            else
                saveFileDialogVideo.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                    "\\pelmevex OC29 Software";
            saveFileDialogVideo.FilterIndex = 2;
            // Restores the process current directory after the dialog closes.
            saveFileDialogVideo.RestoreDirectory = true;


            // Turns off the WinForms check that throws when a control is accessed from a thread
            // other than its creator. Worker threads can then touch controls directly without
            // raising that exception.
            Control.CheckForIllegalCrossThreadCalls = false;
            // Raises the whole process to AboveNormal. The constructor has already set the UI
            // thread itself to Highest.
            System.Diagnostics.Process.GetCurrentProcess().PriorityClass =
                System.Diagnostics.ProcessPriorityClass.AboveNormal;

            {
                // An assignment expression yields the assigned value, so the chain gives index 0
                // to cobSelectTriggerMode first, then to cobProtokollAuswahlNOL, cobTabSelect,
                // cobVidQualitaet and cobBildRateVidExp, in that order. Each assignment may raise
                // that combo's SelectedIndexChanged.
                ComboBox l = cobBildRateVidExp,
                    m = cobVidQualitaet,
                    n = cobTabSelect;
                int h, i, j;
                cobProtokollAuswahlNOL.SelectedIndex = j = cobSelectTriggerMode.SelectedIndex = 0;
                n.SelectedIndex = i = j;
                m.SelectedIndex = h = i;
                l.SelectedIndex = h;
            }

            // Cleared last so anything triggered by the steps above still sees the startup state.
            bFlagStart = false;
        }

        /// <summary>
        /// Asks every background activity to stop, then waits for each one that is still visibly
        /// active. The waits are sequential, each at most iExposureMax ms on evClosing. After that
        /// it disconnects the controller interface and saves user data. The close is never
        /// cancelled, so each wait just delays shutdown.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            {
                Main l = this,
                    m = this;
                bool g;
                // Both locals refer to this. The chain sets bFlagSpeichernExportAbbrechen,
                // bTriggerStop and bFlagStopAufnahme to true in one statement.
                m.bFlagStopAufnahme = g = l.bTriggerStop = this.bFlagSpeichernExportAbbrechen = true;
                // Kommunikation und Settings stoppen
            }
            this.bFlagAutomatik = false;

            // The status bar color serves as the state indicator: green means recording is still
            // running.
            if (statBarAufnahme.BackColor == Color.Green)
            {
                bFlagStopAufnahme = true;
                // Reset first so a signal left over from earlier does not end the wait at once.
                // WaitOne returns after 500 ms even if nothing signals.
                evClosing.Reset();
                evClosing.WaitOne(iExposureMax);

            }
            // Green playback status means a playback thread is active. bFlagAbspielenStop asks it
            // to end before the bounded wait.
            if (statBarAbspielen.BackColor == Color.Green)
            {
                bFlagAbspielenStop = true;
                evClosing.Reset();
                evClosing.WaitOne(iExposureMax);

            }
            // Export in progress is tracked by a flag rather than a status color.
            if (bFlagSpeichernExport)
            {
                bFlagSpeichernExportAbbrechen = true;
                evClosing.Reset();
                evClosing.WaitOne(iExposureMax);

            }

            // Green communication status means trigger communication is running. bTriggerStop asks
            // it to end.
            if (statBarKomm.BackColor == Color.Green)
            {
                bTriggerStop = true;
                evClosing.Reset();
                evClosing.WaitOne(iExposureMax);


            }
            // Called only after the waits, so trigger threads have had a chance to leave the
            // controller connection first.
            MainProtDisconnect();


            // Database setting
            UserDataReadWrite(false, true);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer-managed container for components that need disposal.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private PictureBox picBoxLogo;
        private StatusStrip statusBarMain;
        private ToolStripStatusLabel statBarCamConnect;
        private ToolStripStatusLabel statBarMessage;
        private Label lbltrbVerzoegerung;
        private Button btnAufnahmeNOL;
        public TrackBar trbVerzoegerung;
        private GroupBox grbAufnahme;
        private Label lblAufnDauerNOL;
        public TrackBar trbDauerAufnahme;
        private TextBox txtDauerAufnahmeNOL;
        private RadioButton rdbAufnahmeZeit;
        /// <summary>
        /// Main_FormClosing reads the BackColor of statBarAbspielen, statBarAufnahme and
        /// statBarKomm to decide which jobs are still running.
        /// </summary>
        private ToolStripStatusLabel statBarAbspielen;
        private ToolStripStatusLabel statBarAufnahme;
        private Button btnSpeichern;
        private RadioButton rdbRingpuffer;
        private Button btnAufnahmeStopNOL;
        private GroupBox grbAbspielen;
        public TrackBar trbEinzelschritt;
        private Button btnPlayStopNOL;
        private Button btnBildVorNOL;
        private Button btnBildZurueckNOL;
        private GroupBox grbProfiMode;
        private Button btnErwEinst;
        private ComboBox cobSelAufnahmeMainNOL;
        private ToolStripStatusLabel statBarKomm;
        private Button btnKameraFreischalten;
        private GroupBox grbLadenSpeichern;
        private RadioButton rdbProtokollTriggerNOL;
        private RadioButton rdbDigitalTrigger;
        private RadioButton rdbNoTrigger;
        private Label lblTriggerModus;
        private ToolStripProgressBar progBar;
        private Label lbltxtProtokollBasisDaten;
        private TextBox txtProtokollBasisDatenNOL;
        private CheckBox chbSofortSpeichernEB;
        private Button btnLoeschen;
        private GroupBox grbLogo;
        private CheckBox btnKommStart;
        private Label lblcobVidQualitaet;
        private ComboBox cobVidQualitaet;
        private Button btnVidExport;
        private CheckBox chbSofortSpeichernVid;
        private Label lbltxtProtokollStop;
        private TextBox txtProtokollStopNOL;
        private Label lbltxtProtokollReady;
        private TextBox txtProtokollReadyNOL;
        private Label lbltxtProtokollStart;
        private TextBox txtProtokollStartNOL;
        private Label lbltrbGain;
        private Label lbltrbExposure;
        public TrackBar trbExposure;
        private TextBox txttrbExposureNOL;
        public TrackBar trbGain;
        private TextBox txttrbGainNOL;
        private CheckBox chbFarbbild;
        private NotifyIcon notifyIcon1;
        private ToolTip toolTip1;
        private CheckBox chbAbspielenStartNOL;
        private ComboBox cobFPSNOL;
        private Button btnNachherLoeschenNOL;
        private Label lblcobFPS;
        private PictureBox pcbIndAufnahme;
        private PictureBox pcbIndAbspielen;
        private PictureBox pcbIndSpeichern;
        private Button btnVorherLoeschenNOL;
        private TabControl tabControl1;
        private TabPage tabpAufnahmeEinstellungenNOL;
        private TabPage tabpGrundeinstellungenNOL;
        private ComboBox cobTabSelect;
        private Button btnVergleich;
        private Panel panelVergleichsAnsicht;
        private TableLayoutPanel tlpVergleichsAnsicht;
        private GroupBox grbVerglAns1;
        private GroupBox grbVerglAns4;
        private ComboBox cobSelAufnahmeVgl4NOL;
        private GroupBox grbVerglAns3;
        private TrackBar trbEinzelschrittVerglAns3;
        private ComboBox cobSelAufnahmeVgl3NOL;
        private GroupBox grbVerglAns2;
        private TrackBar trbEinzelschrittVerglAns2;
        private ComboBox cobSelAufnahmeVgl2NOL;
        private Button btnBildVorVerglAns;
        private Button btnBildZVerglAns;
        private Label lbltxtProtokollSignal2;
        private TextBox txtProtokollSignal2NOL;
        private Label lbltxtProtokollSignal1;
        private TextBox txtProtokollSignal1NOL;
        private Label lbltxtProtokollSignal3;
        private TextBox txtProtokollSignal3NOL;
        private ComboBox cobProtSignal3TypeNOL;
        private ComboBox cobProtSignal2TypeNOL;
        private ComboBox cobProtSignal1TypeNOL;
        private Label lblIndikateFPS;
        private CheckBox chbBeschriften;
        private Label lblcobBildRateVidExp;
        private ComboBox cobBildRateVidExp;
        private TabPage tabpZusatzfeaturesNOL;
        private Label lbltxtAufnName;
        private TextBox txtAufnName;
        private PictureBox pbxVerglAns4;
        private PictureBox pbxVerglAns3;
        private PictureBox pbxVerglAns2;
        private PictureBox pbxVerglAns1;
        private ComboBox cobSelAufnahmeVgl1NOL;
        private TrackBar trbEinzelschrittVerglAns1;
        private ComboBox cobDrehenSelNOL;
        private Panel panAufnDetail1;
        private Panel panAufnDetail2;
        private Label lbltrbImgWidthBeschr;
        private Label lbltrbImgHeightBeschr;
        public TrackBar trbImgWidth;
        public TrackBar trbImgHeight;
        private Label lbltrbImgHeightWertNOL;
        private Label lbltrbImgWidthWertNOL;
        private Label lblFPSAnzeige;
        private Label lblcobDrehenSel;
        private CheckBox chbMaxAnsicht;
        private Label lblcobDownsample;
        private ComboBox cobDownsampleNOL;
        private Panel panADS;
        private Panel panAutomatikControls;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel4;
        private TableLayoutPanel tableLayoutPanel2;
        private TableLayoutPanel tableLayoutPanel3;
        private TrackBar trbEinzelschrittVerglAns4;
        private TextBox txtSpeicherNutzungLimitNOL;
        private Label lbltxtSpeicherNutzungLimit;
        private ComboBox cobProtokollAuswahlNOL;
        private Button btnCamReset;
        private Panel panVerzAnsichtMax;
        private RadioButton rdbAufnDetail2NOL;
        private RadioButton rdbAufnDetail1NOL;
        private Label lblAufnahmeparameterSeite;
        private Panel panel1;
        private Button btnAufnDauerEinheitChangeNOL;
        private Panel panAufnDauerEinheit;
        private RadioButton rdbAufnDauerEinhh;
        private RadioButton rdbAufnDauerEinhmin;
        private RadioButton rdbAufnDauerEinhms;
        private RadioButton rdbAufnDauerEinhs;
        private Panel panAufnDauer;
        public ComboBox cobSprachumschaltungNOL;
        private Button btnDirektspeichernAktiv;
        private Label txtcobSprachumschaltungBeschr;
        private Label lblindikatorDirektspeichern;
        private Panel panAufnSlots;
        private Button btnAufnSlotsChangeNOL;
        private Panel panAufnSlotsEinst;
        private TextBox txtPathSlotsNOL;
        private Label lbltxtPathSlots;
        private CheckBox chbSlotsDeaktivieren;
        private RadioButton rdbPathSlotsIndividual;
        private RadioButton rdbPathSlotsStandard;
        private Button btnPathSlotsChange;
        private PictureBox pcbBeschrSlow;
        private PictureBox pcbBeschrFast;
        private Button btnMigrieren;
        private TabPage tabpMigrationNOL;
        private TextBox txttrbVerzoegerungNOL;
        private ComboBox cobSelectTriggerMode;
        private TextBox txtTriggerDelay;
        private Label lblBeschrTriggerDelay;
        public TrackBar trbTriggerDelay;
        private Button btnMachineConfigSave;
        private Label lblPathInfo;
        private ComboBox cobMachineKonfigSel;

        /// <summary>
        /// Sets up logging, controls, paths, events and data before the form is shown. If the
        /// language database, user data or performance counter step fails, it returns early, and
        /// the camera is then never connected.
        /// </summary>
        public Main()
        {
            // Opened before InitializeComponent so that every later step can log.
            openNewLog();

            writeToLog("Programm started!");

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Must run before the language database is copied below, which uses this extended
            // path.
            if (!pelmevexVersion)
                pathLocalApplicationData += "\\X.Lite ProCap";
            else
                pathLocalApplicationData += "\\pelmevex OC29 Software";
            // Save and open dialogs both default to the .pcr recording extension, labelled with
            // the product name.
            this.SaveFile.DefaultExt = ".pcr";
            if (!pelmevexVersion)
                this.SaveFile.Filter = "X.Lite ProCap Aufnahme (*.pcr)|*.pcr|All files (*.*)|*.*";
            else
                this.SaveFile.Filter = "pelmevex OC29 Software Aufnahme (*.pcr)|*.pcr|All files (*.*)|*.*";
            openFileDialog.DefaultExt = ".pcr";
            if (!pelmevexVersion)
                openFileDialog.Filter = "X.Lite ProCap Aufnahme (*.pcr)|*.pcr|All files (*.*)|*.*";
            else
                openFileDialog.Filter = "pelmevex OC29 Software Aufnahme (*.pcr)|*.pcr|All files (*.*)|*.*";

            //Thread mit hoher Priorität ausstatten
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            //Multithreading-Events deklarieren
            evImageAvailable = new ManualResetEvent(false);
            // All events start unsignaled.
            evClosing = new ManualResetEvent(false);
            evAbspielenEnde = new ManualResetEvent(false);
            evLoeschen = new ManualResetEvent(false);
            evBildanzeigeEnde = new ManualResetEvent(false);
            evBRGetValue = new ManualResetEvent(false);

            // Userinfo-Fenster erzeugen
            frmUser = new frmUserInfo();

            // Logged before frmUser.Show, so the log shows events were created even if showing the
            // window fails.
            writeToLog("Events created!");

            //Fenster zunächst aus- und gleich wieder einblenden
            frmUser.Show();
            // Show creates the window and its handle once; Hide keeps it invisible until needed.
            frmUser.Hide();

            // Mouse wheel events of the whole form go to Form_MouseWheel.
            this.MouseWheel += new MouseEventHandler(Form_MouseWheel);
            stwTest = new System.Diagnostics.Stopwatch();

            writeToLog("Form 'UserInfo' created!");

            // Set here and cleared at the end of Form1_Load, bracketing the whole startup.
            bFlagStart = true;
            try
            {
                // On first run, the folder is created and SprachDatenbank.xml is copied from the
                // program folder. The overwrite argument is false, but the existence check means
                // File.Copy only runs when no copy exists, so user edits are kept.
                if (!Directory.Exists(pathLocalApplicationData))
                    Directory.CreateDirectory(pathLocalApplicationData);
                if (!File.Exists(pathLocalApplicationData + "\\SprachDatenbank.xml"))
                    File.Copy(Application.StartupPath + "\\SprachDatenbank.xml", pathLocalApplicationData + "\\SprachDatenbank.xml", false);
                xmldocSprache.Load(pathLocalApplicationData + "\\SprachDatenbank.xml");

                writeToLog("Language loaded successfully!");

            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to Load Language!" + ex.ToString());
                writeToLog("Failed to Load Language!");
                // Returning here skips user data, camera connection and the startup view. The form
                // still opens.
                return;
            }

            // Reads the user table. A false result ends construction without connecting the
            // camera. Main_FormClosing later calls UserDataReadWrite(false, true) to write the
            // data back.
            if (!UserDataReadWrite(true, false))//Lesen von Usertable 
                return;
            cobMachineConfigFill();
            try
            {

                perCnt1 = new System.Diagnostics.PerformanceCounter
                    ("Memory", "Available Bytes");

                writeToLog("Performance counter created successfully!");

            }
            catch (Exception ex)
            {
                // Message 36 comes from the loaded language texts, with the exception text
                // appended.
                StatusMessageShow(this.GetMessageString(36) + ex.ToString(), true, true);
                writeToLog("Failed to create Performance counter!");
                return;
            }

            // start camera connection process
            CamMainConnect();


            //Ansicht in Betriebsbereitschaft bzw. Automatik setzen
            AnsichtProgrammStart();

            if (pelmevexVersion)
            {
                // Only the pelmevex variant replaces the icon and logo, loading both files from
                // the program folder.
                this.Icon = new Icon(Application.StartupPath + "\\pelmevex.ico");
                picBoxLogo.Image = Image.FromFile(Application.StartupPath + "/pelmevexLogo.png");
            }
        }
        #endregion
    }
}
