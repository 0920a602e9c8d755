using AForge.Video.FFMPEG;
using Basler.Pylon;
using VALVINOR.AN.PviServices;
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using TwinCAT.Ads;
using uEye;
using uEye.Defines;
using uEye.Types;
using xiApi.NET;

namespace CalteLor
{
    public partial class Main : Form
    {
        private bool CamSetExpGainValue()
        {
            if (bFlagCamError)
                return false;
            try
            {
                if (bFlagximea)
                {
                    xiCam1.SetParam("exposure", trbExposure.Value);
                    xiCam1.SetParam("gain", trbGain.Value);
                }
                if (bFlagBasler)
                {
                    camBasler.Parameters[PLCamera.ExposureTime].SetValue(trbExposure.Value);
                    camBasler.Parameters[PLCamera.Gain].SetValue(trbGain.Value);
                }
                if (bFlagIDS)
                {
                    double dExp = Math.Round((double)trbExposure.Value / 1000d, 3);
                    CamuEye.Timing.Exposure.Set(dExp);
                    CamuEye.Gain.Hardware.Scaled.SetMaster(trbGain.Value);
                }
                bFlagSettingChange = false;
                return true;
            }
            catch
            {
                StatusMessageShow(24, true, true);
                bFlagCamError = true;
                return false;
            }
        }
        private void cobDownsample_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cobDownsampleNOL.SelectedIndex == 0)
            {
                trbImgWidth.Enabled = trbImgHeight.Enabled = true;
            }
            else
            {
                trbImgWidth.Enabled = trbImgHeight.Enabled = false;
            }
            bFlagROIChanged = true;
        }
        private bool CamSetDownsample(int iValue)
        {
            if (bFlagCamError)
                return false;
            try
            {
                if (bFlagximea)
                    xiCam1.SetParam("downsampling", iValue + 1);
                if (bFlagBasler)
                {

                }
                if (bFlagIDS)
                {
                    //Subsampling setzen
                    if (iValue == 0)
                        CamuEye.Size.Subsampling.Set(SubsamplingMode.Disable);
                    else
                        CamuEye.Size.Subsampling.Set(SubsamplingMode.Vertical2X | SubsamplingMode.Horizontal2X);
                }
                return true;
            }
            catch (Exception)
            {
                StatusMessageShow(25, true, true);
                bFlagCamError = true;
                return false;
            }
        }
        private void cobFPS_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cobFPSNOL.SelectedIndex == 0)
                lblIndikateFPS.Visible = false;
            else
                lblIndikateFPS.Visible = true;
            bFlagSettingChange = true;
        }
        private bool CamSetFPS()
        {
            if (bFlagCamError)
                return false;
            try
            {
                if (cobFPSNOL.SelectedIndex == 0)
                {
                    if (bFlagximea)
                        xiCam1.SetParam("acq_timing_mode", 0);
                    if (bFlagIDS)
                        CamuEye.Timing.Framerate.Set(4000);
                    if (bFlagBasler)
                        camBasler.Parameters[PLCamera.AcquisitionFrameRateEnable].SetValue(false);
                }
                else
                {
                    string sLineFrames;
                    int iFrameIndex;
                    int iFrameValue;
                    sLineFrames = cobFPSNOL.SelectedItem.ToString();
                    iFrameIndex = sLineFrames.IndexOf(' ');
                    iFrameValue = Convert.ToInt16(sLineFrames.Substring(0, iFrameIndex));
                    if (bFlagximea)
                    {
                        float fMax;
                        xiCam1.GetParam("framerate:max", out fMax);
                        if (iFrameValue > fMax)
                            iFrameValue = (int)Math.Floor((decimal)fMax);
                        xiCam1.SetParam("acq_timing_mode", 1);
                        xiCam1.SetParam("framerate", iFrameValue);
                    }
                    if (bFlagIDS)
                        CamuEye.Timing.Framerate.Set(iFrameValue);
                    if (bFlagBasler)
                    {
                        camBasler.Parameters[PLCamera.AcquisitionFrameRateEnable].SetValue(true);
                        camBasler.Parameters[PLCamera.AcquisitionFrameRate].SetValue(iFrameValue);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                StatusMessageShow(43, true, false);
                bFlagCamError = true;
                return false;
            }
        }
        private Bitmap beschriftenBild(Bitmap imgOrig, string sBeschriftung)
        {
            Bitmap img;
            Graphics fwimg = this.CreateGraphics();
            Rectangle rectDimension = new Rectangle(0, 0, imgOrig.Width, imgOrig.Height);
            img = new Bitmap(imgOrig).Clone(rectDimension, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (fwimg = Graphics.FromImage(img))

            {
                fwimg.DrawString(sBeschriftung, MainFont, Brushes.Red, pos);
                fwimg.Dispose();
            }
            return img;
        }
        private void SpeichernExport(bool bSpeichern, bool bExportVid)
        {
            bFlagSpeichernExport = true;
            //die Steuerelemente gehören dem UI-Thread: Änderungen dieses Threads werden dorthin übergeben
            this.BeginInvoke(new MethodInvoker(() =>
            {
                SetAnsicht();
                if (bSpeichern == true)
                {
                    btnSpeichern.Enabled = true;
                    btnVidExport.Enabled = false;
                }
                else if (bExportVid == true)
                {
                    btnSpeichern.Enabled = false;
                    btnVidExport.Enabled = true;
                }
            }));
            VideoFileWriter VidWrite = new VideoFileWriter();
            int iVidBitrate, iVidHeight, iVidWidth, iVidRate;
            int iVidBitrateDefault = 25;
            int iVidBitrateFactor;
            FileStream fs = null;
            FileStream fileStream = null;
            long lLenPCR = 0;

            if (cobBildRateVidExp.SelectedIndex != 0)
                iVidBitrateDefault = 90;

            if (bFlagAutomatik & chbSofortSpeichernVid.Checked)
            {
                string datum = DateTime.Now.ToString("yyyy-MM-dd__HH_mm_ss");
                sVideoExportPfad = dirEB[0] + "\\Vid" + datum + ".avi";
            }
            try
            {
                UserInfo(true, 53, false);
                if (bExportVid)
                {
                    if (bFlagLoadFromFileArray[0])
                    {
                        Bitmap bmpOne = null;
                        int iNr = cobSelectAufnahme[0].SelectedIndex;
                        try
                        {
                            bool bFile = false;
                            if (PCRFiles[iNr] != null)
                                bFile = true;
                            if (bFile == true)
                            {
                                fs = new FileStream(PCRFiles[iNr].ToString(), FileMode.Open);
                                fs.Seek(iLengthHeader, SeekOrigin.Begin);
                                byte[] by = new byte[5000000];
                                int iLaenge = fs.Read(by, 0, by.Length);
                                MemoryStream msOne = new MemoryStream(by);
                                lLenPCR = getImageLengthFromPCR(fs);
                                bmpOne = new Bitmap(msOne);
                                msOne.Close();
                                msOne.Dispose();
                            }
                        }
                        catch
                        {
                            UserInfo(false, 0, true);
                            StatusMessageShow(11, true, true);
                        }
                        //Bild laden und Bitmap erstellen
                        iVidWidth = bmpOne.Width;
                        iVidHeight = bmpOne.Height;
                    }
                    else
                    {
                        iVidWidth = ImgPuffer[iPufferBildzuordnung[1]].Width;
                        iVidHeight = ImgPuffer[iPufferBildzuordnung[1]].Height;
                    }
                    iVidRate = cobVidQualitaet.SelectedIndex + 2;
                    if (iVidRate == 4)
                        iVidRate = 6;
                    iVidBitrateFactor = Convert.ToInt32(iVidWidth * iVidHeight * iVidBitrateDefault * iVidRate * 0.07);
                    iVidBitrate = iVidBitrateFactor / 1000;
                    iVidBitrate = iVidBitrate * 1000;
                    VidWrite.Open(sVideoExportPfad, iVidWidth, iVidHeight, iVidBitrateDefault, AForge.Video.FFMPEG.VideoCodec.MPEG4, iVidBitrate);
                }
                Rectangle aoi = new Rectangle();
                int iPuffLaenge = 1;
                if (bSpeichern == true || cobSelAufnahmeMainNOL.SelectedIndex == 0)
                {
                    iPuffLaenge = PufferEndeErmitteln(true, 0);
                    aoi = new Rectangle(0, 0, ImgPuffer[iPufferBildzuordnung[1]].Width, ImgPuffer[iPufferBildzuordnung[1]].Height);
                }
                else if (bExportVid == true && cobSelAufnahmeMainNOL.SelectedIndex != 0)
                {
                    iPuffLaenge = Convert.ToInt32(fs.Length / (lLenPCR + 100));
                }
                bFlagSpeichernExportAbbrechen = false;
                int iProgMaximum = iPuffLaenge;
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    progBar.Value = 1;
                    progBar.Maximum = iProgMaximum;
                }));
                Graphics fwimg = this.CreateGraphics();
                MemoryStream ms = new MemoryStream();
                if (bSpeichern == true)
                {
                    string datum, sUhrzeit;
                    datum = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    byte[] bDatum = StringToByteArray(datum);
                    byte[] nameArr = new byte[iLengthRecName];
                    if (txtAufnName.Text.Length <= 80)
                    {
                        string sTempName = txtAufnName.Text;
                        if (sTempName.StartsWith("<") || sTempName == null)
                            sTempName = ";";
                        byte[] nameArrTemp = StringToByteArray(sTempName);
                        for (int i = 0; i < iLengthRecName; i++)
                        {
                            if ((nameArrTemp.Length - 1) < i)
                                nameArr[i] = (byte)';';
                            else
                                nameArr[i] = nameArrTemp[i];
                        }
                    }
                    sUhrzeit = DateTime.Now.ToString("yyyy-MM-dd__HH_mm_ss");
                    fileStream = new FileStream(dirEB[0] + "\\Rec" + sUhrzeit + ".pcr", FileMode.Create);
                    fileStream.Write(bDatum, 0, bDatum.Length);
                    fileStream.Seek(0, SeekOrigin.End);
                    fileStream.Write(nameArr, 0, nameArr.Length);
                }
                if (iBlockSave != 0)
                    iPuffLaenge = iBlockSave;
                for (int i = 1; i <= iPuffLaenge; i++)
                {
                    if (bExportVid && bFlagLoadFromFileArray[0])
                    {
                        Bitmap bmpFrame = getBitmapFromStream(fs, lLenPCR, i);
                        VidWrite.WriteVideoFrame(bmpFrame);
                        bmpFrame.Dispose();
                    }
                    else
                    {
                        //Speichern
                        if (!chbBeschriften.Checked)
                        {
                            if (bSpeichern == true)
                            {
                                byte[] bTemp = StringToByteArray(sPufferBeschriftung[iPufferBildzuordnung[i]]);
                                byte[] bBeschrift = new byte[215];
                                for (int a = 0; a < 215; a++)
                                {
                                    if ((bTemp.Length - 1) < a)
                                        bBeschrift[a] = (byte)';';
                                    else
                                        bBeschrift[a] = bTemp[a];
                                }

                                ms.Seek(0, SeekOrigin.Begin);
                                ImgPuffer[iPufferBildzuordnung[i]].Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                                ms.Write(bBeschrift, 0, bBeschrift.Length);
                                fileStream.Seek(0, SeekOrigin.End);
                                ms.WriteTo(fileStream);
                            }
                            //Video exportieren
                            if (bExportVid == true)
                            {
                                Bitmap imgKopie = new Bitmap(ImgPuffer[iPufferBildzuordnung[i]]);
                                Bitmap img = imgKopie.Clone(aoi, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                                imgKopie.Dispose();

                                using (fwimg = Graphics.FromImage(img))
                                {
                                    fwimg.DrawString(sPufferBeschriftung[iPufferBildzuordnung[i]], MainFont, Brushes.Red, pos);
                                    fwimg.Dispose();
                                }
                                VidWrite.WriteVideoFrame(img);
                                img.Dispose();
                                img = null;
                            }
                        }
                    }
                    this.BeginInvoke(new Action<int>(iWert => progBar.Value = iWert), i);
                    if (bFlagSpeichernExportAbbrechen)
                    {
                        break;
                    }
                }
                if (bExportVid)
                {
                    VidWrite.Close();
                    if (fs != null)
                        fs.Close();
                }


                if (bSpeichern)
                    fileStream.Close();
                if (bExportVid && bFlagSpeichernExportAbbrechen)
                {
                    StatusMessageShow(8, false, true);
                }
                else if (bSpeichern && bFlagSpeichernExportAbbrechen)
                {
                    File.Delete(fileStream.Name);
                    StatusMessageShow(9, false, true);
                }
                else
                {
                    StatusMessageShow(10, false, true);
                }
                UserInfo(false, 0, true);
            }
            catch
            {
                UserInfo(false, 0, true);
                StatusMessageShow(11, true, true);
                if (fileStream != null)
                    fileStream.Close();
                if (fs != null)
                    fs.Close();
                try { VidWrite.Close(); } // gibt die Videodatei frei; ein Fehler dabei ist schon gemeldet
                catch { }
            }
            this.BeginInvoke(new MethodInvoker(() =>
            {
                progBar.Value = 1;
                ChangeControlText(btnSpeichern, 0);
                ChangeControlText(btnVidExport, 0);

                if (bSpeichern == true)
                {
                    GetAufnahmenInfo(0);
                    LadenAns(0);
                }
                if (bFlagAutomatik)
                    ThreadKommStart();
                bFlagSpeichernExport = false;
                SetAnsicht();
                pcbIndSpeichern.Visible = false;
            }));

            evClosing.Set();
            thSpeichern.Abort();
        }
        private void btnSpeichern_Click(object sender, EventArgs e)
        {
            if (iBlockSave != 0)
            {
                MessageBox.Show(GetMessageString(78));
            }
            if (bFlagSpeichernExport)
            {
                ChangeControlText(btnSpeichern, 0);
                bFlagSpeichernExportAbbrechen = true;
                return;
            }
            thSpeichern = new Thread(delegate ()
            {
                SpeichernExport(true, false);
            });
            thSpeichern.Start();
            ChangeControlText(btnSpeichern, 1);
            this.Refresh();
            pcbIndSpeichern.Visible = true;

        }
        private void btnVidExport_Click(object sender, EventArgs e)
        {
            if (bFlagSpeichernExport)
            {
                bFlagSpeichernExportAbbrechen = true;
                ChangeControlText(btnVidExport, 0);
            }
            else if (cobVidQualitaet.SelectedItem == null)
            {
                StatusMessageShow(47, true, false);
            }

            else
            {
                sVideoExportPfad = null;
                if (saveFileDialogVideo.ShowDialog() == DialogResult.OK)
                {
                    if (saveFileDialogVideo.FileName != null)
                    {
                        if (!saveFileDialogVideo.FileName.Contains(".avi"))
                            sVideoExportPfad = saveFileDialogVideo.FileName + ".avi";
                        else
                            sVideoExportPfad = saveFileDialogVideo.FileName;
                        ChangeControlText(btnVidExport, 1);
                        thSpeichern = new Thread(delegate ()
                        {
                            SpeichernExport(false, true);
                        });
                        thSpeichern.Start();
                    }
                }
            }
        }
        private void CreateTimeStampFile()
        {
            DirectoryInfo dir;
            if (!chbSlotsDeaktivieren.Checked)
                dir = dirEB[0];
            else
                dir = new DirectoryInfo(sPathDirekt);
            try
            {
                using (StreamWriter writer = File.CreateText(dir + "\\timestamp.txt"))
                {
                    writer.WriteLine(DateTime.Now.ToString());
                    if (!bFlagAutomatik)
                        if (!txtAufnName.Text.StartsWith("<"))
                            writer.WriteLine(txtAufnName.Text);
                }
            }
            catch { }
        }
        private void btnAufnSlotsChangeNOL_Click(object sender, EventArgs e)
        {
            if (panAufnSlots.Visible)
            {
                panAufnSlotsEinst.Visible = true;
                panAufnSlots.Visible = false;
            }
            else
            {
                panAufnSlotsEinst.Visible = false;
                panAufnSlots.Visible = true;
                GetAufnahmenInfo(0);
            }
        }
        private void rdbPathSlotsStandard_CheckedChanged(object sender, EventArgs e)
        {
            if (!rdbPathSlotsStandard.Checked || bFlagBlockEvent) return;

            bool bEnable = btnSpeichern.Enabled;

            btnSpeichern.Enabled = false;
#if PELMEVEX
            sPathSlots = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\pelmevex OC29 Software\";
#else
            sPathSlots = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\X.Lite ProCap\";
#endif
            txtPathSlotsNOL.Text = sPathSlots;
            btnPathSlotsChange.Enabled = false;

            if (bEnable)
                btnSpeichern.Enabled = true;
        }
        private void rdbPathSlotsIndividual_CheckedChanged(object sender, EventArgs e)
        {
            if (!rdbPathSlotsIndividual.Checked || bFlagBlockEvent) return;

            bool bEnable = btnSpeichern.Enabled;

            btnSpeichern.Enabled = false;
            btnPathSlotsChange.Enabled = true;
            if (FolderBrowse.ShowDialog() == DialogResult.OK)
            {
                txtPathSlotsNOL.Text = sPathSlots = FolderBrowse.SelectedPath;
                if (!txtPathSlotsNOL.Text.EndsWith(@"\"))
                    txtPathSlotsNOL.Text = sPathSlots = txtPathSlotsNOL.Text + @"\";
            }
            else
            {
                rdbPathSlotsStandard.Checked = true;
            }

            if (bEnable)
                btnSpeichern.Enabled = true;
        }
        private void btnPathSlotsChange_Click(object sender, EventArgs e)
        {
            bool bEnable = btnSpeichern.Enabled;
            btnSpeichern.Enabled = false;
            if (FolderBrowse.ShowDialog() == DialogResult.OK)
            {
                txtPathSlotsNOL.Text = sPathSlots = FolderBrowse.SelectedPath;
                if (!txtPathSlotsNOL.Text.EndsWith(@"\"))
                    txtPathSlotsNOL.Text = sPathSlots = txtPathSlotsNOL.Text + @"\";
            }
            if (bEnable)
                btnSpeichern.Enabled = true;
        }
        private void txtPathSlotsNOL_Enter(object sender, EventArgs e)
        {
            txtEnter((TextBox)sender);
        }
        private void btnSlotsAnzahlChange_Click(object sender, EventArgs e)
        {
            btnSpeichern.Enabled = false;
        }
        private void txtSlotsAnzahl_Enter(object sender, EventArgs e)
        {
            txtEnter((TextBox)sender);
        }
        private void txtSlotsAnzahl_Leave(object sender, EventArgs e)
        {
            if (bFlagBlockEvent)
                return;
            if (!txtSlotsAnzahlVerifizieren())
            {
            }
            GetAufnahmenInfo(0);
        }
        private void txtSlotsAnzahl_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)
            {
                if (!txtSlotsAnzahlVerifizieren())
                {
                }
                GetAufnahmenInfo(0);
            }
        }
        private bool txtSlotsAnzahlVerifizieren()
        {
            try
            {
            }
            catch
            {
                return false;
            }
            return true;
        }
        private void Loeschen(int iStart, int iEnde)
        {
            this.Refresh();
            UserInfo(true, 54, false);
            bFlagLoeschen = true;
            SetAnsicht();
            try
            {
                if (cobSelAufnahmeMainNOL.SelectedIndex == 0 && !chbSlotsDeaktivieren.Checked)
                {
                    int iPuffLaenge = PufferEndeErmitteln(true, 0);
                    if (iEnde == iPuffLaenge)
                    {
                        for (int i = iStart; i <= iEnde; i++)
                        {
                            ImgPuffer[iPufferBildzuordnung[i]].Dispose();
                            sPufferBeschriftung[iPufferBildzuordnung[i]] = null;
                            iPufferBildzuordnung[i] = 0;
                        }
                    }
                    else
                    {
                        for (int i = 1; i <= iPuffLaenge - iEnde; i++)
                        {
                            ImgPuffer[iPufferBildzuordnung[i]] = null;
                            sPufferBeschriftung[iPufferBildzuordnung[i]] = null;
                            ImgPuffer[iPufferBildzuordnung[i]] = ImgPuffer[iPufferBildzuordnung[i + iEnde]];
                            sPufferBeschriftung[iPufferBildzuordnung[i]] = sPufferBeschriftung[iPufferBildzuordnung[i + iEnde]];
                        }
                        for (int i = iPuffLaenge; i > iPuffLaenge - iEnde; i--)
                        {
                            ImgPuffer[iPufferBildzuordnung[i]] = null;
                            sPufferBeschriftung[iPufferBildzuordnung[i]] = null;
                            iPufferBildzuordnung[i] = 0;
                        }
                    }
                }
                StatusMessageShow(12, false, true);
            }
            catch
            {
                StatusMessageShow(13, false, false);
            }
            finally
            {
                UserInfo(false, 0, true);
                bFlagLoeschen = false;
                SetAnsicht();
            }
            GetAufnahmenInfo(0);
            LadenAns(0);
        }
        private void Loeschen(bool bAll)
        {
            UserInfo(true, 54, false);
            bFlagLoeschen = true;
            SetAnsicht();
            try
            {
                this.Refresh();
                int iNr = cobSelAufnahmeMainNOL.SelectedIndex;
                if (cobSelAufnahmeMainNOL.SelectedIndex == 0 && !chbSlotsDeaktivieren.Checked)
                    PufferLeeren();
                else
                {
                    if (!chbSlotsDeaktivieren.Checked)
                        PCRFiles[cobSelAufnahmeMainNOL.SelectedIndex].Delete();
                    else
                    {
                        DirectoryInfo dir = new DirectoryInfo(sPathDirekt);
                        foreach (var item in dir.GetFiles())
                        {
                            item.Delete();
                        }
                    }
                }
                if (!bFlagAutomatik)
                    GetAufnahmenInfo(0);
                StatusMessageShow(12, false, true);
                evLoeschen.Set();
            }
            catch (Exception x)
            {
                MessageBox.Show(x.ToString());
                StatusMessageShow(13, false, true);
            }
            finally
            {
                UserInfo(false, 0, true);
                bFlagLoeschen = false;
                SetAnsicht();
            }
        }
        private void LoeschenStream(long iStart, long iEnde)
        {
            FileStream fsNew = null;
            int iNr = cobSelAufnahmeMainNOL.SelectedIndex;
            UserInfo(true, 54, false);
            bFlagLoeschen = true;
            SetAnsicht();
            try
            {
                this.Refresh();
                string sSourceFile, sDestinationFile;
                long lSeekStartImage, lImageEnde;
                byte[] barrImageTemp;
                byte[] barrHeader;
                sSourceFile = fsImageShow[0].Name;
                sDestinationFile = sSourceFile + "temp";
                lSeekStartImage = (iStart * fsImageLength[0]) + 100;
                lImageEnde = iEnde * fsImageLength[0];

                fsNew = new FileStream(sDestinationFile, FileMode.Create);

                barrImageTemp = new byte[fsImageLength[0]];
                barrHeader = new byte[iLengthHeader];
                //Header lesen
                fsImageShow[0].Seek(0, SeekOrigin.Begin);
                int iTemp = fsImageShow[0].Read(barrHeader, 0, barrHeader.Length);
                fsNew.Write(barrHeader, 0, barrHeader.Length);
                fsNew.Seek(0, SeekOrigin.End);


                fsImageShow[0].Seek(lSeekStartImage, SeekOrigin.Begin);
                while ((fsImageShow[0].Read(barrImageTemp, 0, barrImageTemp.Length) > 0))
                {
                    if (fsImageShow[0].Position > lImageEnde)
                        break;
                    fsNew.Write(barrImageTemp, 0, barrImageTemp.Length);
                }

                fsImageShow[0].Close();
                File.Delete(sSourceFile);
                fsNew.Close();
                File.Move(sDestinationFile, sSourceFile);
            }

            catch (Exception)
            {
                StatusMessageShow(13, false, true);
                if (fsNew != null)
                    fsNew.Close();
            }
            finally
            {
                UserInfo(false, 0, true);
                bFlagLoeschen = false;
                SetAnsicht();
            }
            GetAufnahmenInfo(0);
            cobSelAufnahmeMainNOL.SelectedIndex = iNr;
            LadenAns(0);
        }
        private void btnVorherLoeschen_Click(object sender, EventArgs e)
        {
            if (!SetAnsichtSchneiden())
                return;
            //das Schneiden liest und ändert Steuerelemente: es läuft auf dem UI-Thread, nach diesem Klick
            this.BeginInvoke(new WaitCallback(VorherLoeschen), new object[] { null });
        }
        private void VorherLoeschen(object State)
        {
            if (!bShowStream[0])
                Loeschen(1, trbEinzelschritt.Value - 1);
            else
                LoeschenStream(trbEinzelschritt.Value - 1, trbEinzelschritt.Maximum);
        }
        private void btnNachherLoeschen_Click(object sender, EventArgs e)
        {
            if (!SetAnsichtSchneiden())
                return;
            this.BeginInvoke(new WaitCallback(NachherLoeschen), new object[] { null });
        }
        private void NachherLoeschen(object State)
        {
            if (!bShowStream[0])
            {
                if (cobSelAufnahmeMainNOL.SelectedIndex == 0)
                    Loeschen(trbEinzelschritt.Value + 1, PufferEndeErmitteln(true, 0));
            }
            else
                LoeschenStream(1, trbEinzelschritt.Value + 1);
        }
        private bool SetAnsichtSchneiden()
        {
            evAbspielenEnde.Reset();
            bFlagAbspielenStop = true;
            if (!evAbspielenEnde.WaitOne(1000))
                return false;
            btnPlayStopNOL.Enabled = bFlagAbspielenPause = false;
            btnVorherLoeschenNOL.Visible = btnNachherLoeschenNOL.Visible = trbEinzelschritt.Visible = false;
            if (trbEinzelschritt.Value == trbEinzelschritt.Minimum || trbEinzelschritt.Value == trbEinzelschritt.Maximum)
            {
                StatusMessageShow(26, true, true);
                return false;
            }
            return true;
        }
        private void btnLoeschen_Click(object sender, EventArgs e)
        {
            this.Refresh();
            for (int i = 1; i <= 4; i++)
            {
                bFlagBlockEvent = true;
                cobSelectAufnahme[i].SelectedIndex = cobSelectAufnahme[i].Items.Count - 1;
                bFlagBlockEvent = false;
            }
            if (chbSlotsDeaktivieren.Checked)
                if (FolderBrowse.ShowDialog() == DialogResult.OK)
                    sPathDirekt = FolderBrowse.SelectedPath;
                else
                    return;
            ThreadPool.QueueUserWorkItem(new WaitCallback(LoeschenHand));
        }
        private void LoeschenHand(object state)
        {
            Loeschen(true);

        }
        private void cobSelAufnahmeMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            LadenAns(0);
        }
        private void cobSelAufnahmeVgl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            LadenAns(1);
        }
        private void cobSelAufnahmeVgl2_SelectedIndexChanged(object sender, EventArgs e)
        {
            LadenAns(2);
        }
        private void cobSelAufnahmeVgl3_SelectedIndexChanged(object sender, EventArgs e)
        {
            LadenAns(3);
        }
        private void cobSelAufnahmeVgl4_SelectedIndexChanged(object sender, EventArgs e)
        {
            LadenAns(4);
        }
        private void LadenAns(int iNummer)
        {
            if (bFlagBlockEvent || bFlagStart)
                return;
            if (cobSelectAufnahme[iNummer].SelectedIndex == cobSelectAufnahme[iNummer].Items.Count - 1 && iNummer != 0)
            {
                pbxVerglAns[iNummer].Image = null;
                bFlagAbspVerglAns[iNummer] = false;
                bShowStream[iNummer] = false;
            }
            else
            {
                Bitmap bmp = null;
                this.Refresh();
                int iNr = cobSelectAufnahme[iNummer].SelectedIndex;
                bool bDouble = false;
                for (int i = 1; i <= 4; i++)
                {
                    if (i == iNummer || iNummer == 0 || cobSelectAufnahme[i].SelectedIndex == cobSelectAufnahme[i].Items.Count - 1)
                        continue;

                    if (iNr == cobSelectAufnahme[i].SelectedIndex && cobSelectAufnahme[i].SelectedIndex != 0)
                        bDouble = true;
                }
                if (bDouble)
                {
                    StatusMessageShow(79, true, true);
                    cobSelectAufnahme[iNummer].SelectedIndex = 0;
                    return;
                }
                if (cobSelectAufnahme[iNummer].SelectedIndex == 0)
                {
                    try
                    {
                        Thread.Sleep(iExposureMax);
                        if (iPufferBildzuordnung[1] != 0)
                            bmp = (Bitmap)ImgPuffer[iPufferBildzuordnung[1]].Clone();
                        bFlagLoadFromFileArray[iNummer] = false;
                        bShowStream[iNummer] = false;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString());
                    }
                }
                else
                {
                    try
                    {
                        bool bFile = false;
                        if (PCRFiles[iNr] != null)
                            bFile = true;
                        if (bFile == true)
                        {
                            FileStream fs = new FileStream(PCRFiles[iNr].ToString(), FileMode.Open);
                            fs.Seek(iLengthHeader, SeekOrigin.Begin);
                            byte[] by = new byte[5000000];
                            int iLaenge = fs.Read(by, 0, by.Length);
                            fs.Close();
                            fs.Dispose();
                            MemoryStream ms = new MemoryStream(by);
                            bmp = new Bitmap(ms);
                            bShowStream[iNummer] = true;
                            ms.Close();
                            ms.Dispose();
                        }
                        else
                            bmp = (Bitmap)Image.FromFile(dirEB[iNummer].ToString() + "IMG_" + 1 + ".bmp");
                    }
                    catch (Exception)
                    {
                        StatusMessageShow(82, true, false);
                    }
                    bFlagLoadFromFileArray[iNummer] = true;
                }
                if (iNummer == 0)
                {
                    if (bFlagDirektspeichern && cobSelectAufnahme[iNummer].SelectedIndex == 0)
                        btnAufnahmeNOL.Enabled = false;
                    else
                        btnAufnahmeNOL.Enabled = true;
                    if (iPufferBildzuordnung[1] != 0)
                        btnSpeichern.Enabled = true;
                    else
                        btnSpeichern.Enabled = false;
                    if (bmp == null)
                    {
                        btnVidExport.Enabled = false;
                        chbAbspielenStartNOL.Enabled = false;
                    }

                    else
                    {
                        btnVidExport.Enabled = true;
                        chbAbspielenStartNOL.Enabled = true;
                    }
                    if (bmp != null)
                        DrawImage("", 0, bmp, "");
                }
                if (iNummer > 0)
                {
                    if (bmp != null)
                        bFlagAbspVerglAns[iNummer] = true;
                    else
                        bFlagAbspVerglAns[iNummer] = false;
                    pbxVerglAns[iNummer].Image = bmp;
                    if (pbxVerglAns[1].Image != null || pbxVerglAns[2].Image != null || pbxVerglAns[3].Image != null || pbxVerglAns[4].Image != null)
                        chbAbspielenStartNOL.Enabled = true;
                    else
                        chbAbspielenStartNOL.Enabled = false;
                }
                SetAnsicht();
            }
        }
        private void DrawImage(string sFileName, int iPufferNummer, Bitmap Img, string sBeschriftung)
        {
            try
            {
                buffContext = BufferedGraphicsManager.Current;
                Image imgAnzeige;
                if (Img != null)
                    imgAnzeige = (Bitmap)Img;
                else if (sFileName != "")
                    imgAnzeige = Image.FromFile(sFileName);
                else
                    imgAnzeige = (Bitmap)ImgPuffer[iPufferBildzuordnung[iPufferNummer]].Clone();
                if (imgAnzeige.Width != iImgWidthSetRec || imgAnzeige.Height != iImgHeightSetRec || bFlagImgChange)
                    SetRec(imgAnzeige.Width, imgAnzeige.Height);

                Graphics gFenster = this.CreateGraphics();
                buffGraph = buffContext.Allocate(gFenster, rectImgAnzeige);
                buffGraph.Graphics.DrawImage(imgAnzeige, rectImgAnzeige);

                if (sBeschriftung != "")
                    buffGraph.Graphics.DrawString(sBeschriftung, MainFont, Brushes.Red, new Point(rectImgAnzeige.X + 10, rectImgAnzeige.Y + 10));
                buffGraph.Render();
                buffGraph.Dispose();
                gFenster.Dispose();
                imgAnzeige.Dispose();
            }
            catch
            {
                if (!bTriggerStop && !bFlagStopAufnahme && !bFlagSpeichernExportAbbrechen)
                    StatusMessageShow(37, true, false);
            }
        }
    }
}
