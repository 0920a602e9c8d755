using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace CalteLor
{
    public partial class Main
    {
        private static readonly object oLogLock = new object();
#if PELMEVEX
        private const string sLogFilePath = "LogFile.txt";   //in X.Lite ProCap steht sie in Main.cs
#endif

        #region Log
        private void openNewLog()
        {
            lock (oLogLock)
                File.WriteAllText(sLogFilePath, DateTime.Now.ToString() + " Log opened" + Environment.NewLine);
        }

        private void writeToLog(string sText)
        {
            lock (oLogLock)
                using (var sw = new StreamWriter(new FileStream(sLogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                    sw.WriteLine(DateTime.Now.ToString() + " " + sText);
        }
        #endregion

        #region Meldungen und Texte
        /// <summary>
        /// Meldung n in der gewählten Sprache (SprachDatenbank.xml, Messages/Mn)
        /// </summary>
        private string GetMessageString(int iNummer)
        {
            XmlNode nodeMsg = xmldocSprache.DocumentElement == null ? null : xmldocSprache.DocumentElement.SelectSingleNode("Messages/M" + iNummer.ToString());
            if (nodeMsg == null) return "";
            XmlNode nodeText = nodeMsg[cobSprachumschaltungNOL.Text] ?? nodeMsg.FirstChild;
            return nodeText == null ? "" : nodeText.InnerText;
        }

        /// <summary>
        /// Setzt den Text des Controls auf das n-te (kommagetrennte) Wort seines Eintrags in SprachDatenbank.xml
        /// </summary>
        private void ChangeControlText(Control ctrl, int iNummer)
        {
            XmlNode nodeCtrl = xmldocSprache.DocumentElement == null ? null : xmldocSprache.DocumentElement.SelectSingleNode("Controls/" + ctrl.Name);
            XmlNode nodeText = nodeCtrl == null ? null : nodeCtrl[cobSprachumschaltungNOL.Text];
            if (nodeText == null) return;
            string[] words = nodeText.InnerText.Split(',');
            if (iNummer < words.Length) ctrl.Text = words[iNummer];
        }

        private void StatusMessageShow(int iNummer, bool bFehler, bool bLog = true)
        {
            StatusMessageShow(GetMessageString(iNummer), bFehler, bLog);
        }

        /// <summary>
        /// Meldung in der Statusleiste, Fehler in Rot, auf Wunsch ins Log
        /// </summary>
        private void StatusMessageShow(string sText, bool bFehler, bool bLog = true)
        {
            //Aufnahme-, Trigger- und Wiedergabe-Threads melden auch: die Statusleiste gehört dem UI-Thread, sie wird dorthin übergeben
            if (statusBarMain.InvokeRequired)
            {
                if (statusBarMain.IsHandleCreated) statusBarMain.BeginInvoke(new Action(() => StatusMessageShow(sText, bFehler, false)));
            }
            else
            {
                statBarMessage.Text = sText;
                statBarMessage.ForeColor = bFehler ? Color.Red : SystemColors.ControlText;
                statusBarMain.Refresh();
            }
            if (bLog) writeToLog((bFehler ? "Error: " : "") + sText);
        }

        /// <summary>
        /// Blendet das Hinweisfenster mit Meldung n ein bzw. aus
        /// </summary>
        private void UserInfo(bool bAnzeigen, int iNummer, bool bAusblenden)
        {
            //das Fenster gehört dem UI-Thread; Aufnahme-, Speicher- und Lösch-Threads übergeben es dorthin
            if (frmUser.InvokeRequired)
            {
                if (frmUser.IsHandleCreated) frmUser.BeginInvoke(new Action(() => UserInfo(bAnzeigen, iNummer, bAusblenden)));
                return;
            }
            if (bAnzeigen)
            {
                frmUser.lblMeldung.Text = GetMessageString(iNummer);
                frmUser.Show();
                frmUser.Refresh();
            }
            if (bAusblenden) frmUser.Hide();
        }
        #endregion

        #region Ansicht
        /// <summary>
        /// Ansicht bei Programmstart: Direktspeichern aus den Nutzerdaten, Seite 1 der Kameraeinstellungen
        /// </summary>
        private void AnsichtProgrammStart()
        {
            lblindikatorDirektspeichern.Visible = lblPathInfo.Visible = bFlagDirektspeichern;
            rdbAufnDetail1NOL.Checked = true;
            SetAnsicht();
        }

        /// <summary>
        /// Gibt die Steuerelemente für den aktuellen Zustand frei (Aufnahme, Abspielen, Speichern/Export, Löschen,
        /// Vergleichsansicht, Automatik, Direktspeichern) und setzt die Bildanzeigefläche
        /// </summary>
        private void SetAnsicht()
        {
            bool bKamera = statBarCamConnect.BackColor == Color.Green;
            bool bAufnahme = statBarAufnahme.BackColor == Color.Green;
            bool bAbspielen = statBarAbspielen.BackColor == Color.Green;
            bool bBeschaeftigt = bAufnahme || bAbspielen || bFlagSpeichernExport || bFlagLoeschen;
            bool bSpeicher = iPufferBildzuordnung[1] != 0;
            bool bInhalt = bFlagVergleichsansicht
                ? pbxVerglAns1.Image != null || pbxVerglAns2.Image != null || pbxVerglAns3.Image != null || pbxVerglAns4.Image != null
                : bSpeicher || cobSelAufnahmeMainNOL.SelectedIndex > 0 || chbSlotsDeaktivieren.Checked;

            //Bildanzeige: die freie Fläche, die die Vergleichsansicht überdeckt
            rectImgAnzeige.Location = panelVergleichsAnsicht.Location;
            irecWidthMax = panelVergleichsAnsicht.Width;
            irectHeightMax = panelVergleichsAnsicht.Height;

            //Aufnahme nur mit verbundener (freigeschalteter) Kamera
            btnAufnahmeNOL.Enabled = bKamera && !bBeschaeftigt && !bFlagAutomatik && !bFlagVergleichsansicht;
            btnAufnahmeStopNOL.Enabled = bAufnahme && !bFlagAutomatik;
            rdbAufnahmeZeit.Enabled = rdbRingpuffer.Enabled = panAufnDauer.Enabled = panAufnDauerEinheit.Enabled = btnAufnDauerEinheitChangeNOL.Enabled = txtAufnName.Enabled = !bAufnahme && !bFlagAutomatik;
            btnDirektspeichernAktiv.Enabled = bKamera && !bBeschaeftigt && !bFlagAutomatik;
            panAufnDetail1.Enabled = panAufnDetail2.Enabled = bKamera && !bAbspielen;
            btnCamReset.Enabled = !bBeschaeftigt && !bFlagAutomatik;
            ChangeControlText(btnDirektspeichernAktiv, bFlagDirektspeichern ? 1 : 0);

            //Abspielen und Vergleichsansicht
            cobSelAufnahmeMainNOL.Enabled = !bBeschaeftigt && !bFlagDirektspeichern && !bFlagVergleichsansicht;
            chbAbspielenStartNOL.Enabled = bInhalt && !bAufnahme && !bFlagSpeichernExport && !bFlagLoeschen;
            btnPlayStopNOL.Enabled = bAbspielen;
            btnVergleich.Enabled = !bBeschaeftigt && !bFlagAutomatik;
            ChangeControlText(btnVergleich, bFlagVergleichsansicht ? 1 : 0);

            //Speichern, Export, Löschen, Slots, Migration
            btnSpeichern.Enabled = bSpeicher && !bBeschaeftigt && !bFlagDirektspeichern;
            btnVidExport.Enabled = bInhalt && !bFlagVergleichsansicht && !bBeschaeftigt;
            btnLoeschen.Enabled = btnMigrieren.Enabled = panAufnSlotsEinst.Enabled = !bBeschaeftigt && !bFlagAutomatik;
            chbSofortSpeichernEB.Enabled = chbSofortSpeichernVid.Enabled = !bFlagDirektspeichern && !bFlagAutomatik;

            //Automatik: startet Aufnahmen per Trigger, daher nur mit verbundener Kamera
            btnKommStart.Enabled = bKamera && (bFlagAutomatik || !bBeschaeftigt) && (rdbDigitalTrigger.Checked || cobMachineKonfigSel.SelectedIndex > 0);
            rdbNoTrigger.Enabled = rdbDigitalTrigger.Enabled = rdbProtokollTriggerNOL.Enabled = panADS.Enabled = panAutomatikControls.Enabled = !bFlagAutomatik;
        }

        private void Form_MouseWheel(Object sender, MouseEventArgs e)
        {
            if (bFlagBlockMouse || tabControl1.SelectedIndex != 0)
                return;
            if (e.Delta > 0)
            {
                if (!rdbAufnDetail1NOL.Checked)
                    rdbAufnDetail1NOL.Checked = true;
            }
            else if (e.Delta < 0)
            {
                if (!rdbAufnDetail2NOL.Checked)
                    rdbAufnDetail2NOL.Checked = true;
            }
        }
        #endregion
    }
}
