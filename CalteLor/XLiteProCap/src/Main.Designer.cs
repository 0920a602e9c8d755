using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CalteLor
{
    partial class Main
    {
        #region Windows Form Designer generated code
        /// <summary>
        /// Erzeugt die Steuerelemente des Hauptfensters. Die Bildanzeige (Live/Abspielen) zeichnet der Code direkt
        /// auf das Formular in rectImgAnzeige: die freie Fläche links oben, die panelVergleichsAnsicht in der
        /// Vergleichsansicht überdeckt (10,10 760x500). Die Texte setzt SpracheLaden aus SprachDatenbank.xml.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.picBoxLogo = new PictureBox();
            this.statusBarMain = new StatusStrip();
            this.statBarCamConnect = new ToolStripStatusLabel();
            this.statBarMessage = new ToolStripStatusLabel();
            this.statBarAbspielen = new ToolStripStatusLabel();
            this.statBarAufnahme = new ToolStripStatusLabel();
            this.statBarKomm = new ToolStripStatusLabel();
            this.progBar = new ToolStripProgressBar();
            this.lbltrbVerzoegerung = new Label();
            this.btnAufnahmeNOL = new Button();
            this.trbVerzoegerung = new TrackBar();
            this.grbAufnahme = new GroupBox();
            this.lblAufnDauerNOL = new Label();
            this.trbDauerAufnahme = new TrackBar();
            this.txtDauerAufnahmeNOL = new TextBox();
            this.rdbAufnahmeZeit = new RadioButton();
            this.btnSpeichern = new Button();
            this.rdbRingpuffer = new RadioButton();
            this.btnAufnahmeStopNOL = new Button();
            this.grbAbspielen = new GroupBox();
            this.trbEinzelschritt = new TrackBar();
            this.btnPlayStopNOL = new Button();
            this.btnBildVorNOL = new Button();
            this.btnBildZurueckNOL = new Button();
            this.grbProfiMode = new GroupBox();
            this.btnErwEinst = new Button();
            this.cobSelAufnahmeMainNOL = new ComboBox();
            this.btnKameraFreischalten = new Button();
            this.grbLadenSpeichern = new GroupBox();
            this.rdbProtokollTriggerNOL = new RadioButton();
            this.rdbDigitalTrigger = new RadioButton();
            this.rdbNoTrigger = new RadioButton();
            this.lblTriggerModus = new Label();
            this.lbltxtProtokollBasisDaten = new Label();
            this.txtProtokollBasisDatenNOL = new TextBox();
            this.chbSofortSpeichernEB = new CheckBox();
            this.btnLoeschen = new Button();
            this.grbLogo = new GroupBox();
            this.btnKommStart = new CheckBox();
            this.lblcobVidQualitaet = new Label();
            this.cobVidQualitaet = new ComboBox();
            this.btnVidExport = new Button();
            this.chbSofortSpeichernVid = new CheckBox();
            this.lbltxtProtokollStop = new Label();
            this.txtProtokollStopNOL = new TextBox();
            this.lbltxtProtokollReady = new Label();
            this.txtProtokollReadyNOL = new TextBox();
            this.lbltxtProtokollStart = new Label();
            this.txtProtokollStartNOL = new TextBox();
            this.lbltrbGain = new Label();
            this.lbltrbExposure = new Label();
            this.trbExposure = new TrackBar();
            this.txttrbExposureNOL = new TextBox();
            this.trbGain = new TrackBar();
            this.txttrbGainNOL = new TextBox();
            this.chbFarbbild = new CheckBox();
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.toolTip1 = new ToolTip(this.components);
            this.chbAbspielenStartNOL = new CheckBox();
            this.cobFPSNOL = new ComboBox();
            this.btnNachherLoeschenNOL = new Button();
            this.lblcobFPS = new Label();
            this.pcbIndAufnahme = new PictureBox();
            this.pcbIndAbspielen = new PictureBox();
            this.pcbIndSpeichern = new PictureBox();
            this.btnVorherLoeschenNOL = new Button();
            this.tabControl1 = new TabControl();
            this.tabpAufnahmeEinstellungenNOL = new TabPage();
            this.tabpGrundeinstellungenNOL = new TabPage();
            this.cobTabSelect = new ComboBox();
            this.btnVergleich = new Button();
            this.panelVergleichsAnsicht = new Panel();
            this.tlpVergleichsAnsicht = new TableLayoutPanel();
            this.grbVerglAns1 = new GroupBox();
            this.grbVerglAns4 = new GroupBox();
            this.cobSelAufnahmeVgl4NOL = new ComboBox();
            this.grbVerglAns3 = new GroupBox();
            this.trbEinzelschrittVerglAns3 = new TrackBar();
            this.cobSelAufnahmeVgl3NOL = new ComboBox();
            this.grbVerglAns2 = new GroupBox();
            this.trbEinzelschrittVerglAns2 = new TrackBar();
            this.cobSelAufnahmeVgl2NOL = new ComboBox();
            this.btnBildVorVerglAns = new Button();
            this.btnBildZVerglAns = new Button();
            this.lbltxtProtokollSignal2 = new Label();
            this.txtProtokollSignal2NOL = new TextBox();
            this.lbltxtProtokollSignal1 = new Label();
            this.txtProtokollSignal1NOL = new TextBox();
            this.lbltxtProtokollSignal3 = new Label();
            this.txtProtokollSignal3NOL = new TextBox();
            this.cobProtSignal3TypeNOL = new ComboBox();
            this.cobProtSignal2TypeNOL = new ComboBox();
            this.cobProtSignal1TypeNOL = new ComboBox();
            this.lblIndikateFPS = new Label();
            this.chbBeschriften = new CheckBox();
            this.lblcobBildRateVidExp = new Label();
            this.cobBildRateVidExp = new ComboBox();
            this.tabpZusatzfeaturesNOL = new TabPage();
            this.lbltxtAufnName = new Label();
            this.txtAufnName = new TextBox();
            this.pbxVerglAns4 = new PictureBox();
            this.pbxVerglAns3 = new PictureBox();
            this.pbxVerglAns2 = new PictureBox();
            this.pbxVerglAns1 = new PictureBox();
            this.cobSelAufnahmeVgl1NOL = new ComboBox();
            this.trbEinzelschrittVerglAns1 = new TrackBar();
            this.cobDrehenSelNOL = new ComboBox();
            this.panAufnDetail1 = new Panel();
            this.panAufnDetail2 = new Panel();
            this.lbltrbImgWidthBeschr = new Label();
            this.lbltrbImgHeightBeschr = new Label();
            this.trbImgWidth = new TrackBar();
            this.trbImgHeight = new TrackBar();
            this.lbltrbImgHeightWertNOL = new Label();
            this.lbltrbImgWidthWertNOL = new Label();
            this.lblFPSAnzeige = new Label();
            this.lblcobDrehenSel = new Label();
            this.chbMaxAnsicht = new CheckBox();
            this.lblcobDownsample = new Label();
            this.cobDownsampleNOL = new ComboBox();
            this.panADS = new Panel();
            this.panAutomatikControls = new Panel();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.tableLayoutPanel4 = new TableLayoutPanel();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.tableLayoutPanel3 = new TableLayoutPanel();
            this.trbEinzelschrittVerglAns4 = new TrackBar();
            this.txtSpeicherNutzungLimitNOL = new TextBox();
            this.lbltxtSpeicherNutzungLimit = new Label();
            this.cobProtokollAuswahlNOL = new ComboBox();
            this.btnCamReset = new Button();
            this.panVerzAnsichtMax = new Panel();
            this.rdbAufnDetail2NOL = new RadioButton();
            this.rdbAufnDetail1NOL = new RadioButton();
            this.lblAufnahmeparameterSeite = new Label();
            this.panel1 = new Panel();
            this.btnAufnDauerEinheitChangeNOL = new Button();
            this.panAufnDauerEinheit = new Panel();
            this.rdbAufnDauerEinhh = new RadioButton();
            this.rdbAufnDauerEinhmin = new RadioButton();
            this.rdbAufnDauerEinhms = new RadioButton();
            this.rdbAufnDauerEinhs = new RadioButton();
            this.panAufnDauer = new Panel();
            this.cobSprachumschaltungNOL = new ComboBox();
            this.btnDirektspeichernAktiv = new Button();
            this.txtcobSprachumschaltungBeschr = new Label();
            this.lblindikatorDirektspeichern = new Label();
            this.panAufnSlots = new Panel();
            this.btnAufnSlotsChangeNOL = new Button();
            this.panAufnSlotsEinst = new Panel();
            this.txtPathSlotsNOL = new TextBox();
            this.lbltxtPathSlots = new Label();
            this.chbSlotsDeaktivieren = new CheckBox();
            this.rdbPathSlotsIndividual = new RadioButton();
            this.rdbPathSlotsStandard = new RadioButton();
            this.btnPathSlotsChange = new Button();
            this.pcbBeschrSlow = new PictureBox();
            this.pcbBeschrFast = new PictureBox();
            this.btnMigrieren = new Button();
            this.tabpMigrationNOL = new TabPage();
            this.txttrbVerzoegerungNOL = new TextBox();
            this.cobSelectTriggerMode = new ComboBox();
            this.txtTriggerDelay = new TextBox();
            this.lblBeschrTriggerDelay = new Label();
            this.trbTriggerDelay = new TrackBar();
            this.btnMachineConfigSave = new Button();
            this.lblPathInfo = new Label();
            this.cobMachineKonfigSel = new ComboBox();
            this.SuspendLayout();
            //
            // statusBarMain
            //
            this.statusBarMain.Items.AddRange(new ToolStripItem[] {
                this.statBarCamConnect, this.statBarMessage, this.statBarAbspielen, this.statBarAufnahme, this.statBarKomm, this.progBar});
            this.statusBarMain.Name = "statusBarMain";
            this.statBarCamConnect.Name = "statBarCamConnect";
            this.statBarCamConnect.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.statBarMessage.Name = "statBarMessage";
            this.statBarMessage.Spring = true;
            this.statBarMessage.TextAlign = ContentAlignment.MiddleLeft;
            this.statBarAbspielen.Name = "statBarAbspielen";
            this.statBarAbspielen.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.statBarAufnahme.Name = "statBarAufnahme";
            this.statBarAufnahme.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.statBarKomm.Name = "statBarKomm";
            this.statBarKomm.BorderSides = ToolStripStatusLabelBorderSides.All;
            this.progBar.Name = "progBar";
            this.progBar.Size = new Size(150, 16);
            //
            // Vergleichsansicht (über der Bildanzeige, nur in der Vergleichsansicht sichtbar)
            //
            this.panelVergleichsAnsicht.Location = new Point(10, 10);
            this.panelVergleichsAnsicht.Size = new Size(760, 500);
            this.panelVergleichsAnsicht.Name = "panelVergleichsAnsicht";
            this.panelVergleichsAnsicht.Visible = false;
            this.panelVergleichsAnsicht.Controls.Add(this.tlpVergleichsAnsicht);
            this.tlpVergleichsAnsicht.Dock = DockStyle.Fill;
            this.tlpVergleichsAnsicht.Name = "tlpVergleichsAnsicht";
            this.tlpVergleichsAnsicht.ColumnCount = 2;
            this.tlpVergleichsAnsicht.RowCount = 2;
            this.tlpVergleichsAnsicht.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tlpVergleichsAnsicht.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tlpVergleichsAnsicht.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tlpVergleichsAnsicht.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tlpVergleichsAnsicht.Controls.Add(this.grbVerglAns1, 0, 0);
            this.tlpVergleichsAnsicht.Controls.Add(this.grbVerglAns2, 1, 0);
            this.tlpVergleichsAnsicht.Controls.Add(this.grbVerglAns3, 0, 1);
            this.tlpVergleichsAnsicht.Controls.Add(this.grbVerglAns4, 1, 1);
            //
            // grbVerglAns1
            //
            this.grbVerglAns1.Dock = DockStyle.Fill;
            this.grbVerglAns1.Name = "grbVerglAns1";
            this.grbVerglAns1.Text = "1";
            this.grbVerglAns1.Controls.Add(this.pbxVerglAns1);
            this.grbVerglAns1.Controls.Add(this.cobSelAufnahmeVgl1NOL);
            this.grbVerglAns1.Controls.Add(this.trbEinzelschrittVerglAns1);
            this.pbxVerglAns1.Location = new Point(6, 16);
            this.pbxVerglAns1.Size = new Size(362, 176);
            this.pbxVerglAns1.Name = "pbxVerglAns1";
            this.pbxVerglAns1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbxVerglAns1.BorderStyle = BorderStyle.FixedSingle;
            this.cobSelAufnahmeVgl1NOL.Location = new Point(6, 200);
            this.cobSelAufnahmeVgl1NOL.Size = new Size(362, 21);
            this.cobSelAufnahmeVgl1NOL.Name = "cobSelAufnahmeVgl1NOL";
            this.cobSelAufnahmeVgl1NOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobSelAufnahmeVgl1NOL.SelectedIndexChanged += new System.EventHandler(this.cobSelAufnahmeVgl1_SelectedIndexChanged);
            this.trbEinzelschrittVerglAns1.Location = new Point(6, 194);
            this.trbEinzelschrittVerglAns1.Size = new Size(362, 45);
            this.trbEinzelschrittVerglAns1.Name = "trbEinzelschrittVerglAns1";
            this.trbEinzelschrittVerglAns1.Minimum = 1;
            this.trbEinzelschrittVerglAns1.Visible = false;
            //
            // grbVerglAns2
            //
            this.grbVerglAns2.Dock = DockStyle.Fill;
            this.grbVerglAns2.Name = "grbVerglAns2";
            this.grbVerglAns2.Text = "2";
            this.grbVerglAns2.Controls.Add(this.pbxVerglAns2);
            this.grbVerglAns2.Controls.Add(this.cobSelAufnahmeVgl2NOL);
            this.grbVerglAns2.Controls.Add(this.trbEinzelschrittVerglAns2);
            this.pbxVerglAns2.Location = new Point(6, 16);
            this.pbxVerglAns2.Size = new Size(362, 176);
            this.pbxVerglAns2.Name = "pbxVerglAns2";
            this.pbxVerglAns2.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbxVerglAns2.BorderStyle = BorderStyle.FixedSingle;
            this.cobSelAufnahmeVgl2NOL.Location = new Point(6, 200);
            this.cobSelAufnahmeVgl2NOL.Size = new Size(362, 21);
            this.cobSelAufnahmeVgl2NOL.Name = "cobSelAufnahmeVgl2NOL";
            this.cobSelAufnahmeVgl2NOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobSelAufnahmeVgl2NOL.SelectedIndexChanged += new System.EventHandler(this.cobSelAufnahmeVgl2_SelectedIndexChanged);
            this.trbEinzelschrittVerglAns2.Location = new Point(6, 194);
            this.trbEinzelschrittVerglAns2.Size = new Size(362, 45);
            this.trbEinzelschrittVerglAns2.Name = "trbEinzelschrittVerglAns2";
            this.trbEinzelschrittVerglAns2.Minimum = 1;
            this.trbEinzelschrittVerglAns2.Visible = false;
            //
            // grbVerglAns3
            //
            this.grbVerglAns3.Dock = DockStyle.Fill;
            this.grbVerglAns3.Name = "grbVerglAns3";
            this.grbVerglAns3.Text = "3";
            this.grbVerglAns3.Controls.Add(this.pbxVerglAns3);
            this.grbVerglAns3.Controls.Add(this.cobSelAufnahmeVgl3NOL);
            this.grbVerglAns3.Controls.Add(this.trbEinzelschrittVerglAns3);
            this.pbxVerglAns3.Location = new Point(6, 16);
            this.pbxVerglAns3.Size = new Size(362, 176);
            this.pbxVerglAns3.Name = "pbxVerglAns3";
            this.pbxVerglAns3.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbxVerglAns3.BorderStyle = BorderStyle.FixedSingle;
            this.cobSelAufnahmeVgl3NOL.Location = new Point(6, 200);
            this.cobSelAufnahmeVgl3NOL.Size = new Size(362, 21);
            this.cobSelAufnahmeVgl3NOL.Name = "cobSelAufnahmeVgl3NOL";
            this.cobSelAufnahmeVgl3NOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobSelAufnahmeVgl3NOL.SelectedIndexChanged += new System.EventHandler(this.cobSelAufnahmeVgl3_SelectedIndexChanged);
            this.trbEinzelschrittVerglAns3.Location = new Point(6, 194);
            this.trbEinzelschrittVerglAns3.Size = new Size(362, 45);
            this.trbEinzelschrittVerglAns3.Name = "trbEinzelschrittVerglAns3";
            this.trbEinzelschrittVerglAns3.Minimum = 1;
            this.trbEinzelschrittVerglAns3.Visible = false;
            //
            // grbVerglAns4
            //
            this.grbVerglAns4.Dock = DockStyle.Fill;
            this.grbVerglAns4.Name = "grbVerglAns4";
            this.grbVerglAns4.Text = "4";
            this.grbVerglAns4.Controls.Add(this.pbxVerglAns4);
            this.grbVerglAns4.Controls.Add(this.cobSelAufnahmeVgl4NOL);
            this.grbVerglAns4.Controls.Add(this.trbEinzelschrittVerglAns4);
            this.pbxVerglAns4.Location = new Point(6, 16);
            this.pbxVerglAns4.Size = new Size(362, 176);
            this.pbxVerglAns4.Name = "pbxVerglAns4";
            this.pbxVerglAns4.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbxVerglAns4.BorderStyle = BorderStyle.FixedSingle;
            this.cobSelAufnahmeVgl4NOL.Location = new Point(6, 200);
            this.cobSelAufnahmeVgl4NOL.Size = new Size(362, 21);
            this.cobSelAufnahmeVgl4NOL.Name = "cobSelAufnahmeVgl4NOL";
            this.cobSelAufnahmeVgl4NOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobSelAufnahmeVgl4NOL.SelectedIndexChanged += new System.EventHandler(this.cobSelAufnahmeVgl4_SelectedIndexChanged);
            this.trbEinzelschrittVerglAns4.Location = new Point(6, 194);
            this.trbEinzelschrittVerglAns4.Size = new Size(362, 45);
            this.trbEinzelschrittVerglAns4.Name = "trbEinzelschrittVerglAns4";
            this.trbEinzelschrittVerglAns4.Minimum = 1;
            this.trbEinzelschrittVerglAns4.Visible = false;
            //
            // Einzelschritt unter der Bildanzeige
            //
            this.trbEinzelschritt.Location = new Point(10, 515);
            this.trbEinzelschritt.Size = new Size(760, 45);
            this.trbEinzelschritt.Name = "trbEinzelschritt";
            this.trbEinzelschritt.Minimum = 1;
            this.trbEinzelschritt.Visible = false;
            this.trbEinzelschritt.MouseDown += new MouseEventHandler(this.trbEinzelschritt_MouseDown);
            this.trbEinzelschritt.MouseUp += new MouseEventHandler(this.trbEinzelschritt_MouseUp);
            this.trbEinzelschritt.VisibleChanged += new System.EventHandler(this.trbEinzelschritt_VisibleChanged);
            this.btnBildZurueckNOL.Location = new Point(10, 560);
            this.btnBildZurueckNOL.Size = new Size(90, 28);
            this.btnBildZurueckNOL.Name = "btnBildZurueckNOL";
            this.btnBildZurueckNOL.Text = "<";
            this.btnBildZurueckNOL.Visible = false;
            this.btnBildZurueckNOL.Click += new System.EventHandler(this.btnBildZurueck_Click);
            this.btnBildVorNOL.Location = new Point(105, 560);
            this.btnBildVorNOL.Size = new Size(90, 28);
            this.btnBildVorNOL.Name = "btnBildVorNOL";
            this.btnBildVorNOL.Text = ">";
            this.btnBildVorNOL.Visible = false;
            this.btnBildVorNOL.Click += new System.EventHandler(this.btnBildVor_Click);
            this.btnBildZVerglAns.Location = new Point(200, 560);
            this.btnBildZVerglAns.Size = new Size(90, 28);
            this.btnBildZVerglAns.Name = "btnBildZVerglAns";
            this.btnBildZVerglAns.Text = "<";
            this.btnBildZVerglAns.Visible = false;
            this.btnBildZVerglAns.Click += new System.EventHandler(this.btnBildZVerglAns_Click);
            this.btnBildVorVerglAns.Location = new Point(295, 560);
            this.btnBildVorVerglAns.Size = new Size(90, 28);
            this.btnBildVorVerglAns.Name = "btnBildVorVerglAns";
            this.btnBildVorVerglAns.Text = ">";
            this.btnBildVorVerglAns.Visible = false;
            this.btnBildVorVerglAns.Click += new System.EventHandler(this.btnBildVorVerglAns_Click_1);
            this.btnVorherLoeschenNOL.Location = new Point(475, 560);
            this.btnVorherLoeschenNOL.Size = new Size(145, 28);
            this.btnVorherLoeschenNOL.Name = "btnVorherLoeschenNOL";
            this.btnVorherLoeschenNOL.Text = "|<< X";
            this.btnVorherLoeschenNOL.Visible = false;
            this.btnVorherLoeschenNOL.Click += new System.EventHandler(this.btnVorherLoeschen_Click);
            this.btnNachherLoeschenNOL.Location = new Point(625, 560);
            this.btnNachherLoeschenNOL.Size = new Size(145, 28);
            this.btnNachherLoeschenNOL.Name = "btnNachherLoeschenNOL";
            this.btnNachherLoeschenNOL.Text = "X >>|";
            this.btnNachherLoeschenNOL.Visible = false;
            this.btnNachherLoeschenNOL.Click += new System.EventHandler(this.btnNachherLoeschen_Click);
            //
            // grbAufnahme
            //
            this.grbAufnahme.Location = new Point(10, 595);
            this.grbAufnahme.Size = new Size(370, 240);
            this.grbAufnahme.Name = "grbAufnahme";
            this.grbAufnahme.Controls.AddRange(new Control[] {
                this.btnAufnahmeNOL, this.btnAufnahmeStopNOL, this.pcbIndAufnahme, this.lblFPSAnzeige, this.rdbAufnahmeZeit, this.rdbRingpuffer,
                this.panAufnDauer, this.panAufnDauerEinheit, this.btnAufnDauerEinheitChangeNOL, this.lbltxtAufnName, this.txtAufnName,
                this.btnDirektspeichernAktiv, this.lblindikatorDirektspeichern, this.lblPathInfo});
            this.btnAufnahmeNOL.Location = new Point(10, 20);
            this.btnAufnahmeNOL.Size = new Size(100, 32);
            this.btnAufnahmeNOL.Name = "btnAufnahmeNOL";
            this.btnAufnahmeNOL.Text = "REC";
            this.btnAufnahmeNOL.ForeColor = Color.Red;
            this.btnAufnahmeNOL.Click += new System.EventHandler(this.btnLive_Click);
            this.btnAufnahmeStopNOL.Location = new Point(115, 20);
            this.btnAufnahmeStopNOL.Size = new Size(100, 32);
            this.btnAufnahmeStopNOL.Name = "btnAufnahmeStopNOL";
            this.btnAufnahmeStopNOL.Text = "STOP";
            this.btnAufnahmeStopNOL.Click += new System.EventHandler(this.stopButton_Click);
            this.pcbIndAufnahme.Location = new Point(222, 24);
            this.pcbIndAufnahme.Size = new Size(24, 24);
            this.pcbIndAufnahme.Name = "pcbIndAufnahme";
            this.pcbIndAufnahme.BackColor = Color.Red;
            this.pcbIndAufnahme.Visible = false;
            this.lblFPSAnzeige.Location = new Point(252, 28);
            this.lblFPSAnzeige.Size = new Size(110, 18);
            this.lblFPSAnzeige.Name = "lblFPSAnzeige";
            this.rdbAufnahmeZeit.Location = new Point(10, 58);
            this.rdbAufnahmeZeit.Size = new Size(160, 22);
            this.rdbAufnahmeZeit.Name = "rdbAufnahmeZeit";
            this.rdbAufnahmeZeit.Checked = true;
            this.rdbRingpuffer.Location = new Point(175, 58);
            this.rdbRingpuffer.Size = new Size(185, 22);
            this.rdbRingpuffer.Name = "rdbRingpuffer";
            //
            // panAufnDauer / panAufnDauerEinheit (umgeschaltet mit btnAufnDauerEinheitChangeNOL)
            //
            this.panAufnDauer.Location = new Point(10, 82);
            this.panAufnDauer.Size = new Size(300, 62);
            this.panAufnDauer.Name = "panAufnDauer";
            this.panAufnDauer.Controls.AddRange(new Control[] { this.lblAufnDauerNOL, this.trbDauerAufnahme, this.txtDauerAufnahmeNOL });
            this.lblAufnDauerNOL.Location = new Point(0, 0);
            this.lblAufnDauerNOL.Size = new Size(300, 18);
            this.lblAufnDauerNOL.Name = "lblAufnDauerNOL";
            this.trbDauerAufnahme.Location = new Point(0, 18);
            this.trbDauerAufnahme.Size = new Size(235, 45);
            this.trbDauerAufnahme.Name = "trbDauerAufnahme";
            this.trbDauerAufnahme.TickStyle = TickStyle.None;
            this.trbDauerAufnahme.Scroll += new System.EventHandler(this.trbDauerAufnahme_Scroll);
            this.txtDauerAufnahmeNOL.Location = new Point(240, 22);
            this.txtDauerAufnahmeNOL.Size = new Size(60, 20);
            this.txtDauerAufnahmeNOL.Name = "txtDauerAufnahmeNOL";
            this.txtDauerAufnahmeNOL.Enter += new System.EventHandler(this.txtAufnAbspEnter);
            this.txtDauerAufnahmeNOL.KeyPress += new KeyPressEventHandler(this.txtDauerAufnahme_KeyPress);
            this.txtDauerAufnahmeNOL.Leave += new System.EventHandler(this.txtDauerAufnahme_Leave);
            this.panAufnDauerEinheit.Location = new Point(10, 82);
            this.panAufnDauerEinheit.Size = new Size(300, 62);
            this.panAufnDauerEinheit.Name = "panAufnDauerEinheit";
            this.panAufnDauerEinheit.Visible = false;
            this.panAufnDauerEinheit.Controls.AddRange(new Control[] { this.rdbAufnDauerEinhms, this.rdbAufnDauerEinhs, this.rdbAufnDauerEinhmin, this.rdbAufnDauerEinhh });
            this.rdbAufnDauerEinhms.Location = new Point(0, 20);
            this.rdbAufnDauerEinhms.Size = new Size(65, 22);
            this.rdbAufnDauerEinhms.Name = "rdbAufnDauerEinhms";
            this.rdbAufnDauerEinhms.Text = "ms";
            this.rdbAufnDauerEinhms.CheckedChanged += new System.EventHandler(this.rdbAufnDauerEinh_CheckedChanged);
            this.rdbAufnDauerEinhs.Location = new Point(70, 20);
            this.rdbAufnDauerEinhs.Size = new Size(65, 22);
            this.rdbAufnDauerEinhs.Name = "rdbAufnDauerEinhs";
            this.rdbAufnDauerEinhs.Text = "s";
            this.rdbAufnDauerEinhs.CheckedChanged += new System.EventHandler(this.rdbAufnDauerEinh_CheckedChanged);
            this.rdbAufnDauerEinhmin.Location = new Point(140, 20);
            this.rdbAufnDauerEinhmin.Size = new Size(65, 22);
            this.rdbAufnDauerEinhmin.Name = "rdbAufnDauerEinhmin";
            this.rdbAufnDauerEinhmin.Text = "min";
            this.rdbAufnDauerEinhmin.CheckedChanged += new System.EventHandler(this.rdbAufnDauerEinh_CheckedChanged);
            this.rdbAufnDauerEinhh.Location = new Point(210, 20);
            this.rdbAufnDauerEinhh.Size = new Size(65, 22);
            this.rdbAufnDauerEinhh.Name = "rdbAufnDauerEinhh";
            this.rdbAufnDauerEinhh.Text = "h";
            this.rdbAufnDauerEinhh.CheckedChanged += new System.EventHandler(this.rdbAufnDauerEinh_CheckedChanged);
            this.btnAufnDauerEinheitChangeNOL.Location = new Point(315, 100);
            this.btnAufnDauerEinheitChangeNOL.Size = new Size(45, 26);
            this.btnAufnDauerEinheitChangeNOL.Name = "btnAufnDauerEinheitChangeNOL";
            this.btnAufnDauerEinheitChangeNOL.Text = "...";
            this.btnAufnDauerEinheitChangeNOL.Click += new System.EventHandler(this.btnAufnDauerEinheitChange_Click);
            this.lbltxtAufnName.Location = new Point(10, 150);
            this.lbltxtAufnName.Size = new Size(70, 18);
            this.lbltxtAufnName.Name = "lbltxtAufnName";
            this.txtAufnName.Location = new Point(85, 147);
            this.txtAufnName.Size = new Size(275, 20);
            this.txtAufnName.Name = "txtAufnName";
            this.btnDirektspeichernAktiv.Location = new Point(10, 174);
            this.btnDirektspeichernAktiv.Size = new Size(170, 28);
            this.btnDirektspeichernAktiv.Name = "btnDirektspeichernAktiv";
            this.btnDirektspeichernAktiv.Click += new System.EventHandler(this.btnDirektspeichernAktiv_Click);
            this.lblindikatorDirektspeichern.Location = new Point(185, 180);
            this.lblindikatorDirektspeichern.Size = new Size(175, 18);
            this.lblindikatorDirektspeichern.Name = "lblindikatorDirektspeichern";
            this.lblindikatorDirektspeichern.ForeColor = Color.Red;
            this.lblindikatorDirektspeichern.Visible = false;
            this.lblPathInfo.Location = new Point(10, 204);
            this.lblPathInfo.Size = new Size(350, 32);
            this.lblPathInfo.Name = "lblPathInfo";
            this.lblPathInfo.Visible = false;
            //
            // grbAbspielen
            //
            this.grbAbspielen.Location = new Point(390, 595);
            this.grbAbspielen.Size = new Size(380, 240);
            this.grbAbspielen.Name = "grbAbspielen";
            this.grbAbspielen.Controls.AddRange(new Control[] {
                this.cobSelAufnahmeMainNOL, this.chbAbspielenStartNOL, this.btnPlayStopNOL, this.pcbIndAbspielen, this.btnVergleich, this.panVerzAnsichtMax});
            this.cobSelAufnahmeMainNOL.Location = new Point(10, 20);
            this.cobSelAufnahmeMainNOL.Size = new Size(360, 21);
            this.cobSelAufnahmeMainNOL.Name = "cobSelAufnahmeMainNOL";
            this.cobSelAufnahmeMainNOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobSelAufnahmeMainNOL.SelectedIndexChanged += new System.EventHandler(this.cobSelAufnahmeMain_SelectedIndexChanged);
            this.chbAbspielenStartNOL.Location = new Point(10, 48);
            this.chbAbspielenStartNOL.Size = new Size(56, 48);
            this.chbAbspielenStartNOL.Name = "chbAbspielenStartNOL";
            this.chbAbspielenStartNOL.Appearance = Appearance.Button;
            this.chbAbspielenStartNOL.BackgroundImageLayout = ImageLayout.Zoom;
            this.chbAbspielenStartNOL.Text = "> / ||";
            this.chbAbspielenStartNOL.TextAlign = ContentAlignment.MiddleCenter;
            this.chbAbspielenStartNOL.CheckedChanged += new System.EventHandler(this.chbAbspielenStart_CheckedChanged);
            this.btnPlayStopNOL.Location = new Point(72, 48);
            this.btnPlayStopNOL.Size = new Size(56, 48);
            this.btnPlayStopNOL.Name = "btnPlayStopNOL";
            this.btnPlayStopNOL.Text = "[ ]";
            this.btnPlayStopNOL.Click += new System.EventHandler(this.btnPlayStop_Click);
            this.pcbIndAbspielen.Location = new Point(134, 60);
            this.pcbIndAbspielen.Size = new Size(24, 24);
            this.pcbIndAbspielen.Name = "pcbIndAbspielen";
            this.pcbIndAbspielen.BackColor = Color.Green;
            this.pcbIndAbspielen.Visible = false;
            this.btnVergleich.Location = new Point(165, 56);
            this.btnVergleich.Size = new Size(205, 32);
            this.btnVergleich.Name = "btnVergleich";
            this.btnVergleich.Click += new System.EventHandler(this.btnVergleich_Click);
            //
            // panVerzAnsichtMax: Verzögerung (negativer Bereich: Value = -Verzögerung in ms) und maximale Ansicht
            //
            this.panVerzAnsichtMax.Location = new Point(10, 102);
            this.panVerzAnsichtMax.Size = new Size(360, 95);
            this.panVerzAnsichtMax.Name = "panVerzAnsichtMax";
            this.panVerzAnsichtMax.Controls.AddRange(new Control[] {
                this.lbltrbVerzoegerung, this.pcbBeschrSlow, this.trbVerzoegerung, this.pcbBeschrFast, this.txttrbVerzoegerungNOL, this.chbMaxAnsicht});
            this.lbltrbVerzoegerung.Location = new Point(0, 0);
            this.lbltrbVerzoegerung.Size = new Size(290, 18);
            this.lbltrbVerzoegerung.Name = "lbltrbVerzoegerung";
            this.pcbBeschrSlow.Location = new Point(0, 24);
            this.pcbBeschrSlow.Size = new Size(24, 24);
            this.pcbBeschrSlow.Name = "pcbBeschrSlow";
            this.trbVerzoegerung.Location = new Point(26, 20);
            this.trbVerzoegerung.Size = new Size(240, 45);
            this.trbVerzoegerung.Name = "trbVerzoegerung";
            this.trbVerzoegerung.Minimum = -1000;
            this.trbVerzoegerung.Maximum = 0;
            this.trbVerzoegerung.Value = -15;
            this.trbVerzoegerung.TickFrequency = 100;
            this.trbVerzoegerung.LargeChange = 50;
            this.trbVerzoegerung.Scroll += new System.EventHandler(this.Verzögerung_Scroll);
            this.pcbBeschrFast.Location = new Point(268, 24);
            this.pcbBeschrFast.Size = new Size(24, 24);
            this.pcbBeschrFast.Name = "pcbBeschrFast";
            this.txttrbVerzoegerungNOL.Location = new Point(296, 24);
            this.txttrbVerzoegerungNOL.Size = new Size(60, 20);
            this.txttrbVerzoegerungNOL.Name = "txttrbVerzoegerungNOL";
            this.txttrbVerzoegerungNOL.Enter += new System.EventHandler(this.txtAufnAbspEnter);
            this.txttrbVerzoegerungNOL.KeyPress += new KeyPressEventHandler(this.txtVerzoegerung_KeyPress);
            this.txttrbVerzoegerungNOL.Leave += new System.EventHandler(this.txtVerzoegerung_Leave);
            this.chbMaxAnsicht.Location = new Point(0, 68);
            this.chbMaxAnsicht.Size = new Size(290, 22);
            this.chbMaxAnsicht.Name = "chbMaxAnsicht";
            this.chbMaxAnsicht.CheckedChanged += new System.EventHandler(this.chbMaxAnsicht_CheckedChanged);
            //
            // grbLogo
            //
            this.grbLogo.Location = new Point(780, 5);
            this.grbLogo.Size = new Size(490, 75);
            this.grbLogo.Name = "grbLogo";
            this.grbLogo.Controls.AddRange(new Control[] { this.picBoxLogo, this.btnErwEinst, this.cobTabSelect });
            this.picBoxLogo.Location = new Point(8, 14);
            this.picBoxLogo.Size = new Size(200, 55);
            this.picBoxLogo.Name = "picBoxLogo";
            this.picBoxLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.btnErwEinst.Location = new Point(220, 14);
            this.btnErwEinst.Size = new Size(260, 26);
            this.btnErwEinst.Name = "btnErwEinst";
            this.btnErwEinst.Click += new System.EventHandler(this.btnProfiMode_Click);
            this.cobTabSelect.Location = new Point(220, 45);
            this.cobTabSelect.Size = new Size(260, 21);
            this.cobTabSelect.Name = "cobTabSelect";
            this.cobTabSelect.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobTabSelect.Items.AddRange(new object[] { "-" });
            //
            // grbLadenSpeichern
            //
            this.grbLadenSpeichern.Location = new Point(780, 85);
            this.grbLadenSpeichern.Size = new Size(490, 250);
            this.grbLadenSpeichern.Name = "grbLadenSpeichern";
            this.grbLadenSpeichern.Controls.AddRange(new Control[] {
                this.panAufnSlots, this.panAufnSlotsEinst, this.btnAufnSlotsChangeNOL, this.chbSofortSpeichernEB, this.chbSofortSpeichernVid});
            this.panAufnSlots.Location = new Point(8, 18);
            this.panAufnSlots.Size = new Size(474, 120);
            this.panAufnSlots.Name = "panAufnSlots";
            this.panAufnSlots.Controls.AddRange(new Control[] {
                this.btnSpeichern, this.btnVidExport, this.btnLoeschen, this.pcbIndSpeichern, this.lblcobVidQualitaet, this.cobVidQualitaet,
                this.lblcobBildRateVidExp, this.cobBildRateVidExp, this.chbBeschriften});
            this.btnSpeichern.Location = new Point(0, 0);
            this.btnSpeichern.Size = new Size(150, 28);
            this.btnSpeichern.Name = "btnSpeichern";
            this.btnSpeichern.Click += new System.EventHandler(this.btnSpeichern_Click);
            this.btnVidExport.Location = new Point(155, 0);
            this.btnVidExport.Size = new Size(150, 28);
            this.btnVidExport.Name = "btnVidExport";
            this.btnVidExport.Click += new System.EventHandler(this.btnVidExport_Click);
            this.btnLoeschen.Location = new Point(310, 0);
            this.btnLoeschen.Size = new Size(135, 28);
            this.btnLoeschen.Name = "btnLoeschen";
            this.btnLoeschen.Click += new System.EventHandler(this.btnLoeschen_Click);
            this.pcbIndSpeichern.Location = new Point(450, 2);
            this.pcbIndSpeichern.Size = new Size(22, 24);
            this.pcbIndSpeichern.Name = "pcbIndSpeichern";
            this.pcbIndSpeichern.BackColor = Color.Blue;
            this.pcbIndSpeichern.Visible = false;
            this.lblcobVidQualitaet.Location = new Point(0, 38);
            this.lblcobVidQualitaet.Size = new Size(110, 18);
            this.lblcobVidQualitaet.Name = "lblcobVidQualitaet";
            this.cobVidQualitaet.Location = new Point(115, 35);
            this.cobVidQualitaet.Size = new Size(120, 21);
            this.cobVidQualitaet.Name = "cobVidQualitaet";
            this.cobVidQualitaet.DropDownStyle = ComboBoxStyle.DropDownList;
            this.lblcobBildRateVidExp.Location = new Point(245, 38);
            this.lblcobBildRateVidExp.Size = new Size(105, 18);
            this.lblcobBildRateVidExp.Name = "lblcobBildRateVidExp";
            this.cobBildRateVidExp.Location = new Point(355, 35);
            this.cobBildRateVidExp.Size = new Size(115, 21);
            this.cobBildRateVidExp.Name = "cobBildRateVidExp";
            this.cobBildRateVidExp.DropDownStyle = ComboBoxStyle.DropDownList;
            this.chbBeschriften.Location = new Point(0, 64);
            this.chbBeschriften.Size = new Size(300, 22);
            this.chbBeschriften.Name = "chbBeschriften";
            this.panAufnSlotsEinst.Location = new Point(8, 18);
            this.panAufnSlotsEinst.Size = new Size(474, 120);
            this.panAufnSlotsEinst.Name = "panAufnSlotsEinst";
            this.panAufnSlotsEinst.Visible = false;
            this.panAufnSlotsEinst.Controls.AddRange(new Control[] {
                this.rdbPathSlotsStandard, this.rdbPathSlotsIndividual, this.lbltxtPathSlots, this.txtPathSlotsNOL, this.btnPathSlotsChange, this.chbSlotsDeaktivieren});
            this.rdbPathSlotsStandard.Location = new Point(0, 0);
            this.rdbPathSlotsStandard.Size = new Size(200, 22);
            this.rdbPathSlotsStandard.Name = "rdbPathSlotsStandard";
            this.rdbPathSlotsStandard.Checked = true;
            this.rdbPathSlotsStandard.CheckedChanged += new System.EventHandler(this.rdbPathSlotsStandard_CheckedChanged);
            this.rdbPathSlotsIndividual.Location = new Point(210, 0);
            this.rdbPathSlotsIndividual.Size = new Size(200, 22);
            this.rdbPathSlotsIndividual.Name = "rdbPathSlotsIndividual";
            this.rdbPathSlotsIndividual.CheckedChanged += new System.EventHandler(this.rdbPathSlotsIndividual_CheckedChanged);
            this.lbltxtPathSlots.Location = new Point(0, 30);
            this.lbltxtPathSlots.Size = new Size(60, 18);
            this.lbltxtPathSlots.Name = "lbltxtPathSlots";
            this.txtPathSlotsNOL.Location = new Point(65, 27);
            this.txtPathSlotsNOL.Size = new Size(310, 20);
            this.txtPathSlotsNOL.Name = "txtPathSlotsNOL";
            this.txtPathSlotsNOL.Enter += new System.EventHandler(this.txtPathSlotsNOL_Enter);
            this.btnPathSlotsChange.Location = new Point(380, 25);
            this.btnPathSlotsChange.Size = new Size(90, 25);
            this.btnPathSlotsChange.Name = "btnPathSlotsChange";
            this.btnPathSlotsChange.Enabled = false;
            this.btnPathSlotsChange.Click += new System.EventHandler(this.btnPathSlotsChange_Click);
            this.chbSlotsDeaktivieren.Location = new Point(0, 56);
            this.chbSlotsDeaktivieren.Size = new Size(300, 22);
            this.chbSlotsDeaktivieren.Name = "chbSlotsDeaktivieren";
            this.chbSlotsDeaktivieren.CheckedChanged += new System.EventHandler(this.chbSlotsDeaktivieren_CheckedChanged);
            this.btnAufnSlotsChangeNOL.Location = new Point(8, 142);
            this.btnAufnSlotsChangeNOL.Size = new Size(150, 26);
            this.btnAufnSlotsChangeNOL.Name = "btnAufnSlotsChangeNOL";
            this.btnAufnSlotsChangeNOL.Text = "Slots ...";
            this.btnAufnSlotsChangeNOL.Click += new System.EventHandler(this.btnAufnSlotsChangeNOL_Click);
            this.chbSofortSpeichernEB.Location = new Point(8, 175);
            this.chbSofortSpeichernEB.Size = new Size(470, 22);
            this.chbSofortSpeichernEB.Name = "chbSofortSpeichernEB";
            this.chbSofortSpeichernEB.CheckedChanged += new System.EventHandler(this.chbxSofortSpeichernEB_CheckedChanged);
            this.chbSofortSpeichernVid.Location = new Point(8, 200);
            this.chbSofortSpeichernVid.Size = new Size(470, 22);
            this.chbSofortSpeichernVid.Name = "chbSofortSpeichernVid";
            this.chbSofortSpeichernVid.CheckedChanged += new System.EventHandler(this.chbxSofortSpeichernVid_CheckedChanged);
            //
            // grbProfiMode (btnErwEinst blendet ein/aus) mit den Registerkarten
            //
            this.grbProfiMode.Location = new Point(780, 340);
            this.grbProfiMode.Size = new Size(490, 495);
            this.grbProfiMode.Name = "grbProfiMode";
            this.grbProfiMode.Controls.Add(this.tabControl1);
            this.tabControl1.Dock = DockStyle.Fill;
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.Controls.Add(this.tabpAufnahmeEinstellungenNOL);
            this.tabControl1.Controls.Add(this.tabpGrundeinstellungenNOL);
            this.tabControl1.Controls.Add(this.tabpZusatzfeaturesNOL);
            this.tabControl1.Controls.Add(this.tabpMigrationNOL);
            //
            // tabpAufnahmeEinstellungenNOL: Seite 1/2 der Aufnahmeparameter (rdbAufnDetail1/2NOL, Mausrad)
            //
            this.tabpAufnahmeEinstellungenNOL.Name = "tabpAufnahmeEinstellungenNOL";
            this.tabpAufnahmeEinstellungenNOL.Text = "Kamera / Camera";
            this.tabpAufnahmeEinstellungenNOL.Controls.AddRange(new Control[] {
                this.lblAufnahmeparameterSeite, this.rdbAufnDetail1NOL, this.rdbAufnDetail2NOL, this.panAufnDetail1, this.panAufnDetail2});
            this.lblAufnahmeparameterSeite.Location = new Point(8, 10);
            this.lblAufnahmeparameterSeite.Size = new Size(150, 18);
            this.lblAufnahmeparameterSeite.Name = "lblAufnahmeparameterSeite";
            this.rdbAufnDetail1NOL.Location = new Point(160, 8);
            this.rdbAufnDetail1NOL.Size = new Size(45, 22);
            this.rdbAufnDetail1NOL.Name = "rdbAufnDetail1NOL";
            this.rdbAufnDetail1NOL.Text = "1";
            this.rdbAufnDetail1NOL.Checked = true;
            this.rdbAufnDetail1NOL.CheckedChanged += new System.EventHandler(this.rdbAufnDetail1_CheckedChanged);
            this.rdbAufnDetail2NOL.Location = new Point(210, 8);
            this.rdbAufnDetail2NOL.Size = new Size(45, 22);
            this.rdbAufnDetail2NOL.Name = "rdbAufnDetail2NOL";
            this.rdbAufnDetail2NOL.Text = "2";
            this.rdbAufnDetail2NOL.CheckedChanged += new System.EventHandler(this.rdbAufnDetail2_CheckedChanged);
            this.panAufnDetail1.Location = new Point(4, 36);
            this.panAufnDetail1.Size = new Size(472, 400);
            this.panAufnDetail1.Name = "panAufnDetail1";
            this.panAufnDetail1.Controls.AddRange(new Control[] {
                this.tableLayoutPanel1, this.tableLayoutPanel2, this.lblcobFPS, this.cobFPSNOL, this.lblIndikateFPS, this.chbFarbbild});
            this.panAufnDetail2.Location = new Point(4, 36);
            this.panAufnDetail2.Size = new Size(472, 400);
            this.panAufnDetail2.Name = "panAufnDetail2";
            this.panAufnDetail2.Visible = false;
            this.panAufnDetail2.Controls.AddRange(new Control[] {
                this.tableLayoutPanel3, this.tableLayoutPanel4, this.lblcobDownsample, this.cobDownsampleNOL, this.lblcobDrehenSel, this.cobDrehenSelNOL});
            //
            // tableLayoutPanel1..4: je Bezeichnung | Schieberegler | Wert
            //
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Size = new Size(470, 50);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75F));
            this.tableLayoutPanel1.Controls.Add(this.lbltrbExposure, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.trbExposure, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.txttrbExposureNOL, 2, 0);
            this.tableLayoutPanel2.Location = new Point(0, 55);
            this.tableLayoutPanel2.Size = new Size(470, 50);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.ColumnCount = 3;
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75F));
            this.tableLayoutPanel2.Controls.Add(this.lbltrbGain, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.trbGain, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.txttrbGainNOL, 2, 0);
            this.tableLayoutPanel3.Location = new Point(0, 0);
            this.tableLayoutPanel3.Size = new Size(470, 50);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.ColumnCount = 3;
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260F));
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75F));
            this.tableLayoutPanel3.Controls.Add(this.lbltrbImgWidthBeschr, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.trbImgWidth, 1, 0);
            this.tableLayoutPanel3.Controls.Add(this.lbltrbImgWidthWertNOL, 2, 0);
            this.tableLayoutPanel4.Location = new Point(0, 55);
            this.tableLayoutPanel4.Size = new Size(470, 50);
            this.tableLayoutPanel4.Name = "tableLayoutPanel4";
            this.tableLayoutPanel4.ColumnCount = 3;
            this.tableLayoutPanel4.RowCount = 1;
            this.tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            this.tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260F));
            this.tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75F));
            this.tableLayoutPanel4.Controls.Add(this.lbltrbImgHeightBeschr, 0, 0);
            this.tableLayoutPanel4.Controls.Add(this.trbImgHeight, 1, 0);
            this.tableLayoutPanel4.Controls.Add(this.lbltrbImgHeightWertNOL, 2, 0);
            //
            // Belichtung, Verstärkung (Bereiche setzt CamBasicParaReadSet)
            //
            this.lbltrbExposure.Dock = DockStyle.Fill;
            this.lbltrbExposure.Name = "lbltrbExposure";
            this.lbltrbExposure.TextAlign = ContentAlignment.MiddleLeft;
            this.trbExposure.Dock = DockStyle.Fill;
            this.trbExposure.Name = "trbExposure";
            this.trbExposure.TickStyle = TickStyle.None;
            this.trbExposure.Scroll += new System.EventHandler(this.trbExposure_Scroll);
            this.txttrbExposureNOL.Anchor = AnchorStyles.Left;
            this.txttrbExposureNOL.Size = new Size(65, 20);
            this.txttrbExposureNOL.Name = "txttrbExposureNOL";
            this.txttrbExposureNOL.Enter += new System.EventHandler(this.txtAufnAbspEnter);
            this.txttrbExposureNOL.KeyPress += new KeyPressEventHandler(this.txtExposure_KeyPress);
            this.txttrbExposureNOL.Leave += new System.EventHandler(this.txtExposure_Leave);
            this.lbltrbGain.Dock = DockStyle.Fill;
            this.lbltrbGain.Name = "lbltrbGain";
            this.lbltrbGain.TextAlign = ContentAlignment.MiddleLeft;
            this.trbGain.Dock = DockStyle.Fill;
            this.trbGain.Name = "trbGain";
            this.trbGain.TickStyle = TickStyle.None;
            this.trbGain.Scroll += new System.EventHandler(this.trbGain_Scroll);
            this.txttrbGainNOL.Anchor = AnchorStyles.Left;
            this.txttrbGainNOL.Size = new Size(65, 20);
            this.txttrbGainNOL.Name = "txttrbGainNOL";
            this.txttrbGainNOL.Enter += new System.EventHandler(this.txtAufnAbspEnter);
            this.txttrbGainNOL.KeyPress += new KeyPressEventHandler(this.txtGain_KeyPress);
            this.txttrbGainNOL.Leave += new System.EventHandler(this.txtGain_Leave);
            this.lblcobFPS.Location = new Point(4, 118);
            this.lblcobFPS.Size = new Size(120, 18);
            this.lblcobFPS.Name = "lblcobFPS";
            this.cobFPSNOL.Location = new Point(130, 115);
            this.cobFPSNOL.Size = new Size(150, 21);
            this.cobFPSNOL.Name = "cobFPSNOL";
            this.cobFPSNOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobFPSNOL.SelectedIndexChanged += new System.EventHandler(this.cobFPS_SelectedIndexChanged);
            this.lblIndikateFPS.Location = new Point(290, 118);
            this.lblIndikateFPS.Size = new Size(175, 18);
            this.lblIndikateFPS.Name = "lblIndikateFPS";
            this.lblIndikateFPS.ForeColor = Color.Red;
            this.lblIndikateFPS.Visible = false;
            this.chbFarbbild.Location = new Point(4, 148);
            this.chbFarbbild.Size = new Size(250, 22);
            this.chbFarbbild.Name = "chbFarbbild";
            this.chbFarbbild.CheckedChanged += new System.EventHandler(this.chbFarbbild_CheckedChanged);
            //
            // Bildausschnitt (ROI), Downsampling, Drehen
            //
            this.lbltrbImgWidthBeschr.Dock = DockStyle.Fill;
            this.lbltrbImgWidthBeschr.Name = "lbltrbImgWidthBeschr";
            this.lbltrbImgWidthBeschr.TextAlign = ContentAlignment.MiddleLeft;
            this.trbImgWidth.Dock = DockStyle.Fill;
            this.trbImgWidth.Name = "trbImgWidth";
            this.trbImgWidth.TickStyle = TickStyle.None;
            this.trbImgWidth.ValueChanged += new System.EventHandler(this.trbImgWidth_ValueChanged);
            this.trbImgWidth.MouseDown += new MouseEventHandler(this.trbImgWidth_MouseDown);
            this.trbImgWidth.MouseUp += new MouseEventHandler(this.trbImgWidth_MouseUp);
            this.lbltrbImgWidthWertNOL.Dock = DockStyle.Fill;
            this.lbltrbImgWidthWertNOL.Name = "lbltrbImgWidthWertNOL";
            this.lbltrbImgWidthWertNOL.TextAlign = ContentAlignment.MiddleLeft;
            this.lbltrbImgHeightBeschr.Dock = DockStyle.Fill;
            this.lbltrbImgHeightBeschr.Name = "lbltrbImgHeightBeschr";
            this.lbltrbImgHeightBeschr.TextAlign = ContentAlignment.MiddleLeft;
            this.trbImgHeight.Dock = DockStyle.Fill;
            this.trbImgHeight.Name = "trbImgHeight";
            this.trbImgHeight.TickStyle = TickStyle.None;
            this.trbImgHeight.ValueChanged += new System.EventHandler(this.trbImgHeight_ValueChanged);
            this.trbImgHeight.MouseDown += new MouseEventHandler(this.trbImgHeight_MouseDown);
            this.trbImgHeight.MouseUp += new MouseEventHandler(this.trbImgHeight_MouseUp);
            this.lbltrbImgHeightWertNOL.Dock = DockStyle.Fill;
            this.lbltrbImgHeightWertNOL.Name = "lbltrbImgHeightWertNOL";
            this.lbltrbImgHeightWertNOL.TextAlign = ContentAlignment.MiddleLeft;
            this.lblcobDownsample.Location = new Point(4, 118);
            this.lblcobDownsample.Size = new Size(120, 18);
            this.lblcobDownsample.Name = "lblcobDownsample";
            this.cobDownsampleNOL.Location = new Point(130, 115);
            this.cobDownsampleNOL.Size = new Size(150, 21);
            this.cobDownsampleNOL.Name = "cobDownsampleNOL";
            this.cobDownsampleNOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobDownsampleNOL.SelectedIndexChanged += new System.EventHandler(this.cobDownsample_SelectedIndexChanged);
            this.lblcobDrehenSel.Location = new Point(4, 148);
            this.lblcobDrehenSel.Size = new Size(120, 18);
            this.lblcobDrehenSel.Name = "lblcobDrehenSel";
            this.cobDrehenSelNOL.Location = new Point(130, 145);
            this.cobDrehenSelNOL.Size = new Size(150, 21);
            this.cobDrehenSelNOL.Name = "cobDrehenSelNOL";
            this.cobDrehenSelNOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobDrehenSelNOL.Items.AddRange(new object[] { "0°", "270°", "90°", "180°" });
            this.cobDrehenSelNOL.SelectedIndexChanged += new System.EventHandler(this.cobDrehenSel_SelectedIndexChanged);
            //
            // tabpGrundeinstellungenNOL: Sprache, Speicherlimit, Kamera
            //
            this.tabpGrundeinstellungenNOL.Name = "tabpGrundeinstellungenNOL";
            this.tabpGrundeinstellungenNOL.Text = "Setup";
            this.tabpGrundeinstellungenNOL.Controls.AddRange(new Control[] {
                this.panel1, this.lbltxtSpeicherNutzungLimit, this.txtSpeicherNutzungLimitNOL, this.btnKameraFreischalten, this.btnCamReset});
            this.panel1.Location = new Point(4, 6);
            this.panel1.Size = new Size(472, 30);
            this.panel1.Name = "panel1";
            this.panel1.Controls.Add(this.txtcobSprachumschaltungBeschr);
            this.panel1.Controls.Add(this.cobSprachumschaltungNOL);
            this.txtcobSprachumschaltungBeschr.Location = new Point(4, 6);
            this.txtcobSprachumschaltungBeschr.Size = new Size(180, 18);
            this.txtcobSprachumschaltungBeschr.Name = "txtcobSprachumschaltungBeschr";
            this.cobSprachumschaltungNOL.Location = new Point(190, 3);
            this.cobSprachumschaltungNOL.Size = new Size(160, 21);
            this.cobSprachumschaltungNOL.Name = "cobSprachumschaltungNOL";
            this.cobSprachumschaltungNOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobSprachumschaltungNOL.Items.AddRange(new object[] { "Deutsch", "English" });
            this.cobSprachumschaltungNOL.SelectedIndexChanged += new System.EventHandler(this.cobSprachumschaltung_SelectedIndexChanged);
            this.lbltxtSpeicherNutzungLimit.Location = new Point(8, 48);
            this.lbltxtSpeicherNutzungLimit.Size = new Size(180, 18);
            this.lbltxtSpeicherNutzungLimit.Name = "lbltxtSpeicherNutzungLimit";
            this.txtSpeicherNutzungLimitNOL.Location = new Point(194, 45);
            this.txtSpeicherNutzungLimitNOL.Size = new Size(80, 20);
            this.txtSpeicherNutzungLimitNOL.Name = "txtSpeicherNutzungLimitNOL";
            this.txtSpeicherNutzungLimitNOL.Enter += new System.EventHandler(this.txtSpeicherNutzungLimit_Enter);
            this.txtSpeicherNutzungLimitNOL.KeyPress += new KeyPressEventHandler(this.txtSpeicherNutzungLimit_KeyPress);
            this.txtSpeicherNutzungLimitNOL.Leave += new System.EventHandler(this.txtSpeicherNutzungLimit_Leave);
            this.btnKameraFreischalten.Location = new Point(8, 80);
            this.btnKameraFreischalten.Size = new Size(200, 28);
            this.btnKameraFreischalten.Name = "btnKameraFreischalten";
            this.btnCamReset.Location = new Point(215, 80);
            this.btnCamReset.Size = new Size(200, 28);
            this.btnCamReset.Name = "btnCamReset";
            this.btnCamReset.Click += new System.EventHandler(this.btnCamReset_Click);
            //
            // tabpZusatzfeaturesNOL: Automatik (Trigger digital / über Protokoll)
            //
            this.tabpZusatzfeaturesNOL.Name = "tabpZusatzfeaturesNOL";
            this.tabpZusatzfeaturesNOL.Text = "Trigger";
            this.tabpZusatzfeaturesNOL.Controls.AddRange(new Control[] {
                this.lblTriggerModus, this.rdbNoTrigger, this.rdbDigitalTrigger, this.rdbProtokollTriggerNOL, this.btnKommStart, this.panAutomatikControls, this.panADS});
            this.lblTriggerModus.Location = new Point(8, 8);
            this.lblTriggerModus.Size = new Size(300, 18);
            this.lblTriggerModus.Name = "lblTriggerModus";
            this.rdbNoTrigger.Location = new Point(8, 28);
            this.rdbNoTrigger.Size = new Size(140, 22);
            this.rdbNoTrigger.Name = "rdbNoTrigger";
            this.rdbNoTrigger.Checked = true;
            this.rdbNoTrigger.CheckedChanged += new System.EventHandler(this.rdbNoTrigger_CheckedChanged);
            this.rdbDigitalTrigger.Location = new Point(150, 28);
            this.rdbDigitalTrigger.Size = new Size(140, 22);
            this.rdbDigitalTrigger.Name = "rdbDigitalTrigger";
            this.rdbDigitalTrigger.CheckedChanged += new System.EventHandler(this.rdbParallelTrigger_CheckedChanged);
            this.rdbProtokollTriggerNOL.Location = new Point(300, 28);
            this.rdbProtokollTriggerNOL.Size = new Size(170, 22);
            this.rdbProtokollTriggerNOL.Name = "rdbProtokollTriggerNOL";
            this.rdbProtokollTriggerNOL.Text = "ADS / S7 / B&&R";
            this.rdbProtokollTriggerNOL.CheckedChanged += new System.EventHandler(this.rdbProtokollTrigger_CheckedChanged);
            this.btnKommStart.Location = new Point(8, 54);
            this.btnKommStart.Size = new Size(220, 28);
            this.btnKommStart.Name = "btnKommStart";
            this.btnKommStart.Appearance = Appearance.Button;
            this.btnKommStart.TextAlign = ContentAlignment.MiddleCenter;
            this.btnKommStart.Visible = false;
            this.btnKommStart.CheckedChanged += new System.EventHandler(this.btnKommStart_CheckedChanged);
            this.panAutomatikControls.Location = new Point(4, 86);
            this.panAutomatikControls.Size = new Size(472, 80);
            this.panAutomatikControls.Name = "panAutomatikControls";
            this.panAutomatikControls.Visible = false;
            this.panAutomatikControls.Controls.AddRange(new Control[] { this.cobSelectTriggerMode, this.lblBeschrTriggerDelay, this.trbTriggerDelay, this.txtTriggerDelay });
            this.cobSelectTriggerMode.Location = new Point(4, 2);
            this.cobSelectTriggerMode.Size = new Size(220, 21);
            this.cobSelectTriggerMode.Name = "cobSelectTriggerMode";
            this.cobSelectTriggerMode.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobSelectTriggerMode.SelectedIndexChanged += new System.EventHandler(this.cobSelectTriggerMode_SelectedIndexChanged);
            this.lblBeschrTriggerDelay.Location = new Point(4, 36);
            this.lblBeschrTriggerDelay.Size = new Size(150, 18);
            this.lblBeschrTriggerDelay.Name = "lblBeschrTriggerDelay";
            //trbTriggerDelay in Sekunden
            this.trbTriggerDelay.Location = new Point(155, 30);
            this.trbTriggerDelay.Size = new Size(240, 45);
            this.trbTriggerDelay.Name = "trbTriggerDelay";
            this.trbTriggerDelay.Maximum = 60;
            this.trbTriggerDelay.TickFrequency = 5;
            this.trbTriggerDelay.Scroll += new System.EventHandler(this.trbTriggerDelay_Scroll);
            this.txtTriggerDelay.Location = new Point(400, 34);
            this.txtTriggerDelay.Size = new Size(60, 20);
            this.txtTriggerDelay.Name = "txtTriggerDelay";
            this.txtTriggerDelay.Text = "0";
            this.txtTriggerDelay.Enter += new System.EventHandler(this.txtAufnAbspEnter);
            this.txtTriggerDelay.KeyPress += new KeyPressEventHandler(this.txtTriggerDelay_KeyPress);
            this.txtTriggerDelay.Leave += new System.EventHandler(this.txtTriggerDelay_Leave);
            //
            // panADS: Schnittstelle (Index+2 = 2 ADS, 3 Snap7, 4 B&R), Maschinenkonfiguration, Signale
            //
            this.panADS.Location = new Point(4, 170);
            this.panADS.Size = new Size(472, 215);
            this.panADS.Name = "panADS";
            this.panADS.Visible = false;
            this.panADS.Controls.AddRange(new Control[] {
                this.cobProtokollAuswahlNOL, this.cobMachineKonfigSel, this.btnMachineConfigSave,
                this.lbltxtProtokollBasisDaten, this.txtProtokollBasisDatenNOL, this.lbltxtProtokollStart, this.txtProtokollStartNOL,
                this.lbltxtProtokollReady, this.txtProtokollReadyNOL, this.lbltxtProtokollStop, this.txtProtokollStopNOL,
                this.lbltxtProtokollSignal1, this.txtProtokollSignal1NOL, this.cobProtSignal1TypeNOL,
                this.lbltxtProtokollSignal2, this.txtProtokollSignal2NOL, this.cobProtSignal2TypeNOL,
                this.lbltxtProtokollSignal3, this.txtProtokollSignal3NOL, this.cobProtSignal3TypeNOL});
            this.cobProtokollAuswahlNOL.Location = new Point(4, 2);
            this.cobProtokollAuswahlNOL.Size = new Size(90, 21);
            this.cobProtokollAuswahlNOL.Name = "cobProtokollAuswahlNOL";
            this.cobProtokollAuswahlNOL.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cobProtokollAuswahlNOL.Items.AddRange(new object[] { "ADS", "S7", "B&R" });
            this.cobProtokollAuswahlNOL.SelectedIndexChanged += new System.EventHandler(this.cobProtokollAuswahl_SelectedIndexChanged);
            this.cobMachineKonfigSel.Location = new Point(100, 2);
            this.cobMachineKonfigSel.Size = new Size(230, 21);
            this.cobMachineKonfigSel.Name = "cobMachineKonfigSel";
            this.cobMachineKonfigSel.SelectedIndexChanged += new System.EventHandler(this.cobMachineKonfigSel_SelectedIndexChanged);
            this.btnMachineConfigSave.Location = new Point(335, 0);
            this.btnMachineConfigSave.Size = new Size(130, 25);
            this.btnMachineConfigSave.Name = "btnMachineConfigSave";
            this.btnMachineConfigSave.Click += new System.EventHandler(this.btnMachineConfigSave_Click);
            this.lbltxtProtokollBasisDaten.Location = new Point(4, 37);
            this.lbltxtProtokollBasisDaten.Size = new Size(120, 18);
            this.lbltxtProtokollBasisDaten.Name = "lbltxtProtokollBasisDaten";
            this.txtProtokollBasisDatenNOL.Location = new Point(130, 34);
            this.txtProtokollBasisDatenNOL.Size = new Size(335, 20);
            this.txtProtokollBasisDatenNOL.Name = "txtProtokollBasisDatenNOL";
            this.txtProtokollBasisDatenNOL.Enter += new System.EventHandler(this.txtProtEnter);
            this.txtProtokollBasisDatenNOL.KeyPress += new KeyPressEventHandler(this.txtProt_KeyPress);
            this.txtProtokollBasisDatenNOL.Leave += new System.EventHandler(this.txtProt_Leave);
            this.lbltxtProtokollStart.Location = new Point(4, 62);
            this.lbltxtProtokollStart.Size = new Size(120, 18);
            this.lbltxtProtokollStart.Name = "lbltxtProtokollStart";
            this.txtProtokollStartNOL.Location = new Point(130, 59);
            this.txtProtokollStartNOL.Size = new Size(335, 20);
            this.txtProtokollStartNOL.Name = "txtProtokollStartNOL";
            this.txtProtokollStartNOL.Enter += new System.EventHandler(this.txtProtEnter);
            this.txtProtokollStartNOL.KeyPress += new KeyPressEventHandler(this.txtProt_KeyPress);
            this.txtProtokollStartNOL.Leave += new System.EventHandler(this.txtProt_Leave);
            this.lbltxtProtokollReady.Location = new Point(4, 87);
            this.lbltxtProtokollReady.Size = new Size(120, 18);
            this.lbltxtProtokollReady.Name = "lbltxtProtokollReady";
            this.txtProtokollReadyNOL.Location = new Point(130, 84);
            this.txtProtokollReadyNOL.Size = new Size(335, 20);
            this.txtProtokollReadyNOL.Name = "txtProtokollReadyNOL";
            this.txtProtokollReadyNOL.Enter += new System.EventHandler(this.txtProtEnter);
            this.txtProtokollReadyNOL.KeyPress += new KeyPressEventHandler(this.txtProt_KeyPress);
            this.txtProtokollReadyNOL.Leave += new System.EventHandler(this.txtProt_Leave);
            this.lbltxtProtokollStop.Location = new Point(4, 112);
            this.lbltxtProtokollStop.Size = new Size(120, 18);
            this.lbltxtProtokollStop.Name = "lbltxtProtokollStop";
            this.txtProtokollStopNOL.Location = new Point(130, 109);
            this.txtProtokollStopNOL.Size = new Size(335, 20);
            this.txtProtokollStopNOL.Name = "txtProtokollStopNOL";
            this.txtProtokollStopNOL.Enter += new System.EventHandler(this.txtProtEnter);
            this.txtProtokollStopNOL.KeyPress += new KeyPressEventHandler(this.txtProt_KeyPress);
            this.txtProtokollStopNOL.Leave += new System.EventHandler(this.txtProt_Leave);
            this.lbltxtProtokollSignal1.Location = new Point(4, 137);
            this.lbltxtProtokollSignal1.Size = new Size(120, 18);
            this.lbltxtProtokollSignal1.Name = "lbltxtProtokollSignal1";
            this.txtProtokollSignal1NOL.Location = new Point(130, 134);
            this.txtProtokollSignal1NOL.Size = new Size(270, 20);
            this.txtProtokollSignal1NOL.Name = "txtProtokollSignal1NOL";
            this.txtProtokollSignal1NOL.Enter += new System.EventHandler(this.txtProtEnter);
            this.txtProtokollSignal1NOL.KeyPress += new KeyPressEventHandler(this.txtProt_KeyPress);
            this.txtProtokollSignal1NOL.Leave += new System.EventHandler(this.txtProt_Leave);
            this.cobProtSignal1TypeNOL.Location = new Point(405, 134);
            this.cobProtSignal1TypeNOL.Size = new Size(60, 21);
            this.cobProtSignal1TypeNOL.Name = "cobProtSignal1TypeNOL";
            this.cobProtSignal1TypeNOL.Items.AddRange(new object[] { "B", "D", "I" });
            this.cobProtSignal1TypeNOL.SelectedIndexChanged += new System.EventHandler(this.cobProtSignal1TypeNOL_SelectedIndexChanged);
            this.lbltxtProtokollSignal2.Location = new Point(4, 162);
            this.lbltxtProtokollSignal2.Size = new Size(120, 18);
            this.lbltxtProtokollSignal2.Name = "lbltxtProtokollSignal2";
            this.txtProtokollSignal2NOL.Location = new Point(130, 159);
            this.txtProtokollSignal2NOL.Size = new Size(270, 20);
            this.txtProtokollSignal2NOL.Name = "txtProtokollSignal2NOL";
            this.txtProtokollSignal2NOL.Enter += new System.EventHandler(this.txtProtEnter);
            this.txtProtokollSignal2NOL.KeyPress += new KeyPressEventHandler(this.txtProt_KeyPress);
            this.txtProtokollSignal2NOL.Leave += new System.EventHandler(this.txtProt_Leave);
            this.cobProtSignal2TypeNOL.Location = new Point(405, 159);
            this.cobProtSignal2TypeNOL.Size = new Size(60, 21);
            this.cobProtSignal2TypeNOL.Name = "cobProtSignal2TypeNOL";
            this.cobProtSignal2TypeNOL.Items.AddRange(new object[] { "B", "D", "I" });
            this.cobProtSignal2TypeNOL.SelectedIndexChanged += new System.EventHandler(this.cobProtSignal1TypeNOL_SelectedIndexChanged);
            this.lbltxtProtokollSignal3.Location = new Point(4, 187);
            this.lbltxtProtokollSignal3.Size = new Size(120, 18);
            this.lbltxtProtokollSignal3.Name = "lbltxtProtokollSignal3";
            this.txtProtokollSignal3NOL.Location = new Point(130, 184);
            this.txtProtokollSignal3NOL.Size = new Size(270, 20);
            this.txtProtokollSignal3NOL.Name = "txtProtokollSignal3NOL";
            this.txtProtokollSignal3NOL.Enter += new System.EventHandler(this.txtProtEnter);
            this.txtProtokollSignal3NOL.KeyPress += new KeyPressEventHandler(this.txtProt_KeyPress);
            this.txtProtokollSignal3NOL.Leave += new System.EventHandler(this.txtProt_Leave);
            this.cobProtSignal3TypeNOL.Location = new Point(405, 184);
            this.cobProtSignal3TypeNOL.Size = new Size(60, 21);
            this.cobProtSignal3TypeNOL.Name = "cobProtSignal3TypeNOL";
            this.cobProtSignal3TypeNOL.Items.AddRange(new object[] { "B", "D", "I" });
            this.cobProtSignal3TypeNOL.SelectedIndexChanged += new System.EventHandler(this.cobProtSignal1TypeNOL_SelectedIndexChanged);
            //
            // tabpMigrationNOL
            //
            this.tabpMigrationNOL.Name = "tabpMigrationNOL";
            this.tabpMigrationNOL.Text = "Migration";
            this.tabpMigrationNOL.Controls.Add(this.btnMigrieren);
            this.btnMigrieren.Location = new Point(8, 8);
            this.btnMigrieren.Size = new Size(220, 28);
            this.btnMigrieren.Name = "btnMigrieren";
            this.btnMigrieren.Click += new System.EventHandler(this.btnMigrieren_Click);
            //
            // Bilder neben der exe (falls vorhanden)
            //
            string sBildPfad = Application.StartupPath;
            if (File.Exists(Path.Combine(sBildPfad, "pelmevexLogo.png"))) this.picBoxLogo.Image = Image.FromFile(Path.Combine(sBildPfad, "pelmevexLogo.png"));
            if (File.Exists(Path.Combine(sBildPfad, "Play.png"))) this.chbAbspielenStartNOL.BackgroundImage = Image.FromFile(Path.Combine(sBildPfad, "Play.png"));
            if (File.Exists(Path.Combine(sBildPfad, "pelmevex.ico"))) this.notifyIcon1.Icon = this.Icon = new Icon(Path.Combine(sBildPfad, "pelmevex.ico"));
            //
            // Main
            //
            this.ClientSize = new Size(1280, 860);
            this.BackColor = backGroundColor;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Main";
#if PELMEVEX
            this.Text = "pelmevex OC29 Software";
#else
            this.Text = "X.Lite ProCap";
#endif
            this.Controls.Add(this.panelVergleichsAnsicht);
            this.Controls.Add(this.trbEinzelschritt);
            this.Controls.Add(this.btnBildZurueckNOL);
            this.Controls.Add(this.btnBildVorNOL);
            this.Controls.Add(this.btnBildZVerglAns);
            this.Controls.Add(this.btnBildVorVerglAns);
            this.Controls.Add(this.btnVorherLoeschenNOL);
            this.Controls.Add(this.btnNachherLoeschenNOL);
            this.Controls.Add(this.grbAufnahme);
            this.Controls.Add(this.grbAbspielen);
            this.Controls.Add(this.grbLogo);
            this.Controls.Add(this.grbLadenSpeichern);
            this.Controls.Add(this.grbProfiMode);
            this.Controls.Add(this.statusBarMain);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.FormClosing += new FormClosingEventHandler(this.Main_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
