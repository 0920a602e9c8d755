/*
 * Main window of a camera recording and playback program: it holds camera handles, worker threads,
 * reset events, large image buffers, PLC communication clients and every UI control as fields. The
 * constructor opens the log, builds the controls, creates the events and loads the language XML.
 * It then reads user data, fills the machine configuration list, creates a memory counter and
 * finally connects the cameras. If any of the language, user-data or counter steps fails, the
 * constructor returns early and the later steps never run. Form1_Load then fills the control
 * arrays, applies language and views, and clears bFlagStart. On closing, each running activity
 * gets its stop flag set and a bounded wait before the protocol connections are closed and user
 * data is written back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using xiApi.NET;
using Basler.Pylon;
using TwinCAT.Ads;
using Snap7;
using VALVINOR.AN.PviServices;
using AForge.Video.FFMPEG;

namespace CalteLor
{
    public partial class Main : System.Windows.Forms.Form 
    {
        #region Variablendeklaration

        Stopwatch stpwatchTest = new Stopwatch();

        //Create an Xml Document Objekt
        private const string sSalt = "SALT_PLACEHOLDER"; //Salt für die Verschlüsselung des Passwort

        private XmlDocument xmldoc = new XmlDocument();
        private XmlNode xmlRoot;

        /// <summary>
        /// Loaded in the constructor from SprachDatenbank.xml in the user's ApplicationData folder;
        /// if that load throws, the constructor stops there.
        /// </summary>
        private XmlDocument xmldocSprache = new XmlDocument();
        private XmlNode xmlRootSprache;

        private XmlDocument xmldocMachineConfig = new XmlDocument();
        private XmlNode root;
        private XmlNode node;

        private XmlNode rootMachine;
        private XmlNode nodeMachine;

        //Alle Variablen für Log File

        private const string sLogFilePath = "LogFile.txt";

        //Alle Variablen für camBasler Kamera
        private Camera camBasler;
        /// <summary>
        /// Working objects from the pylon library and System.Drawing for turning a grab result into
        /// a Bitmap: the converter, the locked bitmap data with its pointer, and a palette for
        /// indexed pixel formats.
        /// </summary>
        private IGrabResult grabResult;
        private PixelDataConverter converter;
        private BitmapData bmpData;
        private IntPtr ptrBmp;
        private ColorPalette palette;
        private Bitmap ImgIDSTemp;
        //Alle Variablen Threading und Events
        private Thread thAufnahme;
        private Thread thPlay;
        private Thread thRead;
        private Thread thSpeichern;
        /// <summary>
        /// All six events are created unsignalled in the constructor. evClosing is the one that
        /// Main_FormClosing resets and then waits on.
        /// </summary>
        private ManualResetEvent evImageAvailable;
        private ManualResetEvent evClosing;
        private ManualResetEvent evAbspielenEnde;
        private ManualResetEvent evLoeschen;
        private ManualResetEvent evBildanzeigeEnde;
        private ManualResetEvent evBRGetValue;
        /// <summary>
        /// Created in the constructor on the "Memory" category's "Available Bytes" counter. If
        /// creation throws, the constructor returns before the cameras are connected.
        /// </summary>
        private PerformanceCounter perCnt1;
        /// <summary>
        /// Created, shown and hidden again in the constructor, so it exists before any later code
        /// uses it.
        /// </summary>
        private frmUserInfo frmUser;
        //Alle Variablen-Deklarationen bzgl. xiapi Kamera
        private xiCam xiCam1;
        private uEye.Camera CamuEye;

        #region Variablendeklaration Common
        private int iCamParaWidthSteps;
        private int iCamParaHeightSteps;
        private int iCamParaFpsMax;
        private int iSubsamplingAkt;
        private int iCamFPS;
        private bool bFlagImAvailable = false;
        private bool bFlagIDS = false;
        private bool bFlagBasler = false;
        private bool bFlagximea = false;
        private bool bFlagBaumer = false;
        /// <summary>
        /// Six entries, one serial number string per slot.
        /// </summary>
        private string[] sCamSerialNum = new string[6];
        private RotateFlipType bRotate;
        private Bitmap safeImage;
        /// <summary>
        /// Allocated when the form is constructed with iImageBufferLength bytes, 5,000,000 bytes. A
        /// field initializer can only use a const here, so that constant must stay const.
        /// </summary>
        private byte[] imgArray = new byte[iImageBufferLength];
        #endregion

        #region Variablendeklaration Standard
        //Constanten für alle Puffer
        private const int iLengthSignalsBuffer = 200;           //scheint nicht ausgewertet zu werden
        private const int iLengthImageTimestampBuffer = 15;
        private const int iLengthRecordTimestampBuffer = 19;
        private const int iLengthRecName = 81;
        private const int iLengthHeader = 100;
        /// <summary>
        /// Sizes imgArray and the three parallel buffers ImgPuffer, sPufferBeschriftung and
        /// iPufferBildzuordnung. Changing it resizes all four at once.
        /// </summary>
        private const int iImageBufferLength = 5000000;

        //Bitmapsformat, wird ausgelesen und aus XML File, damit die Programmierung flexibel für andere Farbformate bleibt
        private PixelFormat PixFormat;                  //"Format8bppIndexed oder "Format24bppRgb"
        #endregion

        #region Variablendeklaration Flags
        private bool bFlagStopAufnahme;
        private bool bFlagAbspielenStop;
        private bool bFlagBildanzeigeEnde;
        private bool bFlagSpeichernExportAbbrechen;
        private bool bFlagAbspielenPause;
        /// <summary>
        /// Set true in the constructor and false as the last step of Form1_Load, so it is true only
        /// while the form is still being set up.
        /// </summary>
        private bool bFlagStart;
        private bool bFlagBildVor;
        private bool bFlagBildZurueck;
        private bool bFlagCamError;
        private bool bFlagAutomatik;
        private bool bFlagVergleichsansicht;
        private bool bFlagLoeschen;
        private bool bFlagDirektspeichern;
        private bool bFlagBlockEvent;
        private bool bFlagBlockMouse;
        private bool bFlagTriggerStop;
        private bool bFlagTriggerStart;
        private bool bFlagSignaleAufzeichnen;
        private bool bFlagROIChanged;
        private bool bFlagSettingChange;
        private bool bFlagImgChange;
        private int iImgWidthSetRec;
        private int iImgHeightSetRec;
        /// <summary>
        /// Four interfaces, matching the ids iDigital = 1, iADS = 2, iSiemSnap7 = 3 and iBR = 4
        /// below.
        /// </summary>
        private const int iAnzahlSchnittstellen = 4;
        private const int iAnzahlProtSignale = 3;
        #endregion

        #region Variablendeklaration Aufnahme Variablen
        /// <summary>
        /// Also used as the timeout in milliseconds for every evClosing.WaitOne in
        /// Main_FormClosing. With all four activities running, closing can wait up to 4 × 500 =
        /// 2000 ms.
        /// </summary>
        private const int iExposureMax = 500;
        private const int iAufnahmeSecondsMax = 60;
        private BufferedGraphicsContext buffContext;
        private BufferedGraphics buffGraph;

        private int irecWidthMax;
        private int irectHeightMax;
        /// <summary>
        /// Parallel arrays with one slot per buffer position: the frame, its label text and an int
        /// per frame. All three must be indexed together.
        /// </summary>
        private Bitmap[] ImgPuffer = new Bitmap[iImageBufferLength];
        private string[] sPufferBeschriftung = new string[iImageBufferLength];
        private int[] iPufferBildzuordnung = new int[iImageBufferLength];
        /// <summary>
        /// Numerically equal to iImageBufferLength, 5,000,000.
        /// </summary>
        private const int iPufferMaxConst = 5000000;
        private int iPufferEnde;
        private int iPufferZaehlerAufnahme;
        private int iPufferZaehlerDirektspeichern;
        private int iSpeichernutzungLimit;
        private int iDauerAufnahmems;
        private int iDauerAufnahmeFaktor;
        private int iDauerAufnStartWert;
        private Rectangle rectImgAnzeige = new Rectangle();
        private Rectangle rectImgGet = new Rectangle();
        private object[,] oProtokollVariablen = new object[14, 3];
        private object[,] oProtSignale = new object[4, 3];
        /// <summary>
        /// Interface ids starting at 1. bFlagSchnittstelleAktiv has five entries, one more than
        /// iAnzahlSchnittstellen, which leaves room to use the ids 1 to 4 directly as indices.
        /// </summary>
        private int iDigital = 1;
        private int iADS = 2;
        private int iSiemSnap7 = 3;
        private int iBR = 4;
        private bool[] bFlagSchnittstelleAktiv = new bool[5];
        /// <summary>
        /// Four entries for three signals (iAnzahlProtSignale). This matches txtProtokollSignal and
        /// txtProtokollBasisSignale, which Form1_Load builds with null at index 0 and controls at 1
        /// to 3.
        /// </summary>
        private string[] sProtSignale = new string[4];
        private string[] sProtBasisSignale = new string[4];
        private string sPathSlots;       
        private string sPathDirekt;
        #endregion

        #region Variablendeklaration ADS
        /// <summary>
        /// Four handle slots each for base and signal variables, sized like sProtSignale and
        /// sProtBasisSignale.
        /// </summary>
        private int[] hADSBasis = new int[4];
        private int[] hADSSignal = new int[4];
        /// <summary>
        /// TwinCAT ADS client; Main_FormClosing calls MainProtDisconnect before exit.
        /// </summary>
        private TcAdsClient ADSClient;		//TwinCAT communication object
        private AdsStream ADSStringStream;
        private BinaryReader ADSBinReader;
        private int iADSStringLen;
        private string sADSStringTemp;
        #endregion

        #region Variablendeclaration Siemens Snap7
        /// <summary>
        /// Snap7 client with a fixed 100-byte output buffer, a one-byte input buffer for bits and a
        /// 256-byte input buffer for signals.
        /// </summary>
        private S7Client SiemSnap7Client;
        private byte[] SiemBufferOut = new byte[100];
        private byte[] SiemBufferInBits = new byte[1];
        private byte[] SiemBufferInSignals = new byte[256];
        private int iSiemSnap7Area = 132;   //Merkerbereich FLAGS -> schreiben
        /// <summary>
        /// 1200 slots of long values, used as a ring as the existing comment says.
        /// </summary>
        private long[] iTimeToRead = new long[1200];   //Organisiert die Ringspeichertiefe für die Fertigungsrate
        private int iCnt = 0;
        #endregion

        #region Variablendeklaration BR
        private Service BRService;
        private Cpu BRCpu;
        private Module[] BRModule = new Module[14];
        private Task[] BRTask = new Task[7];
        private Variable[] BRVarBasis = new Variable[4];
        private Variable[] BRVarSignale = new Variable[4];
        #endregion

        #region Variablendeklaration Trigger
        private bool bTriggerStop = false;
        private bool bTriggerError = false;
        private int iTriggerAufnahmezaehler = 0;
        long iSpeicherbedarfAkt = 0;
        private int iTriggerDelay = 0;
        int iSettingWidth;                      
        int iSettingHeight;
        int iVerzögerung;
        string sBeschrTag;
        string sBeschrStunde;
        string sBeschrMinute;
        string sBeschrSekunde;
        string[] sProtBasisName;
        string[] sProtBasisIP;
        string[] sProtBasisStart;
        string[] sProtBasisStop;
        string[] sProtBasisReady;
        string[] sProtSignal1;
        string[] sProtSignal2;
        string[] sProtSignal3;
        string[] sProtSignalType1;
        string[] sProtSignalType2;
        string[] sProtSignalType3;
        string[] sProtTriggerDelay;
        string sProtSignals;
        #endregion

        #region Variablendeklaration Speichern Export
        private DirectoryInfo[] dirEB = new DirectoryInfo[5];
        private bool bFlagSpeichernExport = false;
        private FileInfo[] PCRFiles = new FileInfo[200];
        private FolderBrowserDialog FolderBrowse = new FolderBrowserDialog();
        private SaveFileDialog SaveFile = new SaveFileDialog();
        /// <summary>
        /// Five-slot arrays, the same width as trbEinzelschrittArray and cobSelectAufnahme: slot 0
        /// is the main view and slots 1 to 4 are the comparison views.
        /// </summary>
        private FileStream[] fsImageShow = new FileStream[5];
        private MemoryStream[] msImageShow = new MemoryStream[5];
        private bool[] bShowStream = new bool[5];
        private long[] fsImageLength = new long[5];
        private int iBlockSave = 0;
        private Font MainFont = new Font("Arial", 10);
        private Point pos = new Point(10, 10);
        private SaveFileDialog saveFileDialogVideo = new SaveFileDialog();
        private OpenFileDialog openFileDialog = new OpenFileDialog();
        /// <summary>
        /// AForge FFMPEG writer used for the AVI export that saveFileDialogVideo selects a path
        /// for.
        /// </summary>
        private VideoFileWriter writer = new VideoFileWriter();
        //Speicherpfad Video Export
        private string sVideoExportPfad;
        private bool[] bFlagAbspVerglAns = new bool[5];
        private bool[] bFlagLoadFromFileArray = new bool[5];
        /// <summary>
        /// Starts at 4, the four-view comparison according to the mapping in the existing comment.
        /// </summary>
        private int iAnzahlVergleichsansicht = 4; //0 - Vollansicht; 1 - Vergleichsansicht 2; 3 - Vergleichsansicht 3; 4 - Vergleichsansicht 4
        private Color backGroundColor = Color.FromArgb(193,204,210);
        #endregion


        #endregion

        #region Steuerelemente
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
        #endregion

        #region Main & Close
        /// <summary>
        /// Order matters here. The log comes first so every later step can be recorded. Controls
        /// must exist before the dialogs and events are configured, and the cameras are connected
        /// only after the language, user data and memory counter all succeed.
        /// </summary>
        public Main()
        {
            // Opened before InitializeComponent so that even control creation happens after
            // logging is available.
            openNewLog();
            writeToLog("Programm started!");
            InitializeComponent();
            // Save and open dialogs share the .pcr extension and the same filter, so recordings
            // saved with one can be picked with the other.
            SaveFile.DefaultExt = ".pcr";   //Dateiendung X-Lite ProCap Aufnahme
            SaveFile.Filter = "X.Lite ProCap Aufnahme (*.pcr)|*.pcr|All files (*.*)|*.*";

            openFileDialog.DefaultExt = ".pcr";   //Dateiendung X-Lite ProCap Aufnahme
            openFileDialog.Filter = "X.Lite ProCap Aufnahme (*.pcr)|*.pcr|All files (*.*)|*.*";


            // Raises the priority of the thread that runs the constructor, which is the UI thread.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            // Created unsignalled, so any WaitOne on them blocks until some code calls Set.
            evImageAvailable = new ManualResetEvent(false);
            evClosing = new ManualResetEvent(false);
            evAbspielenEnde = new ManualResetEvent(false);
            evLoeschen = new ManualResetEvent(false);
            evBildanzeigeEnde = new ManualResetEvent(false);
            evBRGetValue = new ManualResetEvent(false);
            frmUser = new frmUserInfo();
            writeToLog("Events created!");
            // Showing and immediately hiding the form makes Windows create its window while
            // keeping it invisible.
            frmUser.Show();
            frmUser.Hide();
            writeToLog("Form 'UserInfo' created!");
            //das Main-form kann jetzt empfangene Mouse-Wheel-messages anderer Controls abfangen...
            this.MouseWheel += new MouseEventHandler(Form_MouseWheel);
            // Assigned here rather than at its declaration; it is the Stopwatch in the region
            // further down.
            stwTest = new System.Diagnostics.Stopwatch();
            // Stays true until the end of Form1_Load.
            bFlagStart = true;
            //Load Language
            try
            {
                // Resolves to the roaming ApplicationData folder of the current user, with the
                // subfolder "X.Lite ProCap" added.
                string directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string myPath = directory + "\\X.Lite ProCap\\SprachDatenbank.xml";
                xmldocSprache.Load(myPath);
                writeToLog("Language loaded successfully!");
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to Load Language!" + e.ToString());
                writeToLog("Failed to Load Language!");
                // Returning here leaves user data, machine configuration, the memory counter and
                // the camera connection unset. Form1_Load still runs when the form is shown.
                return;
            }

            // First half of a pair: (true, false) here at start, and (false, true) in
            // Main_FormClosing at exit. A false result ends the constructor without connecting
            // cameras.
            if (UserDataReadWrite(true, false) == false) return;  //Nutzer aktualisieren Nutzerverzeichnis
            cobMachineConfigFill();
            try
            {
                // Reads free physical memory in bytes.
                perCnt1 = new PerformanceCounter("Memory", "Available Bytes");
                writeToLog("Performance counter created successfully!");
            }
            catch (Exception e)
            {
                // The message text comes from GetMessageString(36), followed by the exception
                // text.
                StatusMessageShow(GetMessageString(36) + e.ToString(), true, true);
                writeToLog("Failed to create Performance counter!");
                return;
            }

            // Reached only if the language, user data and counter steps all succeeded.
            CamMainConnect();
            AnsichtProgrammStart();
        }

        /// <summary>
        /// Closing Code for Application
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            //Die Events stoppen
            bFlagSpeichernExportAbbrechen = bFlagStopAufnahme = bTriggerStop = true;
            // Cleared alongside the stop flags, so no automatic step starts while the form closes.
            bFlagAutomatik = false;

            //Stoppe Aufnahme, wenn sie noch läuft
            if (statBarAufnahme.BackColor == Color.Green)
            {
                // A green status bar is the running indicator for recording; the three checks
                // below use the same test for playback and communication.
                bFlagStopAufnahme = true;
                // Resetting first stops a signal left over from earlier from ending the wait at
                // once. The wait is bounded by iExposureMax, 500 ms, so closing continues even if
                // nothing calls Set.
                evClosing.Reset();
                evClosing.WaitOne(iExposureMax);
            }

            //Stoppe Abspielen, wenn es noch läuft
            if (statBarAbspielen.BackColor == Color.Green)
            {
                bFlagAbspielenStop = true;
                evClosing.Reset();
                evClosing.WaitOne(iExposureMax);
            }

            // Save and export is detected by its flag instead of a status bar colour.
            if (bFlagSpeichernExport == true)
            {
                bFlagSpeichernExportAbbrechen = true;
                evClosing.Reset();
                evClosing.WaitOne(iExposureMax);
            }

            // Communication gets its stop flag, bTriggerStop, set again here.
            if (statBarKomm.BackColor == Color.Green)
            {
                bTriggerStop = true;
                evClosing.Reset();
                evClosing.WaitOne(iExposureMax);
            }
            
            
            // Runs only after every wait above has returned or timed out, so worker threads have
            // had their chance to stop before the connections close.
            MainProtDisconnect();
            // Writes user data back, mirroring the read in the constructor.
            UserDataReadWrite(false, true);   //Nutzeransicht aktualisieren
        }
        #endregion

        #region Component Object

        //acquisition thread
        bool bFlagReadSignals = false;

        #region Verschiedene Steuerelemente
        /// <summary>
        /// Arrays of controls filled in Form1_Load. Those with a null first entry are indexed from
        /// 1; trbEinzelschrittArray and cobSelectAufnahme use index 0 for the main view.
        /// </summary>
        PictureBox[] pbxVerglAns;
        TrackBar[] trbEinzelschrittArray;
        TextBox[] txtProtokollSignal;
        TextBox[] txtProtokollBasisSignale;
        ComboBox[] cobProtSignalType;
        RadioButton[] rdbAufnDauerEinh;
        ComboBox[] cobSelectAufnahme;
        #endregion

        #region Killing the Angle Signal
        /// <summary>
        /// Assigned in the constructor.
        /// </summary>
        Stopwatch stwTest;
        #endregion

        #endregion

        #region Programm ladenCode
        /// <summary>
        /// Runs after the constructor. It builds the control arrays that later code indexes, so
        /// those arrays are null until this handler has run.
        /// </summary>
        private void Form1_Load(object sender, System.EventArgs e)
        {
            //Fill Arrays with elements
            pbxVerglAns = new PictureBox[] { null, pbxVerglAns1, pbxVerglAns2, pbxVerglAns3, pbxVerglAns4 };
            // Index 0 is the main playback trackbar, and 1 to 4 are the comparison views, matching
            // pbxVerglAns slots 1 to 4.
            trbEinzelschrittArray = new TrackBar[] { trbEinzelschritt, trbEinzelschrittVerglAns1, trbEinzelschrittVerglAns2, trbEinzelschrittVerglAns3, trbEinzelschrittVerglAns4 };
            txtProtokollBasisSignale = new TextBox[] { null, txtProtokollStartNOL, txtProtokollReadyNOL, txtProtokollStopNOL };
            txtProtokollSignal = new TextBox[] { null, txtProtokollSignal1NOL, txtProtokollSignal2NOL, txtProtokollSignal3NOL };
            cobProtSignalType = new ComboBox[] { null, cobProtSignal1TypeNOL, cobProtSignal2TypeNOL, cobProtSignal3TypeNOL };
            rdbAufnDauerEinh = new RadioButton[] { null, rdbAufnDauerEinhms, rdbAufnDauerEinhs, rdbAufnDauerEinhmin, rdbAufnDauerEinhh };
            // Entries 1 to 4 are ms, s, min and h, and entry 0 is null. For this line to work,
            // iDauerAufnStartWert must hold 1 to 4 by this point.
            rdbAufnDauerEinh[iDauerAufnStartWert].Checked = true;
            // No null entry: index 0 is the main recording selector, and 1 to 4 belong to the
            // comparison views.
            cobSelectAufnahme = new ComboBox[] { cobSelAufnahmeMainNOL, cobSelAufnahmeVgl1NOL, cobSelAufnahmeVgl2NOL, cobSelAufnahmeVgl3NOL, cobSelAufnahmeVgl4NOL };
            // Language is applied first, then recording info for slot 0 is read, then the normal
            // and automatic views are set.
            SpracheLaden();
            GetAufnahmenInfo(0);
            SetAnsicht();
            SetAnsichtAutomatik();
            //Initialisierung Save Dialogfenster für Videoexport
            saveFileDialogVideo.Filter = "avi files (*.avi)|*.avi|All files (*.*)|*.*";
            // Starts in the "X.Lite ProCap" folder under the user's Documents (Personal) folder.
            saveFileDialogVideo.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\X.Lite ProCap";
            // FilterIndex is 1-based, so 2 preselects "All files (*.*)" rather than the avi
            // filter.
            saveFileDialogVideo.FilterIndex = 2;
            saveFileDialogVideo.RestoreDirectory = true;
            

            Control.CheckForIllegalCrossThreadCalls = false;
            // Raises the whole process to AboveNormal, on top of the UI thread priority set in the
            // constructor.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;

            // Chained assignment sets all five combo boxes to their first item, so each must
            // already contain at least one item.
            cobBildRateVidExp.SelectedIndex = cobVidQualitaet.SelectedIndex = cobTabSelect.SelectedIndex = cobProtokollAuswahlNOL.SelectedIndex = cobSelectTriggerMode.SelectedIndex = 0;
 
            // Marks the end of startup; from here on bFlagStart is false.
            bFlagStart = false;
        }
        #endregion
    }
}
