/*
 * Connects to one camera from the XIMEA, Basler pylon or IDS uEye SDKs and keeps the form's
 * recording, exposure, gain, crop and frame-rate controls in step with it. CamMainConnect picks
 * the first camera that opens and sets exactly one of bFlagximea, bFlagBasler or bFlagIDS; every
 * later camera method branches on those flags. CamBasicParaReadSet then reads the camera's limits,
 * clamps the saved control values into them and sends them to the camera. Frames reach safeImage
 * either by a direct XIMEA call or through a handshake between CamGetImage and the Basler or IDS
 * event handlers, using bFlagImAvailable and evImageAvailable. Once bFlagCamError is set, the
 * color, crop, grab and start/stop methods return early.
 */
using System;
using System.Windows.Forms;
using xiApi.NET;
using Basler.Pylon;
using uEye;
using System.Drawing;

namespace CalteLor
{
    public partial class Main : Form
    {
        /// <summary>
        /// Toggles direct-save mode. Turning it on locks the recording selector and clears both
        /// immediate-save options. Turning it off refreshes the recording info. Both paths end with
        /// a view refresh.
        /// </summary>
        private void btnDirektspeichernAktiv_Click(object sender, EventArgs e)
        {
            if (!bFlagDirektspeichern)
            {
                //Aktiveren
                bFlagDirektspeichern = true;
                cobSelAufnahmeMainNOL.Enabled = false;
                lblindikatorDirektspeichern.Visible = true;

                // Direct saving and the immediate-save options are not left on together.
                if (chbSofortSpeichernEB.Checked) chbSofortSpeichernEB.Checked = false;
                if (chbSofortSpeichernVid.Checked) chbSofortSpeichernVid.Checked = false;

                //wenn Protokolltriggerung -> alle aus -> nur Dateigroessentriggerung                
                if (rdbProtokollTriggerNOL.Checked) cobSelectTriggerMode.SelectedIndex = 1;

                bFlagBlockEvent = true;
               
                bFlagBlockEvent = false;

                lblPathInfo.Visible = true;
                ChangeControlText(btnDirektspeichernAktiv, 1);
            }
            else
            {
                //deaktiveren
                bFlagDirektspeichern = false;
                // Unchecking here can raise chbSlotsDeaktivieren_CheckedChanged, which also
                // reloads the info and view unless bFlagBlockEvent is set.
                chbSlotsDeaktivieren.Checked = false;
                GetAufnahmenInfo(0);
                
                lblPathInfo.Visible = false;
                ChangeControlText(btnDirektspeichernAktiv, 0);
            }
            SetAnsicht();
        }

        /// <summary>
        /// bFlagBlockEvent lets code change this checkbox without reloading the recording info.
        /// </summary>
        private void chbSlotsDeaktivieren_CheckedChanged(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;
            GetAufnahmenInfo(0);
            SetAnsicht();
        }

        private void trbDauerAufnahme_Scroll(object sender, EventArgs e)
        {
            // The slider counts in the chosen unit and iDauerAufnahmeFaktor turns it into
            // milliseconds, e.g. 3 in seconds gives 3 × 1000 = 3000 ms.
            iDauerAufnahmems = trbDauerAufnahme.Value*iDauerAufnahmeFaktor;
            txtDauerAufnahmeNOL.Text = trbDauerAufnahme.Value.ToString();
        }

        private void txtDauerAufnahme_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r') //exit on enter
            {
                changeDauerAufnahme();
                txtLeave(txtDauerAufnahmeNOL, trbDauerAufnahme);
            }
        }

        private void txtDauerAufnahme_Leave(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;
            changeDauerAufnahme();            
            txtLeave(txtDauerAufnahmeNOL, trbDauerAufnahme);
        }

        /// <summary>
        /// Applies the typed duration only if it parses and lies within the slider range; otherwise
        /// the text box is reset to the slider's current value.
        /// </summary>
        private void changeDauerAufnahme()
        {
            if (txtEingKontrAufnahme(txtDauerAufnahmeNOL.Text, trbDauerAufnahme.Minimum, trbDauerAufnahme.Maximum))
            {
                trbDauerAufnahme.Value = Convert.ToInt16(txtDauerAufnahmeNOL.Text);
                iDauerAufnahmems = trbDauerAufnahme.Value * iDauerAufnahmeFaktor;
            }
            else txtDauerAufnahmeNOL.Text = trbDauerAufnahme.Value.ToString();
        }

        /// <summary>
        /// The text box always follows the slider, but a change is only flagged as a pending
        /// setting while bFlagStart is false.
        /// </summary>
        private void trbExposure_Scroll(object sender, EventArgs e)
        {
            txttrbExposureNOL.Text = trbExposure.Value.ToString();
            if (bFlagStart) return;
            bFlagSettingChange = true;
        }

