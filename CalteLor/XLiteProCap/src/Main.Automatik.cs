/*
 * Handles the automatic side of the main form: it checks text inputs, merges a folder of bitmaps
 * into one .pcr recording file, and starts or stops recordings from PLC or digital trigger
 * signals. When btnKommStart is checked, MainProtConnect connects the chosen interface (TwinCAT
 * ADS, Snap7 or BR), and ThreadKommStart then runs InputRead on a worker thread. InputRead polls
 * GetStartSignal or GetStopSignal for a rising edge and sets the Ready output through WriteReady.
 * SignalsRead can collect protocol values into sProtSignals at the same time.
 * bFlagSchnittstelleAktiv, set by SetAnsichtAutomatik, picks the interface that the read and write
 * helpers use.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

#pragma warning disable 0168
namespace CalteLor
{
	public partial class Main : System.Windows.Forms.Form
	{
		// Event handler for storage usage limit textbox
		private void txtSpeicherNutzungLimit_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (e.KeyChar == (char)13) // "enter"
			{
				// The limit is accepted only in the range 0 to 20000; any rejected input puts the
				// last accepted value back into the textbox.
				if (txtEingKontrSpeicherLimit(txtSpeicherNutzungLimitNOL.Text, 0, 20000))
					iSpeichernutzungLimit = Convert.ToInt16(txtSpeicherNutzungLimitNOL.Text);
				else
					txtSpeicherNutzungLimitNOL.Text = iSpeichernutzungLimit.ToString();
                // Focus moves on to btnKameraFreischalten whether or not the value was accepted,
                // so the textbox colour goes back to black in both cases.
                txtLeave(txtSpeicherNutzungLimitNOL, btnKameraFreischalten);
			}
		}
		private bool txtEingKontrSpeicherLimit(string sVal, int iValMin, int iValMax)
		{
			try
			{
				// Values under 1000 show message 50 but still pass. Text that is not a number, or
				// that is outside the Int16 range (for example 40000), throws here and ends in the
				// catch block.
				if (Convert.ToInt16(sVal) < 1000)
					StatusMessageShow(50, true, false);

				if (Convert.ToInt32(sVal) < iValMin || Convert.ToInt32(sVal) > iValMax)
				{
					StatusMessageShow(GetMessageString(38) + iValMin.ToString() + " - " + iValMax.ToString() + "!", true, false);
					return false;
				}
				return true;
			}
			catch
			{
				// Message 39 covers both non-numeric text and numeric overflow, and the caller
				// then restores the old value.
				StatusMessageShow(39, true, false);
				return false;
			}
		}
		private void txtProt_Leave(object sender, System.EventArgs e)
        {
            // txtLeave sets bFlagBlockEvent while it moves focus, so this handler does nothing
            // when that focus change causes the Leave event.
            if (bFlagBlockEvent) return;
            txtLeave((TextBox)sender, cobProtokollAuswahlNOL);
            changeActiveConfig();
        }
		private void txtProt_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (e.KeyChar == (char)13) // "enter"
            {
				txtLeave((TextBox)sender, cobProtokollAuswahlNOL);
                changeActiveConfig();
            }
		}
		private void txtProtEnter(object sender, System.EventArgs e)
		{
			txtEnter((TextBox)sender);
		}
        private void txtEnter(TextBox txt)
        {
            txt.ForeColor = Color.Blue;
        }
        private void btnMigrieren_Click(object sender, System.EventArgs e)
		{
			// The merged recording is written in this order: the start-time bytes, then bRecName
			// padded to iLengthRecName, then each bitmap followed by a 215-byte block filled with
			// 0x3B.
			int iImageCounter = 0;
			string sStartTime = "";
			byte[] bStartTime = new byte[iLengthRecordTimestampBuffer];
			string sRecName = "";
			byte[] bRecName = new byte[iLengthRecName];
			byte[] bThresMax = new byte[215];

			for (int i = 0; i < 215; i++)
				bThresMax[i] = 0x3B;

			FileStream msRec = null;
			DirectoryInfo dInfo;
			byte[] previmgBmpdata;

			// The chosen folder is also stored in sPathDirekt, so the choice stays in effect after
			// this method returns.
			if (FolderBrowse.ShowDialog() == DialogResult.OK)
                sPathDirekt = FolderBrowse.SelectedPath;
            else
			    return;
            
            dInfo = new DirectoryInfo(sPathDirekt);

            try
			{
				// The count comes from files matching "*_*.bmp", but the loop below opens
				// IMG_1.bmp up to IMG_<count>.bmp, so the files must be numbered without gaps
				// starting at 1.
				iImageCounter = dInfo.GetFiles("*_*.bmp").Length;

				if (iImageCounter == -1)
					iImageCounter = 0;
			}
			catch
			{
				StatusMessageShow(49, true, false);
				return;
			}
			try
			{
				// timestamp.txt holds the start time on its first line and the recording name on
				// its second.
				using (StreamReader sr = File.OpenText(dInfo.ToString() + "\\timestamp.txt"))
				{
					sStartTime = sr.ReadLine();
					sRecName = sr.ReadLine();
				}
			}
			catch (Exception ex)
			{
				// If timestamp.txt is missing or cannot be read, the current time in dd.MM.yyyy
				// HH:mm:ss format is used and the name is left empty.
				sStartTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
				sRecName = "";
			}

			bStartTime = StringToByteArray(sStartTime);

			// ReadLine returns null when the file has only one line, so the name falls back to
			// ";".
			if (sRecName == null)
				sRecName = ";";
			previmgBmpdata = StringToByteArray(sRecName);

			// The name is cut off or padded with 0x3B to exactly iLengthRecName bytes. For
			// example, with a length of 4 the name "AB" becomes 'A','B',0x3B,0x3B.
			for (int i = 0; i < iLengthRecName; i++)
			{
				if (previmgBmpdata.Length - 1 >= i)
					bRecName[i] = previmgBmpdata[i];
				else
					bRecName[i] = 0x3B;
			}

			progBar.Value = 1;
			progBar.Maximum = iImageCounter;

			// bFlagSpeichernExport marks an export in progress; btnKommStart_CheckedChanged
			// refuses to start automatic mode while it is set.
			bFlagSpeichernExport = true;
			SetAnsicht();

			UserInfo(true, 53, false);

			string sCurrTime = System.DateTime.Now.ToString("yyyy-MM-dd__HH_mm_ss");
			// The output goes into the first storage directory, dirEB[0], with a name built from
			// the current time, so each run creates a new file.
			msRec = new FileStream(dirEB[0].ToString() + "\\Rec" + sCurrTime + ".pcr", FileMode.Create);
			msRec.Write(bStartTime, 0, bStartTime.Length);
			msRec.Seek(0, SeekOrigin.End);
			msRec.Write(bRecName, 0, bRecName.Length);

			for (int iTimeStampCounter = 1; iTimeStampCounter <= iImageCounter; iTimeStampCounter++)
			{
				try
				{
					// Image.FromFile keeps the file locked until the bitmap is disposed; both the
					// bitmap and the memory stream are disposed on every successful pass.
					Bitmap bmpImg = (Bitmap)Image.FromFile(dInfo.ToString() + "/IMG_" + iTimeStampCounter + ".bmp");
					MemoryStream msAufn_BMP = new MemoryStream();
					
					msAufn_BMP.Seek(0, SeekOrigin.Begin);
					// Each image is saved again as BMP into memory, so only the pixel data and BMP
					// header are written, not the source file as it is.
					bmpImg.Save(msAufn_BMP, System.Drawing.Imaging.ImageFormat.Bmp);

					msAufn_BMP.Seek(0, SeekOrigin.End);
					msAufn_BMP.Write(bThresMax, 0, bThresMax.Length);

					msRec.Seek(0, SeekOrigin.End);
					msAufn_BMP.WriteTo(msRec);
					bmpImg.Dispose();
					msAufn_BMP.Dispose();

					progBar.Value = iTimeStampCounter;
				}
				catch
				{
					// The first image that fails ends the loop, but the images written before it
					// stay in the file, which is still closed below.
					StatusMessageShow(49, true, false);
					break;
				}
			}

			msRec.Close();

			progBar.Value = 1;

			bFlagSpeichernExport = false;
			SetAnsicht();
			UserInfo(false, 0, true);
			GetAufnahmenInfo(0);
		}
		#region TRIGGER

		private void cobSelectTriggerMode_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Index 1 means start trigger: recording begins on a start edge and uses a fixed
			// recording time. Index 2 means stop trigger: the ring buffer records until a stop
			// edge.
			if (cobSelectTriggerMode.SelectedIndex == 1)
			{
                bFlagTriggerStart = true;
				bFlagTriggerStop = false;
				rdbRingpuffer.Checked = false;
				rdbAufnahmeZeit.Checked = true;
			}	
			else if (cobSelectTriggerMode.SelectedIndex == 2)
			{
                bFlagTriggerStart = false;
				bFlagTriggerStop = true;
				rdbRingpuffer.Checked = true;
				rdbAufnahmeZeit.Checked = false;
            }
            else
            {
                // With no trigger mode, both flags are false, and btnKommStart then refuses to
                // start with message 84.
                bFlagTriggerStart = bFlagTriggerStop = false;
            }
		}		
		private void trbTriggerDelay_Scroll(object sender, System.EventArgs e)
		{
			txtTriggerDelay.Text = trbTriggerDelay.Value.ToString();
			changeActiveConfig();
        }
		private void txtTriggerDelay_Leave(object sender, System.EventArgs e)
        {
            if (bFlagBlockEvent) return;
            changeTriggerDelay();
            changeActiveConfig();
            txtLeave(txtTriggerDelay, trbTriggerDelay);
        }
        private void cobProtSignal1TypeNOL_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;
            changeActiveConfig();
        }
		private void txtTriggerDelay_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (e.KeyChar == (char)13) // "enter"
			{
				changeTriggerDelay();
                txtLeave(txtTriggerDelay, trbTriggerDelay);
            }
		}
		private void changeTriggerDelay()
        {
            if (txtEingKontrAufnahme(txtTriggerDelay.Text, trbTriggerDelay.Minimum, trbTriggerDelay.Maximum))
            {
                trbTriggerDelay.Value = (int)Convert.ToInt16(txtTriggerDelay.Text);
                // The trackbar holds seconds; iTriggerDelay stores milliseconds, so a value of 5
                // becomes 5000.
                iTriggerDelay = trbTriggerDelay.Value * 1000; // s to ms				
                changeActiveConfig();
            }
            else
            {
                // On invalid input the trackbar keeps its value and the textbox is reset to match
                // it.
                txtTriggerDelay.Text = trbTriggerDelay.Value.ToString();
            }
        }
        private void changeActiveConfig()
        {
            // A selection of -1 or 0 leaves the machine configuration alone; any other entry is
            // written through MachineConfigReadWrite and confirmed with message 85.
            if (cobMachineKonfigSel.SelectedIndex == -1 || cobMachineKonfigSel.SelectedIndex == 0)
                return;

            MachineConfigReadWrite(false, true, false);
            StatusMessageShow(85, false, true);
        }
        private void txtLeave(TextBox txt, Control conNext)
        {
            // Calling Focus on another control raises Leave on this textbox. The flag makes those
            // Leave handlers return at once instead of validating and saving a second time.
            bFlagBlockEvent = true;
            txt.ForeColor = Color.Black;
            conNext.Focus();
            bFlagBlockEvent = false;
        }
        #endregion
        private void cobSprachumschaltung_SelectedIndexChanged(object sender, System.EventArgs e)
		{
            if (bFlagBlockEvent) return;
            SpracheLaden();
		}
		private void btnKommStart_CheckedChanged(object sender, System.EventArgs e)
		{			
			if (btnKommStart.Checked == true)
			{
                // Starting needs a trigger mode. Setting Checked back to false runs this handler
                // again through the else branch, which resets the stop flags and the panels.
                if (!bFlagTriggerStart && !bFlagTriggerStop)
                {
                    StatusMessageShow(84, true, true);
                    btnKommStart.Checked = false;
                    return;
                }

                if (bFlagSpeichernExport)
				{
					btnKommStart.Checked = false;
					return;
				}

				// Refresh repaints the form before the connect call below, which can block.
				this.Refresh();
				panADS.Enabled = panAutomatikControls.Enabled = false;
				if (rdbProtokollTriggerNOL.Checked == true)
				{
					// Only protocol triggering connects here; the digital trigger goes through the
					// camera calls (CamGetExtTrigger, CamSetReady) and needs no connection.
					if (MainProtConnect() == false) {
						btnKommStart.Checked = false;
						return;
					}
				}

				bFlagAutomatik = true;
				statBarKomm.BackColor = Color.Green;

				iTriggerAufnahmezaehler = 0;

				ThreadKommStart();

				ChangeControlText(btnKommStart, 1);
			}
			else
			{
				// These flags are what the worker loop and the recording code watch: bTriggerStop
				// ends the do-while loop in InputRead, and the other two ask a running recording
				// or export to stop.
				bFlagSpeichernExportAbbrechen = bFlagStopAufnahme = bTriggerStop = true;
				bFlagAutomatik = false;
				panADS.Enabled = panAutomatikControls.Enabled = true;
				statBarKomm.BackColor = backGroundColor;
				
				ChangeControlText(btnKommStart, 0);
			}
			SetAnsicht();
		}
		private void ThreadKommStart()
		{
			bFlagSignaleAufzeichnen = false;
			// Protocol values are only collected for non-digital triggers, and only if at least
			// one of the three signal addresses is filled in.
			if (rdbDigitalTrigger.Checked != true)
			{ 
				for (int iTemp = 1; iTemp <= 3; iTemp++)
				{
					if (txtProtokollSignal[iTemp].Text != "")
						bFlagSignaleAufzeichnen = true;
				}
			}

			bTriggerStop = bTriggerError = false;

			// This count is reset when automatic mode is started, so it counts trigger runs within
			// one session.
			iTriggerAufnahmezaehler++;

			StatusMessageShow(14, false, true);

			// thRead is kept in a field because InputRead ends itself through thRead.Abort.
			thRead = new Thread(InputRead);
			thRead.Start();
		}
		private void InputRead()
		{
			Stopwatch swDelay = new Stopwatch();

			// In stop-trigger mode the recording (ring buffer) starts at once, and the loop below
			// only waits for the stop edge.
			if (bFlagTriggerStop)
				ThreadAufnahmeStart();
			
			string sStartSignal;
			string sStopSignal;
			bool bSigState = false;

			// The wait of iExposureMax ms lets the digital LED signal finish its initial blink
			// before the first state is read.
			System.Threading.Thread.Sleep(iExposureMax); // wait for initial blink of digital LED signal

			// The current signal level is stored in bSigState. A signal that is already high at
			// start therefore has to drop to false before a new rising edge counts.
			if (bFlagTriggerStop)
			{
				sStopSignal = GetStopSignal();
				if (sStopSignal != "Error")
					bSigState = Convert.ToBoolean(sStopSignal);
				else
					bTriggerStop = bTriggerError = true;
			}
			else
			{
				sStartSignal = GetStartSignal();
				if (sStartSignal != "Error")
					bSigState = Convert.ToBoolean(sStartSignal);
				else
					bTriggerStop = bTriggerError = true;
			}

			if (bSigState)
				StatusMessageShow(15, false, true);

			// Ready is raised only after the initial state has been read, so the machine is
			// signalled once edge detection is armed.
			WriteReady(true);

			if (bFlagSignaleAufzeichnen)
			{
				Thread thSignals = new Thread(SignalsRead);
				thSignals.Start();
			}

			do
			{
				// A start edge is a "true" reading while bSigState is false. After the optional
				// delay the recording starts and bTriggerStop ends the loop, so one edge gives one
				// recording per run.
				if (bFlagTriggerStart)
				{
					sStartSignal = GetStartSignal();
					if (sStartSignal == "Error")
						bTriggerError = true;
					else if (Convert.ToBoolean(sStartSignal) == true && bSigState == false)
					{ 
						if (trbTriggerDelay.Value != 0) // s
						{
							StatusMessageShow(83, false, true);

							swDelay.Start();
							// The delay is a busy wait on the stopwatch and reads the trackbar
							// value, in seconds, from this worker thread.
							while (swDelay.ElapsedMilliseconds <= trbTriggerDelay.Value * 1000) // s to ms							
							{ /*wait for delay*/}
						}
						ThreadAufnahmeStart();
						StatusMessageShow(16, false, true);
						bTriggerStop = true;
					}
					else if (Convert.ToBoolean(sStartSignal) == false)
						bSigState = false;
				}
				if (bFlagTriggerStop)
				{
					sStopSignal = GetStopSignal();
					if (sStopSignal == "Error")
						bTriggerError = true;
					else if (Convert.ToBoolean(sStopSignal) == true && bSigState == false)
					{
						if (trbTriggerDelay.Value != 0)
						{
							swDelay.Start();
							StatusMessageShow(83, false, true);
							while (swDelay.ElapsedMilliseconds <= trbTriggerDelay.Value * 1000) // s to ms							
							{ /*wait for delay*/}
						}
						StatusMessageShow(17, false, true);
						// bFlagStopAufnahme asks the running ring-buffer recording to end, and
						// bTriggerStop then ends this loop.
						bFlagStopAufnahme = true;
						bTriggerStop = true;
					}
					else if (Convert.ToBoolean(sStopSignal) == false)
						bSigState = false;
				}
			} while (!bTriggerStop && !bTriggerError);

			// Ready is cleared on every way out of the loop, including errors.
			WriteReady(false);

			if (bTriggerError)
				this.BeginInvoke(new MethodInvoker(() => btnKommStart.Checked = false)); // der Handler ändert Steuerelemente: UI-Thread

			swDelay.Reset();
			bTriggerStop = false;
			// evClosing is set to signal that the trigger loop has finished.
			evClosing.Set(); // wait till recording has finished and set event
			thRead.Abort();
		}

		private void SignalsRead()
		{
			// Polls GetSignals with no pause and keeps only the latest combined string; it runs
			// until bFlagSignaleAufzeichnen is cleared or a trigger error is raised.
			while (bFlagSignaleAufzeichnen && !bTriggerError)
			{
				sProtSignals = GetSignals();
			}
		}

		private bool MainProtConnect()
		{
			try
			{
				string[] arrSiem;
				int iArrCount;
				if (bFlagSchnittstelleAktiv[iADS])
				{
					string[] arrADS;

					if (ADSClient != null)
						ADSClient.Dispose();

					ADSClient = new TwinCAT.Ads.TcAdsClient();

					// The base data holds either a port alone, or a net ID and a port separated by
					// a space.
					arrADS = txtProtokollBasisDatenNOL.Text.Split(' ');
					iArrCount = arrADS.Length;
					if (iArrCount == 1)
						ADSClient.Connect(Convert.ToInt16(arrADS[0]));
					else
						ADSClient.Connect(arrADS[0], Convert.ToInt16(arrADS[1]));

					if (ADSClient.IsConnected == false)
					{
						StatusMessageShow(30, true, true);
						return false;
					}

					// Base signals 1 and 3 (start and stop) get change notifications delivered to
					// OnTrigger as bool. Base signal 2 (Ready) gets a variable handle for WriteAny
					// in WriteReady.
					for (int iTemp = 1; iTemp <= 3; iTemp++)
					{
						if (txtProtokollBasisSignale[iTemp].Text == "" || txtProtokollBasisSignale[iTemp].Text == null)
							continue;

						if (iTemp == 2)
							hADSBasis[iTemp] = ADSClient.CreateVariableHandle(txtProtokollBasisSignale[iTemp].Text);
						else
							hADSBasis[iTemp] = ADSClient.AddDeviceNotificationEx(txtProtokollBasisSignale[iTemp].Text, TwinCAT.Ads.AdsTransMode.OnChange, 1, 1, null, typeof(bool));
					}

					ADSClient.AdsNotificationEx += new TwinCAT.Ads.AdsNotificationExEventHandler(OnTrigger);

					ADSStringStream = new TwinCAT.Ads.AdsStream();
					ADSBinReader = new System.IO.BinaryReader(ADSStringStream, System.Text.Encoding.ASCII);

					int iADSOffset = 0;
					for (int iTemp = 1; iTemp <= 3; iTemp++)
					{
						if (txtProtokollSignal[iTemp].Text == "" || txtProtokollSignal[iTemp].Text == null)
							continue;

						if (cobProtSignalType[iTemp].Text == "B")
						{
							hADSSignal[iTemp] = ADSClient.AddDeviceNotification(txtProtokollSignal[iTemp].Text, ADSStringStream, iADSOffset, 1, TwinCAT.Ads.AdsTransMode.OnChange, 1, 0, null);
							iADSOffset += 1;
						}

						if (cobProtSignalType[iTemp].Text == "D")
						{
							hADSSignal[iTemp] = ADSClient.AddDeviceNotification(txtProtokollSignal[iTemp].Text, ADSStringStream, iADSOffset, 8, TwinCAT.Ads.AdsTransMode.OnChange, 1, 0, null);
							iADSOffset += 8;
						}

						if (cobProtSignalType[iTemp].Text == "I")
						{
							hADSSignal[iTemp] = ADSClient.AddDeviceNotification(txtProtokollSignal[iTemp].Text, ADSStringStream, iADSOffset, 4, TwinCAT.Ads.AdsTransMode.OnChange, 1, 0, null);
							iADSOffset += 4;
						}
					}
					ADSClient.AdsNotification += new TwinCAT.Ads.AdsNotificationEventHandler(OnSignal);
				}
				if (bFlagSchnittstelleAktiv[iSiemSnap7])
				{
					int iResult;
					int iTrychCounter;
					// The loop runs while the counter is at most 10, so ConnectTo is tried up to
					// 11 times. If all attempts fail, the thrown exception is reported below as
					// message 19.
					int iEthernetReadConnectTryCounter = 10;
					arrSiem = txtProtokollBasisDatenNOL.Text.Split(' ');
					string sIP = arrSiem[0];
					// The base data for Snap7 is "ip rack slot", separated by spaces.
					int iRack = Convert.ToInt16(arrSiem[1]);
					int iSlot = Convert.ToInt16(arrSiem[2]);

					SiemSnap7Client = new Snap7.S7Client();

					iResult = -1;
					iTrychCounter = 0;
					while (iResult != 0 && iTrychCounter<= iEthernetReadConnectTryCounter)
					{
						iResult = SiemSnap7Client.ConnectTo(sIP, iRack, iSlot);
						iTrychCounter++;
					}

					if (iResult != 0)
						throw new Exception();

					for (int iTemp = 1; iTemp <= 3; iTemp++)
					{
						arrSiem = txtProtokollBasisSignale[iTemp].Text.Split(' ');
						if (arrSiem[0] != "")
						{
							oProtokollVariablen[iTemp, 0] = Convert.ToInt16(arrSiem[0]);
							oProtokollVariablen[iTemp, 1] = Convert.ToInt16(arrSiem[1]); 
							// Addresses are stored as bit offsets: byte times 8 plus bit. For
							// example "5 2 3" gives DB 5 and bit offset 19. A fourth word
							// overrides the default area iSiemSnap7Area.
							oProtokollVariablen[iTemp, 1] = (short)((short)oProtokollVariablen[iTemp, 1] * 8 + (short)Convert.ToInt16(arrSiem[2]));
							if (arrSiem.Length > 3)
								oProtokollVariablen[iTemp, 2] = Convert.ToInt16(arrSiem[3]); // Holen des Bereichs
							else
								oProtokollVariablen[iTemp, 2] = iSiemSnap7Area;
						}
						else
						{
							oProtokollVariablen[iTemp, 0] = oProtokollVariablen[iTemp, 1] = "";
						}


						if (txtProtokollSignal[iTemp].Text != "" && txtProtokollSignal[iTemp].Text != null)
						{
							arrSiem = txtProtokollSignal[iTemp].Text.Split(' ');
							oProtSignale[iTemp, 0] = Convert.ToInt16(arrSiem[0]);
							oProtSignale[iTemp, 1] = Convert.ToInt16(arrSiem[1]);
							if (arrSiem.Length > 3)
								oProtSignale[iTemp, 2] = Convert.ToInt16(arrSiem[3]); // Holen des Bereichs
							else
								oProtSignale[iTemp, 2] = iSiemSnap7Area;

							if (cobProtSignalType[iTemp].SelectedItem.ToString() == "B")
								oProtSignale[iTemp, 1] = (short)((short)oProtSignale[iTemp, 1] * 8 + (short)Convert.ToInt16(arrSiem[2])); // zusätzlich noch das Bit ausrechnen
						}
						else
						{
							oProtSignale[iTemp, 0] = oProtSignale[iTemp, 1] = "";
						}
					}
				}
				if (bFlagSchnittstelleAktiv[iBR])
				{
					if (BRService == null)
					{
						// The service is created and connected only once and then reused; a new
						// CPU connection is made on every connect, using the base data text as its
						// IP address.
						BRService = new VALVINOR.AN.PviServices.Service("Service1");
						BRService.Connect(); 
					}
					BRCpu = new VALVINOR.AN.PviServices.Cpu(BRService, "Cpu1");
					BRCpu.Connection.DeviceType = VALVINOR.AN.PviServices.DeviceType.TcpIp; // Connection to LAN
					BRCpu.Connection.TcpIp.DestinationIpAddress = txtProtokollBasisDatenNOL.Text;
					BRCpu.Connect();

					// Slots 1 to 3 of BRTask hold tasks for the base signals and slots 4 to 6 hold
					// tasks for the protocol signals. All of them are cleared so the name search
					// below does not match tasks from an earlier connect.
					for (int i = 1; i <= 3; i++)					
					{
						BRVarBasis[i] = null;
						BRVarSignale[i] = null;
						BRTask[i] = null;
						BRTask[i+3] = null;
					}

					int iTemp;
					int iTaskIndex = 0;

					for (int i = 1; i <= 3; i++)
					{
						// Basis Signale

						arrSiem = txtProtokollBasisSignale[i].Text.Split(' ');
						iArrCount = arrSiem.Length;
						if (iArrCount != 1 || arrSiem[0] != "")
						{
							if (iArrCount == 2)
							{
								iTaskIndex = 0;
								// An address of the form "task variable" reuses an already
								// connected task with the same name. Empty slots throw on .Name,
								// and those exceptions are swallowed by the empty catch.
								for (iTemp = 1; iTemp <= 6; iTemp++)
								{
									try
									{
										if (arrSiem[0] == BRTask[iTemp].Name)
											iTaskIndex = iTemp;
									}
									catch { }
								}
								if (iTaskIndex == 0)
								{
									iTaskIndex = i;
									BRTask[i] = new VALVINOR.AN.PviServices.Task(BRCpu, arrSiem[0]);
									BRTask[i].Connect();
								}
								BRVarBasis[i] = new VALVINOR.AN.PviServices.Variable(BRTask[iTaskIndex], arrSiem[1]);
							}
							else if (iArrCount == 1)
								BRVarBasis[i] = new VALVINOR.AN.PviServices.Variable(BRCpu, arrSiem[0]);

							if (i == 2)
								BRVarBasis[i].WriteValueAutomatic = true; // OK Signal write Ready
							if (i == 1 || i == 3) // Lesen Start Stopsignal					
							{
								BRVarBasis[i].Active = true;
								BRVarBasis[i].RefreshTime = 1; // ms
							}
							BRVarBasis[i].Connect();
						}

						// Protokoll Signale

						arrSiem = txtProtokollSignal[i].Text.Split(' ');
						iArrCount = arrSiem.Length;
						if (iArrCount == 1 && arrSiem[0] == "")
						{
							continue;
						}
						else if (iArrCount == 2)
						{
							iTaskIndex = 0;
							for (iTemp = 1; iTemp <= 6; iTemp++)
							{
								try
								{
									if (arrSiem[0] == BRTask[iTemp].Name)
										iTaskIndex = iTemp;
								}
								catch { }
							}
							if (iTaskIndex == 0)
							{
								iTaskIndex = i + 3;
								BRTask[i + 3] = new VALVINOR.AN.PviServices.Task(BRCpu, arrSiem[0]);
								BRTask[i + 3].Connect();
							}
							BRVarSignale[i] = new VALVINOR.AN.PviServices.Variable(BRTask[iTaskIndex], arrSiem[1]);
						}
						else if (iArrCount == 1)
							BRVarSignale[i] = new VALVINOR.AN.PviServices.Variable(BRCpu, arrSiem[0]);
						
						BRVarSignale[i].Active = true;
						BRVarSignale[i].RefreshTime = 1; // ms
						BRVarSignale[i].Connect();
					}
				}
				StatusMessageShow(18, false, true);
				return true;
			}
			catch (Exception ex)
			{
				StatusMessageShow(GetMessageString(19) + ex.Message, true, true);
				return false;
			}
		}
		private void OnTrigger(object sender, TwinCAT.Ads.AdsNotificationExEventArgs e)
		{			
			// Only the start (1) and stop (3) handles are stored, as "True"/"False" text.
			// GetStartSignal and GetStopSignal return these strings, and Convert.ToBoolean turns a
			// null string into false.
			if (e.NotificationHandle == hADSBasis[1])
				sProtBasisSignale[1] = e.Value.ToString();			
			if (e.NotificationHandle == hADSBasis[3])
				sProtBasisSignale[3] = e.Value.ToString();
		}
		private void OnSignal(object sender, TwinCAT.Ads.AdsNotificationEventArgs e)
		{
			// Determine which Signal was changed:
			int iSignalIndex = 0;
			for (int iTemp = 1; iTemp <= 3; iTemp++)
				if (hADSSignal[iTemp] == e.NotificationHandle)
					iSignalIndex = iTemp;
			if (iSignalIndex < 1 || iSignalIndex > 3) // if Signal not found
				return;

			string sSignalValueTemp = "";
			try
			{
				// ADSBinReader wraps the same shared stream, so setting Position to this
				// notification's offset is what makes the read return the value of the signal that
				// changed.
				e.DataStream.Position = e.Offset;
				if (cobProtSignalType[iSignalIndex].Text == "B")
					sProtSignale[iSignalIndex] = ADSBinReader.ReadBoolean().ToString();
				if (cobProtSignalType[iSignalIndex].Text == "D")
					sProtSignale[iSignalIndex] = ADSBinReader.ReadDouble().ToString();
				if (cobProtSignalType[iSignalIndex].Text == "I")
					sProtSignale[iSignalIndex] = ADSBinReader.ReadInt32().ToString();
			}
			catch
			{
				sSignalValueTemp = sProtSignale[iSignalIndex] = "Error!";
			}
		}
		
		private void MainProtDisconnect()
		{
            try
            {
                // Each interface is closed only if its flag is set; any exception while closing is
                // ignored.
                if (bFlagSchnittstelleAktiv[iADS])
                    ADSClient.Dispose();
                if (bFlagSchnittstelleAktiv[iSiemSnap7])
                    SiemSnap7Client.Disconnect();
                if (bFlagSchnittstelleAktiv[iBR])
                {
                    BRService.Disconnect();
                    BRCpu.Disconnect();
                }
            }
            catch { }
		}
		private string GetStartSignal()
		{
			try
			{
				// The flags are checked in the order ADS, Digital, Snap7, BR; the first active one
				// supplies the value.
				if (bFlagSchnittstelleAktiv[iADS])
					return sProtBasisSignale[1];

				if (bFlagSchnittstelleAktiv[iDigital])
					return CamGetExtTrigger().ToString();

				if (bFlagSchnittstelleAktiv[iSiemSnap7])
				{
					SiemSnap7Client.ReadArea(
						Convert.ToInt16(oProtokollVariablen[1, 2]), // Area
						Convert.ToInt16(oProtokollVariablen[1, 0]), // DB Nummer / Other areas: 0
						Convert.ToInt16(oProtokollVariablen[1, 1]), // Startbyte
						1, // Anzahl Byte
						1, // 1. S7 Datentyp
						SiemBufferInBits);

					// Only the first buffer byte is checked, and the result is always the text
					// "true" or "false" for Convert.ToBoolean in InputRead.
					if (SiemBufferInBits[0].ToString() == "1")
						return "true";
					else
						return "false";
				}
				if (bFlagSchnittstelleAktiv[iBR])
				{
					string sValue = BRVarBasis[1].Value.ToString();
					if (sValue == "1" || sValue == "True")
						return "true";
					else
						return "false";
				}
				// With no interface active the result is "False", which never counts as an edge.
				return "False";
			}
			catch
			{
				StatusMessageShow(31, true, true);
				// "Error" is the sentinel that InputRead checks to set bTriggerError.
				return "Error";
			}
		}		
		private string GetStopSignal()
		{
			try
			{
				if (bFlagSchnittstelleAktiv[iADS])
					return sProtBasisSignale[3];

				if (bFlagSchnittstelleAktiv[iDigital])
					return CamGetExtTrigger().ToString();

				if (bFlagSchnittstelleAktiv[iSiemSnap7])
				{
					SiemSnap7Client.ReadArea(
						Convert.ToInt16(oProtokollVariablen[3, 2]), // Area
						Convert.ToInt16(oProtokollVariablen[3, 0]), // DB Nummer / Other areas: 0
						Convert.ToInt16(oProtokollVariablen[3, 1]), // Startbyte
						1, // Anzahl Byte
						1, // 1. S7 Datentyp
						SiemBufferInBits);
					if (SiemBufferInBits[0].ToString() == "1")
						return "true";
					else
						return "false";
				}
				if (bFlagSchnittstelleAktiv[iBR])
				{
					string sValue = BRVarBasis[3].Value.ToString();
					if (sValue == "1" || sValue == "True")
						return "true";
					else
						return "false";
				}

				return "False";
			}
			catch
			{
				StatusMessageShow(32, true, true);
				return "Error";
			}
		}
		private string GetSignals()
		{
			// The result joins the configured signals, each preceded by " | ". For example, two
			// signals 1 and 2.5 give " | 1 | 2.5"; empty slots are skipped.
			string sProtSignalsComp = "";
			string sSignalProtokoll = "";
			try
			{
				for (int i = 1; i <= 3; i++)
				{
					if (txtProtokollSignal[i].Text == "" || txtProtokollSignal[i].Text == null)
						continue;

					// Get SignalString
					if (bFlagSchnittstelleAktiv[iADS])
						sSignalProtokoll = sProtSignale[i];

					if (bFlagSchnittstelleAktiv[iDigital])
						sSignalProtokoll = CamGetSignals();

					if (bFlagSchnittstelleAktiv[iSiemSnap7])
					{
						int iSNAP7Length = 1, iSNAP7DataTyp = 1;

						// The shared buffer is cleared before each read, so bytes left over from
						// an earlier, wider signal do not mix into a shorter value.
						for (int iTemp = 0; iTemp < SiemBufferInSignals.Length; iTemp++)
							SiemBufferInSignals[iTemp] = 0;

						if (cobProtSignalType[i].Text == "B")
						{
							iSNAP7Length = 1;
							iSNAP7DataTyp = 1;
						}
						else if (cobProtSignalType[i].Text == "D")
						{
							iSNAP7Length = 4;
							iSNAP7DataTyp = 2;
						}
						else if (cobProtSignalType[i].Text == "I")
						{
							iSNAP7Length = 2;
							iSNAP7DataTyp = 16;
						}

						// iSNAP7DataTyp and iSNAP7Length are passed here as the amount and the
						// word length. GetRealAt and GetIntAt then decode the value from offset 0.
						SiemSnap7Client.ReadArea(
							Convert.ToInt16(oProtSignale[i, 2]), // Area
							Convert.ToInt16(oProtSignale[i, 0]), // DB Nummer / Other areas: 0
							Convert.ToInt16(oProtSignale[i, 1]), // Startbyte							
							iSNAP7DataTyp, // Anzahl Byte (Elemente)
							iSNAP7Length, // Datentyp
							SiemBufferInSignals);

						if (cobProtSignalType[i].Text == "B")
							sSignalProtokoll = SiemBufferInSignals[0].ToString();
						if (cobProtSignalType[i].Text == "D")
							sSignalProtokoll = Snap7.S7.GetRealAt(SiemBufferInSignals, 0).ToString();
						if (cobProtSignalType[i].Text == "I")
							sSignalProtokoll = Snap7.S7.GetIntAt(SiemBufferInSignals, 0).ToString();
					}

					if (bFlagSchnittstelleAktiv[iBR])
					{
						sSignalProtokoll = BRVarSignale[i].Value.ToString();
					}

					sProtSignalsComp += " | " + sSignalProtokoll;
				}
				return sProtSignalsComp;
			}
			catch (Exception ex)
			{
				StatusMessageShow(GetMessageString(33) + ex.ToString(), true, true);
				return "Error";
			}
		}
		private bool WriteReady(bool Ready)
		{
			// With no Ready address configured and no digital trigger, nothing is written and the
			// call counts as successful.
			if (rdbDigitalTrigger.Checked == false && (txtProtokollBasisSignale[2].Text == "" || txtProtokollBasisSignale[2].Text == null))
				return true;
			try
			{
				if (bFlagSchnittstelleAktiv[iADS])
					ADSClient.WriteAny(hADSBasis[2], Ready);

				if (bFlagSchnittstelleAktiv[iDigital])
					CamSetReady(Ready);

				if (bFlagSchnittstelleAktiv[iSiemSnap7])
				{
					// The Ready bit is written as 1 or 0 to the bit offset built in
					// MainProtConnect; a non-zero Snap7 result returns false without a message.
					if (Ready == true)
						SiemBufferOut[0] = 1;
					else
						SiemBufferOut[0] = 0;
					int iResult = SiemSnap7Client.WriteArea(
						Convert.ToInt16(oProtokollVariablen[2, 2]), // Area
						Convert.ToInt16(oProtokollVariablen[2, 0]), // DB Nummer / Other areas: 0 // Zielb-Nr.
						Convert.ToInt16(oProtokollVariablen[2, 1]), // Startbyte // Zielwortadresse
						1, // Anzahl Byte
						1, // Datentyp
						SiemBufferOut);

					if (iResult != 0)
						return false;
				}
				if (bFlagSchnittstelleAktiv[iBR])
				{
					BRVarBasis[2].Value = Ready;
				}
				return true;
			}
			catch
			{
				StatusMessageShow(34, true, true);
				return false;
			}
		}

        #region ProtokollChange
        private void rdbProtokollTrigger_CheckedChanged(object sender, System.EventArgs e)
	    {
		    SetAnsichtAutomatik();
	    }
	    private void rdbParallelTrigger_CheckedChanged(object sender, System.EventArgs e)
	    {
		    SetAnsichtAutomatik();
	    }
	    private void rdbNoTrigger_CheckedChanged(object sender, System.EventArgs e)
	    {
		    SetAnsichtAutomatik();
	    }
	    private void cobProtokollAuswahl_SelectedIndexChanged(object sender, System.EventArgs e)
	    {
		    SetAnsichtAutomatik();
	    }
	    private void SetAnsichtAutomatik()
	    {
		    // Slot 1 of bFlagSchnittstelleAktiv stands for the digital trigger, and slots 2 to 4
		    // stand for protocol combo indices 0 to 2; for example index 1 turns on slot 3. All
		    // other slots are set to false.
		    for (int i = 1; i <= 4; i++) 
		    {
			    if (i == 1 && rdbDigitalTrigger.Checked)
				    bFlagSchnittstelleAktiv[i] = true;
			    else if (rdbProtokollTriggerNOL.Checked && cobProtokollAuswahlNOL.SelectedIndex + 2 == i)
				    bFlagSchnittstelleAktiv[i] = true;
			    else
				    bFlagSchnittstelleAktiv[i] = false;
		    }
            if (rdbProtokollTriggerNOL.Checked)
                cobProtokollAuswahlNOL.Enabled = true;
            else
                cobProtokollAuswahlNOL.Enabled = false;

		    if (rdbDigitalTrigger.Checked)
		    {
                // The digital trigger uses a fixed "Digital" configuration, so address fields and
                // configuration editing are locked.
                cobMachineKonfigSel.Text = "Digital";
                btnMachineConfigSave.Enabled = txtProtokollBasisDatenNOL.Enabled = cobMachineKonfigSel.Enabled = false;
                for (int i = 1; i <= 3; i++)
                {
                    txtProtokollBasisSignale[i].Enabled = false;
                    txtProtokollSignal[i].Enabled = false;
                    cobProtSignalType[i].Enabled = false;
                }
            }
            else
		    {
                btnMachineConfigSave.Enabled = txtProtokollBasisDatenNOL.Enabled = cobMachineKonfigSel.Enabled = true;
                for (int i = 1; i <= 3; i++)
                {
                    txtProtokollBasisSignale[i].Enabled = true;
                    txtProtokollSignal[i].Enabled = true;
                    cobProtSignalType[i].Enabled = true;
                }
            }

            if (rdbProtokollTriggerNOL.Checked || rdbDigitalTrigger.Checked)
		    {
                panADS.Visible = true;
                btnKommStart.Visible = panAutomatikControls.Visible = true;
		    }
		    if (rdbNoTrigger.Checked)
            {
			    btnKommStart.Visible = panADS.Visible = panAutomatikControls.Visible = false;
            }

            // When bFlagDirektspeichern is set, start-trigger mode is forced, which also switches
            // to recording-time mode.
            if(bFlagDirektspeichern)
            {
                cobSelectTriggerMode.SelectedIndex = 1;
            }
            SetAnsicht();
		}
		#endregion
		#region storageunits
		private void chbxSofortSpeichernEB_CheckedChanged(object sender, System.EventArgs e)
		{
			// Checking one of these two boxes unchecks the other. The other box's handler then
			// runs with Checked false and changes nothing.
			if (chbSofortSpeichernEB.Checked)
			{
				chbSofortSpeichernVid.Checked = false;
			}
		}

		private void chbxSofortSpeichernVid_CheckedChanged(object sender, System.EventArgs e)
		{
			if (chbSofortSpeichernVid.Checked)
				chbSofortSpeichernEB.Checked = false;
		}
		#endregion
		#region Profi
		private void btnProfiMode_Click(object sender, System.EventArgs e)
		{
            if (grbProfiMode.Visible)
                grbProfiMode.Visible = false;
            else
                grbProfiMode.Visible = true;
		}
        #endregion
    }
}