        private void txtExposure_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r') //exit on enter
            {
                changeExposure();
                txtLeave(txttrbExposureNOL, trbExposure);
            }
        }

        private void txtExposure_Leave(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;
            changeExposure();            
            txtLeave(txttrbExposureNOL, trbExposure);
        }

        /// <summary>
        /// Unlike the slider handler, a valid typed exposure flags the change even while bFlagStart
        /// is set.
        /// </summary>
        private void changeExposure()
        {
            if (txtEingKontrAufnahme(txttrbExposureNOL.Text, trbExposure.Minimum, trbExposure.Maximum))
            {
                trbExposure.Value = Convert.ToInt16(txttrbExposureNOL.Text);
                bFlagSettingChange = true;                
            }
            else txttrbExposureNOL.Text = trbExposure.Value.ToString();
        }
        
        private void trbGain_Scroll(object sender, EventArgs e)
        {
            txttrbGainNOL.Text = trbGain.Value.ToString();
            if (bFlagStart) return;
            bFlagSettingChange = true;
        }

        private void txtGain_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r') //exit on enter
            {
                changeGain();
                txtLeave(txttrbGainNOL, trbGain);
            }
        }

        private void txtGain_Leave(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;
            changeGain();
            txtLeave(txttrbGainNOL, trbGain);
        }

        private void changeGain()
        {
            if (txtEingKontrAufnahme(txttrbGainNOL.Text, trbGain.Minimum, trbGain.Maximum))
            {
                trbGain.Value = Convert.ToInt16(txttrbGainNOL.Text);
                bFlagSettingChange = true;
            }
            else txttrbGainNOL.Text = trbGain.Value.ToString();
        }

        /// <summary>
        /// Validates typed input as a 16-bit integer within [iValMin, iValMax]. An out-of-range
        /// number shows message 38 with the range appended. Text that is not a number, or too large
        /// for Int16 (e.g. "40000"), throws and shows message 39 instead; both cases return false.
        /// </summary>
        private bool txtEingKontrAufnahme(string sVal, int iValMin, int iValMax)
        {
            try
            {
                if (Convert.ToInt16(sVal) >= iValMin && Convert.ToInt16(sVal) <= iValMax) return true;
                StatusMessageShow(GetMessageString(38) + iValMin.ToString() + " - " + iValMax.ToString() + "!", true, false);
                return false;
            }
            catch
            {
                StatusMessageShow(39, true, false);
                return false;
            }
        }

        private void txtAufnAbspEnter(object sender, EventArgs e)
        {
            txtEnter((TextBox)sender);
        }

        /// <summary>
        /// Maps the combo index to a GDI+ rotation: 0 none, 1 270°, 2 90°, 3 180°. Any other index
        /// leaves bRotate unchanged.
        /// </summary>
        private void cobDrehenSel_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (cobDrehenSelNOL.SelectedIndex)
            {
                case 0: bRotate = RotateFlipType.RotateNoneFlipNone; break;
                case 1: bRotate = RotateFlipType.Rotate270FlipNone; break;
                case 2: bRotate = RotateFlipType.Rotate90FlipNone; break;
                case 3: bRotate = RotateFlipType.Rotate180FlipNone; break;
            }
        }

        #region ImageCrop Start

        /// <summary>
        /// While the mouse is held on the slider (bFlagBlockMouse), only the step snapping runs.
        /// The ROI change is flagged once on MouseUp instead of on every intermediate value.
        /// </summary>
        private void trbImgHeight_ValueChanged(object sender, EventArgs e)
        {
            CalcHeight();

            if (bFlagStart || bFlagBlockMouse) return;
            bFlagROIChanged = true;
     
        }

        private void trbImgHeight_MouseDown(object sender, MouseEventArgs e)
        {
            bFlagBlockMouse = true;
        }

        /// <summary>
        /// Flags the ROI change even when bFlagStart is set, unlike the ValueChanged path.
        /// </summary>
        private void trbImgHeight_MouseUp(object sender, MouseEventArgs e)
        {
            CalcHeight();
            bFlagROIChanged = true;
            bFlagBlockMouse = false;
        }

        /// <summary>
        /// Snaps the height down to a multiple of iCamParaHeightSteps, with the step itself as the
        /// lowest value. With steps 16: 250 → 250/16 = 15 (integer division) → 240, and 10 → 16.
        /// Setting Value here can raise ValueChanged again; the second pass finds an aligned value
        /// and changes nothing.
        /// </summary>
        private void CalcHeight()
        {
            bFlagBlockEvent = true;
            if (trbImgHeight.Value <= iCamParaHeightSteps)
                trbImgHeight.Value = iCamParaHeightSteps;
            else trbImgHeight.Value = (int)(Math.Floor((decimal)(trbImgHeight.Value / iCamParaHeightSteps)) * iCamParaHeightSteps);
            bFlagBlockEvent = false;
            iSettingHeight = trbImgHeight.Value;
            lbltrbImgHeightWertNOL.Text = trbImgHeight.Value.ToString();
        }

        private void trbImgWidth_ValueChanged(object sender, EventArgs e)
        {
            CalcWidth();

            if (bFlagStart || bFlagBlockMouse) return;
            bFlagROIChanged = true;
        }

        private void trbImgWidth_MouseUp(object sender, MouseEventArgs e)
        {
            CalcWidth();
            bFlagROIChanged = true;
            bFlagBlockMouse = false;
        }

        private void trbImgWidth_MouseDown(object sender, MouseEventArgs e)
        {
            bFlagBlockMouse = true;
        }

        /// <summary>
        /// Same step snapping as CalcHeight, using iCamParaWidthSteps, e.g. 1000 with steps 16 → 62
        /// × 16 = 992.
        /// </summary>
        private void CalcWidth()
        {
            bFlagBlockEvent = true;
            if (trbImgWidth.Value <= iCamParaWidthSteps)
                trbImgWidth.Value = iCamParaWidthSteps;
            else trbImgWidth.Value = (int)(Math.Floor((decimal)(trbImgWidth.Value / iCamParaWidthSteps)) * iCamParaWidthSteps);
            bFlagBlockEvent = false;
            iSettingWidth = trbImgWidth.Value;
            lbltrbImgWidthWertNOL.Text = trbImgWidth.Value.ToString();

        }
        #endregion //ImageCrop Stop

        /// <summary>
        /// The two detail radio buttons each show their own panel and hide the other.
        /// </summary>
        private void rdbAufnDetail2_CheckedChanged(object sender, EventArgs e)
        {
            panAufnDetail2.Visible = true;
            panAufnDetail1.Visible = false;
        }

        private void rdbAufnDetail1_CheckedChanged(object sender, EventArgs e)
        {
            panAufnDetail2.Visible = false;
            panAufnDetail1.Visible = true;
        }

        private void btnAufnDauerEinheitChange_Click(object sender, EventArgs e)
        {
            if (panAufnDauer.Visible)
            {
                panAufnDauerEinheit.Visible = true;
                panAufnDauer.Visible = false;
            }
            else
            {
                panAufnDauerEinheit.Visible = false;
                panAufnDauer.Visible = true;
            }

        }

        private void rdbAufnDauerEinh_CheckedChanged(object sender, EventArgs e)
        {
            ChangeAufnEinh_Sprache();
        }

        /// <summary>
        /// Reconfigures the duration slider for the chosen unit and recomputes iDauerAufnahmems.
        /// Milliseconds use a 100–1000 range with factor 1. Seconds, minutes and hours use
        /// 1–iAufnahmeSecondsMax with factors 1000, 60000 and 3600000, so 5 minutes gives 300000
        /// ms.
        /// </summary>
        private void ChangeAufnEinh_Sprache()
        {
            if (rdbAufnDauerEinhms.Checked)
            {
                // Maximum is raised before Value and Minimum are moved up, so the Value assignment
                // below stays inside the range a TrackBar accepts.
                trbDauerAufnahme.Maximum = 1000;
                lblAufnDauerNOL.Text = GetMessageString(65) + " [" + GetMessageString(66) + "]";
                if (trbDauerAufnahme.Value < 100)
                {
                    trbDauerAufnahme.Value = 100;
                    txtDauerAufnahmeNOL.Text = "100";
                }
                trbDauerAufnahme.Minimum = 100;
                iDauerAufnahmeFaktor = 1;
            }
            else
            {
                // Minimum is lowered first so an existing value is never below it when Maximum is
                // then reduced.
                trbDauerAufnahme.Minimum = 1;
                if (trbDauerAufnahme.Value > iAufnahmeSecondsMax)
                {
                    trbDauerAufnahme.Value = iAufnahmeSecondsMax;
                    txtDauerAufnahmeNOL.Text = "60";
                }
                trbDauerAufnahme.Maximum = iAufnahmeSecondsMax;
            }

            if (rdbAufnDauerEinhs.Checked)
            {
                iDauerAufnahmeFaktor = 1000;
                lblAufnDauerNOL.Text = GetMessageString(65) + " [" + GetMessageString(63) + "]";
            }
            
            if (rdbAufnDauerEinhmin.Checked)
            {
                iDauerAufnahmeFaktor = 60000;
                lblAufnDauerNOL.Text = GetMessageString(65) + " [" + GetMessageString(62) + "]";
            }
            
            if (rdbAufnDauerEinhh.Checked)
            {
                iDauerAufnahmeFaktor = 3600000;
                lblAufnDauerNOL.Text = GetMessageString(65) + " [" + GetMessageString(61) + "]";
            }

            // The typed text is checked against the new range. It is kept if it fits, otherwise
            // the text is replaced by the slider value.
            if (Convert.ToInt16(txtDauerAufnahmeNOL.Text) < trbDauerAufnahme.Minimum || Convert.ToInt16(txtDauerAufnahmeNOL.Text) > trbDauerAufnahme.Maximum )
                txtDauerAufnahmeNOL.Text = trbDauerAufnahme.Value.ToString();
            else trbDauerAufnahme.Value = Convert.ToInt32(txtDauerAufnahmeNOL.Text);
            iDauerAufnahmems = trbDauerAufnahme.Value * iDauerAufnahmeFaktor;

        }

        #region Camera

        /// <summary>
        /// Tries the three SDKs in order: XIMEA device 0, then the first Basler camera, then uEye.
        /// An exception from one attempt is swallowed and the loop moves to the next. A successful
        /// attempt breaks out, so at most one vendor flag is set. After connecting, the limits are
        /// read and the serial-code check must pass before the status bar turns green.
        /// </summary>
        private bool CamMainConnect()
        {
            bool bConnected = false;

            for (int i = 0; i <= 2; i++)
            {
                try
                {
                    if (i == 0)
                    {
                        //class instance
                        xiCam1 = new xiCam();
                        //open first device
                        xiCam1.OpenDevice(0);
                        // The flag is only set after OpenDevice returns, so a failed open leaves
                        // bFlagximea false.
                        bFlagximea = bConnected = true;
                        break;
                    }

                    if (i == 1)
                    {
                        camBasler = new Basler.Pylon.Camera();
                        converter = new PixelDataConverter();
                        camBasler.Open();
                        bFlagBasler = bConnected = true;
                        break;
                    }

                    if (i == 2)
                    {
                        CamuEye = new uEye.Camera();
                        CamuEye.Init();
                        bFlagIDS = true;
                        // A uEye camera counts as connected only if a serial number can be read;
                        // otherwise bFlagIDS is cleared again. The loop still ends here, as i == 2
                        // is the last attempt.
                        if (CamGetSerialNum() == null) bFlagIDS = false;
                        else bConnected = true;
                        break;
                    }

                }
                catch
                {                   
                }
            }
            if (!bConnected)
            {
                StatusMessageShow(1, true, true);
                writeToLog("No camera connected!");

                return false;
            }
            
            // The limits must be read first; a failure in either step aborts the connect without
            // the green status.
            if (!CamBasicParaReadSet()) return false;            
            if (!CamCodeAbfrage()) return false;

            statBarCamConnect.BackColor = System.Drawing.Color.Green;
            bFlagCamError = false;

            StatusMessageShow(51, false, true);
            writeToLog("Successfully connected to camera!");

            return true;
        }

        /// <summary>
        /// Closes the device for each vendor flag that is set. The flags themselves stay unchanged
        /// here.
        /// </summary>
        private void CamDisconnect()
        {
            if (bFlagximea)
            {
                xiCam1.CloseDevice();
            }
            if (bFlagBasler)
            {
                camBasler.Close();
            }
            if (bFlagIDS) 
            {
                CamuEye.Exit();
            }

            writeToLog("Successfully disconnected camera");    
        }

        /// <summary>
        /// Hashes the camera serial plus sSalt with SHA-256 and compares the uppercase hex form
        /// against entries 1 to 5 of sCamSerialNum. If none matches, it opens frmFreischalten with
        /// the serial and current language, and returns false.
        /// </summary>
        private bool CamCodeAbfrage()
        {
            string sCamSerial = CamGetSerialNum();

            System.Security.Cryptography.SHA256 s256Hashing = System.Security.Cryptography.SHA256.Create();
            byte[] bytesIn;
            byte[] bytesOut;
            // Hinzufügen von Salt zum String, bevor der Hash berechnet wird
            bytesIn = System.Text.Encoding.ASCII.GetBytes(sCamSerial + sSalt); 
            bytesOut = s256Hashing.ComputeHash(bytesIn);

            // The logo tooltip shows the serial whether or not the check passes.
            toolTip1.SetToolTip(this.picBoxLogo, "V4.0 " + GetMessageString(59) + " " + sCamSerial);
          
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each byte becomes two uppercase hex digits, giving a 64-character string.
            for (int i = 0; i < bytesOut.Length; i++)
            {
                sb.Append(bytesOut[i].ToString("X2"));
            }

            for (int i = 1; i <= 5; i++)
            {
                if (sb.ToString() == sCamSerialNum[i]){
                    return true;
                }
            }
            Form of = new frmFreischalten(sCamSerial, cobSprachumschaltungNOL.Text);
            of.Show(this);
            return false;
        }

        /// <summary>
        /// Returns the serial for whichever vendor flag is set, or "" when none is. CamMainConnect
        /// calls this right after setting bFlagIDS to probe a uEye camera.
        /// </summary>
        private string CamGetSerialNum()
        {
            string sReturn = "";
            if (bFlagximea) xiCam1.GetParam("device_sn", out sReturn);
            if (bFlagBasler) sReturn = camBasler.Parameters[PLCamera.DeviceSerialNumber].GetValue();

            if (bFlagIDS)
            {
                uEye.Types.CameraInfo CameraInfo;
                CamuEye.Information.GetCameraInfo(out CameraInfo);
                sReturn = CameraInfo.SerialNumber;                
            }
            return sReturn;
        }

        /// <summary>
        /// Starts from fallback limits, overwrites them with the connected camera's values, then
        /// fits the crop, exposure, gain, color, FPS and downsampling controls to them. Saved
        /// values come from the controls' current text. Any exception shows message 20 and returns
        /// false, leaving the controls partly updated.
        /// </summary>
        private bool CamBasicParaReadSet()
        {
            int minwidth = 100;
            int maxwidth = 1000;
            int minheight = 100;
            int maxheight = 1000;
            iCamParaWidthSteps = 16;
            iCamParaHeightSteps = 16;
            int maxgain = 0;
            int mingain = 0;
            int iscolor = 0;
            iCamParaFpsMax = 1000;
            int iCamMinExp = 100;
            int iCamMaxExp = 5000;
            int iSamplingNum = 0; 

            //Iniziell setzen
            CamSetDownsample(0);

            try
            {
                if (bFlagximea) //Abfrage der max- und min-Werte des Bildausschnittes und der Belichtungszeit der Kamera
                {                    
                    xiCam1.GetParam("width:max", out maxwidth);
                    xiCam1.GetParam("width:min", out minwidth); 
                    xiCam1.GetParam("height:max", out maxheight);
                    xiCam1.GetParam("height:min", out minheight); 
                    xiCam1.GetParam("gain:max", out maxgain);                                                            
                    xiCam1.GetParam("exposure:min", out iCamMinExp);
                    xiCam1.GetParam("iscolor", out iscolor);                    
                    xiCam1.GetParam("framerate:max", out iCamParaFpsMax);                    
                    xiCam1.GetParam("downsampling:max", out iSamplingNum);
                    
                    xiCam1.SetParam("buffer_policy", 1);  //1 safe
                    xiCam1.SetParam("gpi_mode", 0);
                }

                if (bFlagBasler)
                {                    
                    maxwidth = (int)camBasler.Parameters[PLCamera.Width].GetMaximum(); 
                    minwidth = (int)camBasler.Parameters[PLCamera.Width].GetMinimum();  
                    maxheight = (int)camBasler.Parameters[PLCamera.Height].GetMaximum(); 
                    minheight = (int)camBasler.Parameters[PLCamera.Height].GetMinimum();
                 
                    iCamParaWidthSteps = (int)camBasler.Parameters[PLCamera.Width].GetIncrement();
                    iCamParaHeightSteps = (int)camBasler.Parameters[PLCamera.Height].GetIncrement();
                    
                    maxgain = (int)camBasler.Parameters[PLCamera.Gain].GetMaximum();

                    iCamMinExp = (int)camBasler.Parameters[PLCamera.ExposureTime].GetMinimum(); 
                    iCamMaxExp = (int)camBasler.Parameters[PLCamera.ExposureTime].GetMaximum(); 

                    // Routes UserOutput1 to Line2, which CamSetReady drives, and sets Line3 as an
                    // input, which CamGetSignals reads.
                    camBasler.Parameters[PLCamera.LineSelector].SetValue("Line2");
                    camBasler.Parameters[PLCamera.LineSource].SetValue("UserOutput1");

                    camBasler.Parameters[PLCamera.LineSelector].SetValue("Line3");
                    camBasler.Parameters[PLCamera.LineMode].SetValue("Input");

                    iCamParaFpsMax = 1000;
                    iSamplingNum = 1;

                    // From here Basler frames arrive through OnImageGrabbed once the stream
                    // grabber is started.
                    camBasler.StreamGrabber.ImageGrabbed += OnImageGrabbed;

                    camBasler.Parameters[PLCamera.AcquisitionMode].SetValue(PLCamera.AcquisitionMode.Continuous);

                    camBasler.Parameters[PLCamera.SensorReadoutMode].SetValue("Fast");

                    string sBaslerVersion = camBasler.Parameters[PLCamera.DeviceModelName].GetValue().ToString();
                    // A model name ending in "m" is treated as monochrome; any other ending as
                    // color-capable.
                    if (sBaslerVersion.Substring(sBaslerVersion.Length - 1, 1) == "m") iscolor = 0;
                    else iscolor = 1;

                }

                if (bFlagIDS)
                {
                    
                    // Image memory is allocated before the uEye frame event is attached and sizes
                    // are queried.
                    CamuEye.Memory.Allocate();

                    CamuEye.Timing.PixelClock.ExtendedRange.Set(uEye.Defines.ExtendedRangeMode.On);
                    CamuEye.Timing.PixelClock.Set(320);

                    CamuEye.EventFrame += new System.EventHandler(onFrameEvent);

                    CamuEye.Size.AOI.GetSizeRange(out minwidth, out minheight, out maxwidth, out maxheight, out iCamParaWidthSteps, out iCamParaHeightSteps);
                    double dMinExp;
                    double dMaxExp;
                    double iDefaultExp;                    
                    CamuEye.Timing.Exposure.GetRange(out dMinExp, out dMaxExp, out iDefaultExp);
                    // The uEye exposure range is multiplied by 1000 before rounding, e.g. 0.05 →
                    // 50.
                    iCamMinExp = Convert.ToInt32(dMinExp*1000);
                    iCamMaxExp = Convert.ToInt32(dMaxExp*1000);
                    maxgain = 100;
                    uEye.Types.Range<double> FpsRange;
                    CamuEye.Timing.Framerate.GetFrameRateRange(out FpsRange);                    
                    iCamParaFpsMax = Convert.ToInt16(FpsRange.Maximum);
                    iSamplingNum = 2;
                    CamuEye.IO.Gpio.SetConfiguration(uEye.Defines.IO.GPIO.GPIO1, uEye.Defines.IO.GPIOConfiguration.Output);
                    CamuEye.IO.Gpio.SetConfiguration(uEye.Defines.IO.GPIO.GPIO2, uEye.Defines.IO.GPIOConfiguration.Input);
                }

                // Empty labels are read as 0, which below selects the full sensor size.
                if (lbltrbImgWidthWertNOL.Text == "") lbltrbImgWidthWertNOL.Text = "0";
                if (lbltrbImgHeightWertNOL.Text == "") lbltrbImgHeightWertNOL.Text = "0";
                
                int iImgHeightSetting = Convert.ToInt16(lbltrbImgHeightWertNOL.Text); //ini lesen
                int iImgWidthSetting = Convert.ToInt16(lbltrbImgWidthWertNOL.Text);
                // Saved sizes and camera limits are all forced even via GetGeradeZahl before they
                // become slider bounds.
                iImgHeightSetting = GetGeradeZahl(iImgHeightSetting);
                iImgWidthSetting = GetGeradeZahl(iImgWidthSetting);

                minheight = GetGeradeZahl(minheight);                
                maxheight = GetGeradeZahl(maxheight);
                minwidth = GetGeradeZahl(minwidth);
                maxwidth = GetGeradeZahl(maxwidth);
                
                trbImgHeight.Minimum = minheight;
                trbImgHeight.Maximum = maxheight;
                trbImgWidth.Minimum = minwidth;
                trbImgWidth.Maximum = maxwidth;
                
               
                //Auslesen der letzten Werte
                if (iImgHeightSetting > trbImgHeight.Maximum || iImgHeightSetting == 0) trbImgHeight.Value = trbImgHeight.Maximum;
                else if (iImgHeightSetting < trbImgHeight.Minimum) trbImgHeight.Value = trbImgHeight.Minimum;
                else trbImgHeight.Value = iImgHeightSetting;
               
                lbltrbImgHeightWertNOL.Text = trbImgHeight.Value.ToString();                

                if (iImgWidthSetting > trbImgWidth.Maximum || iImgWidthSetting == 0) trbImgWidth.Value = trbImgWidth.Maximum;
                else if (iImgWidthSetting < trbImgWidth.Minimum) trbImgWidth.Value = trbImgWidth.Minimum;
                else trbImgWidth.Value = iImgWidthSetting;
                lbltrbImgWidthWertNOL.Text = trbImgWidth.Value.ToString();

                iSettingWidth = trbImgWidth.Value;
                iSettingHeight = trbImgHeight.Value;

                // The step sizes are made even only after the sliders are set, so they affect
                // later snapping and SmallChange.
                iCamParaHeightSteps  = GetGeradeZahl(iCamParaHeightSteps);
                iCamParaWidthSteps = GetGeradeZahl(iCamParaWidthSteps);
                
                trbImgHeight.SmallChange = iCamParaHeightSteps;
                trbImgWidth.SmallChange = iCamParaWidthSteps;

                // Sends the clamped crop to the camera once during setup.
                CamSetROI(trbImgWidth.Value,trbImgHeight.Value); //Senden initialer Wert

                trbExposure.Minimum = iCamMinExp;
                // The exposure slider never goes above 5000, even if the camera allows more.
                if (iCamMaxExp<5000)trbExposure.Maximum = iCamMaxExp;
                else trbExposure.Maximum = 5000;

                trbGain.Minimum = mingain;
                trbGain.Maximum = maxgain;
                
                int iExposureSetting = Convert.ToInt16(txttrbExposureNOL.Text);//ini lesen
                int iGainSetting = Convert.ToInt16(txttrbGainNOL.Text);
                
                if (iExposureSetting > trbExposure.Maximum) trbExposure.Value = trbExposure.Maximum;
                else if (iExposureSetting < trbExposure.Minimum) trbExposure.Value = trbExposure.Minimum;
                else trbExposure.Value = iExposureSetting;
                txttrbExposureNOL.Text = trbExposure.Value.ToString();
                
                if (iGainSetting > trbGain.Maximum) trbGain.Value = trbGain.Maximum;
                else if (iGainSetting < trbGain.Minimum) trbGain.Value = trbGain.Minimum;
                else trbGain.Value = iGainSetting;
                txttrbGainNOL.Text = trbGain.Value.ToString();
                
                CamSetExpGainValue();

                // If the camera reports no color, the color checkbox is unchecked and disabled
                // before the color mode is sent.
                if (iscolor != 1)
                    chbFarbbild.Enabled = chbFarbbild.Checked= false;
                CamSetColor(chbFarbbild.Checked); //Kamera färbt die Bilder!

                cobFPSNOL.Items.Clear();
                cobFPSNOL.Items.Add(GetMessageString(64));
                // Item 0 is message 64, followed by 50, 100, … in steps of 50 below
                // iCamParaFpsMax. For a maximum of 1000 that gives 50 to 950, 20 items in all.
                for (int i = 50; i < iCamParaFpsMax; i = i + 50)
                {
                    cobFPSNOL.Items.Add(i.ToString() + " "+ GetMessageString(67));
                }

                //Auslesen der letzten FPS Einstellung
                if (iCamFPS < cobFPSNOL.Items.Count && iCamFPS >= 0)
                    cobFPSNOL.SelectedIndex = iCamFPS;
                else cobFPSNOL.SelectedIndex = 0;

                cobDownsampleNOL.Items.Clear();
                // Builds one entry per downsampling level, "1/1", "1/2", … The Basler branch gives
                // 1 entry and the IDS branch 2.
                for (int i = 0; i < iSamplingNum; i++)
                {
                    cobDownsampleNOL.Items.Add("1/" + (i+1).ToString());
                }
                if (iSubsamplingAkt < cobDownsampleNOL.Items.Count && iSubsamplingAkt >= 0)
                    cobDownsampleNOL.SelectedIndex = iSubsamplingAkt;
                else cobDownsampleNOL.SelectedIndex = 0;

                return true;
            }

            catch (Exception)
            {
                StatusMessageShow(20, true, true);
                return false;
            }
        }

        /// <summary>
        /// Rounds an odd value down to even, except 1, which becomes 2: 101 → 100, 1 → 2, 0 → 0.
        /// Even values are returned unchanged.
        /// </summary>
        private int GetGeradeZahl(int iValue)
        {
            if (iValue == 1) iValue = 2;
            if (iValue % 2 != 0) //Wert wird erst ab größer 0 korrigiert
                iValue = (int)(Math.Floor((decimal)(iValue / 2)) * 2);
            return iValue;
        }
        
        /// <summary>
        /// A color toggle is marked as an ROI change, so it is handled along with crop changes.
        /// </summary>
        private void chbFarbbild_CheckedChanged(object sender, EventArgs e)
        {
            bFlagROIChanged = true;
        }

        /// <summary>
        /// Sends mono or color output to the camera and sets PixFormat to match: 24-bit RGB for
        /// color, 8-bit indexed for mono. An exception shows message 42 and sets bFlagCamError.
        /// </summary>
        private void CamSetColor(bool bColor)
        {
            if (bFlagCamError) return;
            try
            {
                if (bFlagximea)
                {
                    if (bColor)
                    {
                        xiCam1.SetParam("imgdataformat", 3); // do color processing BGRA8 XI_RGB32
                    }
                    else
                    {
                        xiCam1.SetParam("imgdataformat", 0); //MONO8
                    }
                }
                if (bFlagIDS)
                {
                    if (bColor)
                    {                       
                    }
                    else
                    {
                        CamuEye.PixelFormat.Set(uEye.Defines.ColorMode.Mono8);
                    }
                }
                if (bFlagBasler)
                {
                    if (bColor)
                    {
                        // Color on Basler requests a BayerBG8 sensor format, and the converter
                        // turns frames into BGR8 for the 24-bit bitmap.
                        camBasler.Parameters[PLCamera.PixelFormat].TrySetValue(PLCamera.PixelFormat.BayerBG8);
                        converter.OutputPixelFormat = PixelType.BGR8packed;
                    }
                    else
                    {
                        camBasler.Parameters[PLCamera.PixelFormat].SetValue("Mono8");
                        converter.OutputPixelFormat = PixelType.Mono8;
                    }
                }
                if (bFlagBaumer)
                {
                    if (bColor)
                    {
                       
                    }
                    else
                    {
                       
                    }
                }

                if (bColor) PixFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb; //BGR8 each pixel takes 3 bytes
                else PixFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed; //MONO8
            }

            catch (Exception)
            {
                StatusMessageShow(42, true, false);
                bFlagCamError = true;
            }
        }

        /// <summary>
        /// Reads the current width from the camera for whichever vendor flag is set; with no flag
        /// it returns 0.
        /// </summary>
        private int CamGetImgWidth()
        {
            int i = 0;
            if (bFlagximea) xiCam1.GetParam("width", out i);
            if (bFlagIDS) 
            { 
                Rectangle aoi = new Rectangle();
                CamuEye.Size.AOI.Get(out aoi);
                i = aoi.Width;
            };
            if (bFlagBasler) i = (int)camBasler.Parameters[PLCamera.Width].GetValue();
            return i;
        }

        private int CamGetImgHeight()
        {
            int i = 0;
            if (bFlagximea) xiCam1.GetParam("height", out i);
            if (bFlagIDS) 
            { 
                Rectangle aoi = new Rectangle();
                CamuEye.Size.AOI.Get(out aoi);
                i = aoi.Height;
            };
            if (bFlagBasler) i = (int)camBasler.Parameters[PLCamera.Height].GetValue();
            return i;
        }
        
        /// <summary>
        /// For XIMEA the frame is read straight into safeImage, with iExposureMax as the timeout.
        /// For IDS and Basler, the event is reset, then bFlagImAvailable is raised so the next
        /// frame handler copies one frame and signals. The wait gives up after 1000 ms and sets
        /// bFlagCamError.
        /// </summary>
        private void CamGetImage()
        {
            if (bFlagCamError) return;

            if (bFlagximea)
            {
                try
                {                   
                    xiCam1.GetImage(safeImage,iExposureMax);
                }
                catch (Exception)
                {                    
                    StatusMessageShow(21, true, true);
                    bFlagCamError = true;
                }
            }
            else if (bFlagIDS)
            {
                // Resetting before raising the flag keeps an earlier Set from ending this wait.
                evImageAvailable.Reset();
                bFlagImAvailable = true;                
                if (!evImageAvailable.WaitOne(1000))
                {
                    StatusMessageShow(21, true, true);
                    bFlagCamError = true;                    
                }
            }
            else if (bFlagBasler)
            {
                evImageAvailable.Reset();
                bFlagImAvailable = true;

                if (!evImageAvailable.WaitOne(1000))
                {
                    StatusMessageShow(21, true, true);
                    bFlagCamError = true;
                }
            }
        }

        /// <summary>
        /// Copies one uEye frame into safeImage only when CamGetImage has requested it. The flag is
        /// cleared first so later frames are ignored. On any error the flag is raised again, so the
        /// next frame retries, and no signal is sent.
        /// </summary>
        private void onFrameEvent(object sender, EventArgs e)
        {
            if (!bFlagImAvailable) return;
            bFlagImAvailable = false;
            try
            {
                int iMemId; byte[] bImg;
                CamuEye.Memory.GetActive(out iMemId);
                CamuEye.Memory.CopyToArray(iMemId, out bImg);
                if (safeImage.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
                {
                    // Bitmap.Palette returns a copy, so the grayscale entries take effect only
                    // when the palette is assigned back.
                    palette = safeImage.Palette;
                    for (int i = 0; i < 256; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
                    safeImage.Palette = palette;
                }
                bmpData = safeImage.LockBits(rectImgGet, System.Drawing.Imaging.ImageLockMode.WriteOnly, safeImage.PixelFormat);
                try
                {
                    // Copies no more than the bitmap buffer holds (stride × height), even if the
                    // camera array is longer.
                    System.Runtime.InteropServices.Marshal.Copy(bImg, 0, bmpData.Scan0, Math.Min(bImg.Length, bmpData.Stride * safeImage.Height));
                }
                finally
                {
                    safeImage.UnlockBits(bmpData);
                }
            }
            catch
            {
                bFlagImAvailable = true;
                return;
            }

            evImageAvailable.Set();
        }


        /// <summary>
        /// Basler counterpart of onFrameEvent, running on the stream grabber's thread. An
        /// unsuccessful or failed grab raises the flag again so the next frame is used. Only a
        /// converted frame calls Set.
        /// </summary>
        private void OnImageGrabbed(Object sender, ImageGrabbedEventArgs e)
        {
            if (!bFlagImAvailable) return;
            bFlagImAvailable = false;

            grabResult = e.GrabResult;
         
            // The using block disposes the grab result once it has been converted.
            using (grabResult)
            {
                // An incomplete grab is skipped: the next frame is taken.
                if (!grabResult.GrabSucceeded)
                {
                    bFlagImAvailable = true;
                    return;
                }

                // Lock the bits of the bitmap.
                bmpData = safeImage.LockBits(rectImgGet,
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, safeImage.PixelFormat);

                try
                {
                    if (converter.OutputPixelFormat == PixelType.Mono8)
                    {
                        palette = safeImage.Palette;
                        for (int i = 0; i < 256; i++)
                            palette.Entries[i] = Color.FromArgb(i, i, i);

                        safeImage.Palette = palette;
                    }  
           
                    // Get the address of the first line.
                    ptrBmp = bmpData.Scan0;

                    // Convert the image into the bitmap buffer.
                    converter.Convert(ptrBmp, bmpData.Stride * safeImage.Height, grabResult);
                }
                catch
                {
                    bFlagImAvailable = true;
                    return;
                }
                finally
                {
                    // Unlock the bits.
                    safeImage.UnlockBits(bmpData);
                }
            }

            evImageAvailable.Set();
        }

        /// <summary>
        /// Sends the crop size to the camera; for uEye the area of interest is placed at the
        /// origin. On an exception it shows message 25, moves both sliders to their maximum and
        /// sets bFlagCamError.
        /// </summary>
        private void CamSetROI(int iWidth, int iHeight)
        {
            if (bFlagCamError) return;
            try
            {
                if (bFlagximea)
                {
                    xiCam1.SetParam("height", iHeight);
                    xiCam1.SetParam("width", iWidth);
                }
                if (bFlagBasler)
                {                    
                    camBasler.Parameters[PLCamera.Width].SetValue(iWidth);                    
                    camBasler.Parameters[PLCamera.Height].SetValue(iHeight);
                }
                if (bFlagIDS) 
                {
                    System.Drawing.Rectangle aoi = new System.Drawing.Rectangle(0,0,iWidth,iHeight);
                    CamuEye.Size.AOI.Set(aoi);
                }
                
            }
            catch
            {
                    StatusMessageShow(25, true, false);
                    trbImgHeight.Value = trbImgHeight.Maximum;
                    trbImgWidth.Value = trbImgWidth.Maximum;
                    bFlagCamError = true;
            }
        }
    
        /// <summary>
        /// Returns the external trigger input as a bool, where any nonzero reading is true. For
        /// Basler, lock(this) keeps the LineSelector write and the LineStatus read together, so
        /// CamGetSignals cannot switch the line in between.
        /// </summary>
        private bool CamGetExtTrigger()
        {
            int iValtemp = 0;
            if (bFlagximea) xiCam1.GetParam("gpi_level", out iValtemp); 
            if (bFlagIDS) CamuEye.Trigger.GetStatus(out iValtemp);
            if (bFlagBasler)
            {
                lock (this)
                {
                    camBasler.Parameters[PLCamera.LineSelector].SetValue("Line1");
                    iValtemp = Convert.ToInt16(camBasler.Parameters[PLCamera.LineStatus].GetValue());
                }
            }
            return Convert.ToBoolean(iValtemp);
        }

        /// <summary>
        /// Returns the input state as "True" or "False" for Basler Line3 or IDS GPIO2, and "" for
        /// XIMEA.
        /// </summary>
        private string CamGetSignals()
        {
            string sReturn = "";
            if (bFlagBasler)
            {
                lock (this)
                {
                    camBasler.Parameters[PLCamera.LineSelector].SetValue("Line3");
                    sReturn = camBasler.Parameters[PLCamera.LineStatus].GetValue().ToString();
                }
            }
            if (bFlagIDS)
            {
                uEye.Defines.IO.State iVal;                
                CamuEye.IO.Gpio.GetState(uEye.Defines.IO.GPIO.GPIO2, out iVal);
                if (iVal == uEye.Defines.IO.State.On)  sReturn="True";
                else sReturn = "False";
            }
            return sReturn;
        }

        /// <summary>
        /// Drives the ready output: XIMEA gpo_mode, IDS GPIO1 (set to output during setup), or
        /// Basler UserOutput1, which setup routed to Line2.
        /// </summary>
        private void CamSetReady(bool bValue)
        {
            if (bFlagximea)
            {
                if (bValue) xiCam1.SetParam("gpo_mode", 1);
                else xiCam1.SetParam("gpo_mode", 0);
            }
            if (bFlagIDS)
            {
                if (bValue) CamuEye.IO.Gpio.SetState(uEye.Defines.IO.GPIO.GPIO1, uEye.Defines.IO.State.On);
                else CamuEye.IO.Gpio.SetState(uEye.Defines.IO.GPIO.GPIO1, uEye.Defines.IO.State.Off);                
            }
            if (bFlagBasler)
            {                
                camBasler.Parameters[PLCamera.UserOutputSelector].SetValue("UserOutput1"); 
                camBasler.Parameters[PLCamera.UserOutputValue].SetValue(bValue);                
            }
        }

        /// <summary>
        /// Starts streaming for the active vendor. Basler uses OneByOne grabbing with the grabber's
        /// own loop, which calls OnImageGrabbed. An exception shows message 22 and sets
        /// bFlagCamError.
        /// </summary>
        private bool CamStartAcquisition()
        {
            if (bFlagCamError) return false;
            try
            {

                if (bFlagximea) xiCam1.StartAcquisition();
                if (bFlagIDS) CamuEye.Acquisition.Capture();
                if (bFlagBasler) camBasler.StreamGrabber.Start(GrabStrategy.OneByOne, GrabLoop.ProvidedByStreamGrabber);
   
                return true;
            }
            catch
            {
                StatusMessageShow(22, true, true);
                bFlagCamError = true;
                return false;
            }
        }

        /// <summary>
        /// Stops streaming and returns false without acting if bFlagCamError is already set. An
        /// exception shows message 23 and sets the error flag.
        /// </summary>
        private bool CamStopAcquisition()
        {            
            if (bFlagCamError) return false;
            try
            {
                if (bFlagximea) xiCam1.StopAcquisition();
                if (bFlagIDS) CamuEye.Acquisition.Stop();
                if (bFlagBasler) camBasler.StreamGrabber.Stop();
                return true;
            }
            catch
            {
                StatusMessageShow(23, true, true);
                bFlagCamError = true;
                return false;
            }
        }
        #endregion //Camera
    }
}
