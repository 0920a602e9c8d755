/*
 * Plays back and records camera image sequences for the main form. For playback,
 * chbAbspielen_CheckedChanged starts Abspielen on its own thread, which reads frames either from
 * .pcr files or from the in-memory ImgPuffer array and moves each slot's trackbar forward. For
 * recording, btnLive_Click starts AufnahmeAbspielen, which grabs frames into safeImage and stores
 * clones in ImgPuffer or appends them with a text label to a .pcr file, while Bildanzeige and
 * ReadMemory run on the thread pool. The threads and UI handlers talk through shared flags
 * (bFlagAbspielenPause, bFlagBildVor, bFlagStopAufnahme, bFlagBildanzeigeEnde and others) and the
 * events evAbspielenEnde, evBildanzeigeEnde and evClosing.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using AForge.Video.FFMPEG;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Linq;

namespace CalteLor
{
    public partial class Main
    {
        /// <summary>
        /// Runs on thPlay. It first opens a stream and sets the trackbar range for each slot that
        /// will be shown. It then loops over the slot range, drawing the frame at each trackbar
        /// position and advancing it, until bFlagAbspielenStop is set. At the end it resets the
        /// view, signals the events and aborts its own thread.
        /// </summary>
        private void Abspielen()
        {
            statBarAbspielen.BackColor = Color.Green;
            statusBarMain.Refresh();
            SetAnsicht();
            bFlagAbspielenStop = false;

            // Both fields are zeroed before playback, the same way Bildanzeige zeroes them before
            // live display.
            this.iImgHeightSetRec = this.iImgWidthSetRec = 0;

            // Marks comparison slots 1..4 that have reached their end, so they stop updating while
            // the others keep playing. Index 0 is never set, because slot 0 ends the whole loop
            // through bFlagAbspielenStop instead.
            bool[] bAbspielenStopEinzeln = new bool[5];
            bool bAnsichtEnde = false;
            string sPfadDirekt = "";
            int iProtCntMax=0, j, k, l;

            int i = 0;
            for (int iSlot = 0; iSlot <= 4; iSlot++)
            {
                // Selection index 0 (with slots enabled) means the in-memory buffer. Any other
                // selection, or a checked chbSlotsDeaktivieren, marks the slot as file-backed.
                // This flag is set for all five slots, even ones skipped below.
                if (cobSelectAufnahme[iSlot].SelectedIndex == 0 && !chbSlotsDeaktivieren.Checked)
                    bFlagLoadFromFileArray[iSlot] = false;
                else
                    bFlagLoadFromFileArray[iSlot] = true;

                // In comparison view slot 0 is never prepared. Only slots flagged in
                // bFlagAbspVerglAns pass the next test. Outside comparison view only slot 0
                // passes.
                if (bFlagVergleichsansicht && iSlot == 0)
                    continue;

                if ((bFlagAbspVerglAns[iSlot] || iSlot == 0) && (bFlagVergleichsansicht || iSlot == 0))
                {
                    if (bFlagLoadFromFileArray[iSlot])
                    {
                        if (!chbSlotsDeaktivieren.Checked)
                            sPfadDirekt = PCRFiles[cobSelectAufnahme[iSlot].SelectedIndex].ToString();
                        else
                            sPfadDirekt = sPathDirekt;

                        if (!chbSlotsDeaktivieren.Checked)
                        {
                            fsImageShow[iSlot] = File.Open(PCRFiles[cobSelectAufnahme[iSlot].SelectedIndex].ToString(), FileMode.Open, FileAccess.Read);
                            fsImageLength[iSlot] = getImageLengthFromPCR(fsImageShow[iSlot]);
                            // Frame count is the file length minus the header, divided by the
                            // per-frame length, and this value minus 1 becomes the trackbar
                            // maximum. Example: a 10100-byte file with iLengthHeader 100 and frame
                            // length 1000 gives 10 frames, so i = 9.
                            i = (int)(((fsImageShow[iSlot].Length - iLengthHeader) / fsImageLength[iSlot]) - 1);
                            bShowStream[iSlot] = true;
                        }
                        else if (sPfadDirekt.EndsWith(".pcr"))
                        {
                            fsImageShow[iSlot] = File.Open(sPfadDirekt, FileMode.Open, FileAccess.Read);
                            fsImageLength[iSlot] = getImageLengthFromPCR(fsImageShow[iSlot]);
                            i = (int)(((fsImageShow[iSlot].Length - iLengthHeader) / fsImageLength[iSlot]) - 1);
                            bShowStream[iSlot] = true;
                        }
                    }
                    else
                        i = PufferEndeErmitteln(true, 0);

                    // A zero result is raised to 1 so the trackbar range stays valid for the Value
                    // of 1 set before the thread starts.
                    if(i == 0)
                        trbEinzelschrittArray[iSlot].Maximum = 1;
                    else
                        trbEinzelschrittArray[iSlot].Maximum = i;
                }
            }
            // k..l is the slot range the loop visits: 0..0 in the main view, or
            // 1..iAnzahlVergleichsansicht when the comparison table is visible.
            j = 1;
            k = 0;
            l = 0;
            bool bFlagVerzoegerung = false;
            if (tlpVergleichsAnsicht.Visible)
            {
                k = 1;
                l = iAnzahlVergleichsansicht;
            }
            
            try
            {
                do
                {   for(int iSlot = k; iSlot <= l; iSlot++)
                    {
                        // Entering slot 1 starts a new pass over the comparison slots.
                        // bFlagVerzoegerung is cleared so the playback delay is slept only once
                        // per pass, not once per slot.
                        if (iSlot == 1)
                        {
                            bAnsichtEnde = true;
                            bFlagVerzoegerung = false;
                        }
                        if (iSlot == 0 || (bFlagAbspVerglAns[iSlot] && !bAbspielenStopEinzeln[iSlot]))
                        {
                            // While playing, slot 0 sleeps iVerzögerung on every pass, and
                            // comparison view sleeps it only on the first active slot of a pass.
                            // When paused, or once the delay has been taken, both remaining
                            // branches just sleep 5 ms.
                            if (!bFlagAbspielenPause && !bFlagVerzoegerung)
                            {
                                Thread.Sleep(iVerzögerung);
                                if(iSlot != 0)
                                    bFlagVerzoegerung = true;
                            }
                            else
                                if(bFlagAbspielenPause) Thread.Sleep(5);
                            else
                                if (bFlagVerzoegerung) Thread.Sleep(5);

                            // The position is read back from the trackbar each time, so a user
                            // drag or a step changes which frame is drawn next.
                            j = trbEinzelschrittArray[iSlot].Value;


                            if (bFlagLoadFromFileArray[iSlot])
                            {
                                // Slot 0 draws into the main view through DrawImageFromStream.
                                // Comparison slots get a bitmap assigned to their own picture box.
                                if (iSlot == 0)
                                {
                                    DrawImageFromStream(fsImageShow[iSlot], fsImageLength[iSlot], j);
                                }
                                else
                                    pbxVerglAns[iSlot].Image = getBitmapFromStream(fsImageShow[iSlot], fsImageLength[iSlot], j);
                            }
                            else
                            {
                                // iPufferBildzuordnung maps the playback position to the buffer
                                // index. After a ring-buffer wrap it is rebuilt by
                                // PufferZuordnungReorganisieren so that position 1 is the oldest
                                // frame.
                                if (iSlot != 0)
                                    pbxVerglAns[iSlot].Image = ImgPuffer[iPufferBildzuordnung[j]];
                                else
                                    DrawImage("", j, null, sPufferBeschriftung[iPufferBildzuordnung[j]]);
                            }
                        

                            // The position moves while playing, or while paused when a single step
                            // was requested. A back step decrements down to Minimum, and any other
                            // move increments up to Maximum.
                            if (!bFlagAbspielenPause || (bFlagAbspielenPause && (bFlagBildVor || bFlagBildZurueck)))
                            {
                                if (trbEinzelschrittArray[iSlot].Value < trbEinzelschrittArray[iSlot].Maximum && !bFlagBildZurueck)
                                    trbEinzelschrittArray[iSlot].Value++;
                                if (trbEinzelschrittArray[iSlot].Value > trbEinzelschrittArray[iSlot].Minimum && bFlagBildZurueck)
                                    trbEinzelschrittArray[iSlot].Value--;

                                // Only normal playback ends a slot at Maximum; steps never do.
                                // Slot 0 ends the whole loop and closes its stream. A comparison
                                // slot is only marked finished and closes its own stream.
                                if (trbEinzelschrittArray[iSlot].Value >= trbEinzelschrittArray[iSlot].Maximum && !bFlagBildVor && !bFlagBildZurueck)
                                {
                                    if (iSlot == 0)
                                    {
                                        bFlagAbspielenStop = true;
                                        chbAbspielenStartNOL.Enabled = false;
                                        if (fsImageShow[iSlot] != null) fsImageShow[iSlot].Close();
                                        bShowStream[iSlot] = false;
                                    }
                                    else
                                    {
                                        bAbspielenStopEinzeln[iSlot] = true;
                                        bShowStream[iSlot] = false;
                                        if (fsImageShow[iSlot] != null) fsImageShow[iSlot].Close();
                                    }
                                }
                            }
                        }

                        // Runs only when the loop visits slot 4 and playback is not paused.
                        // Playback stops once every flagged comparison slot has reached its
                        // Maximum.
                        if (iSlot == 4 && !bFlagAbspielenPause)
                        {
                            bAnsichtEnde = true;
                            for (int iSlotAnsichtEnde = 1; iSlotAnsichtEnde <= 4; iSlotAnsichtEnde++)
                            {
                                if (!bFlagAbspVerglAns[iSlotAnsichtEnde])
                                    continue;
                                else
                                    if (trbEinzelschrittArray[iSlotAnsichtEnde].Value < trbEinzelschrittArray[iSlotAnsichtEnde].Maximum)
                                    bAnsichtEnde = false;
                            }
                            if (bAnsichtEnde)
                            {
                                bFlagAbspielenStop = true;
                                chbAbspielenStartNOL.Enabled = false;
                            }
                        }

                        // Step requests are cleared after slot 0 or slot 4 has been handled, so
                        // one click moves each visited slot by one frame.
                        if (iSlot == 4 || iSlot == 0)
                            bFlagBildVor = bFlagBildZurueck = false;
                    }
                } while (!bFlagAbspielenStop);
            }
            catch (Exception exc)
            {
                // Any exception ends playback and shows message 37 together with the full
                // exception text.
                StatusMessageShow(GetMessageString(37) + exc.ToString(), true);
                bFlagAbspielenStop = true;
            }

            // If the start checkbox is still checked, unchecking it raises
            // chbAbspielenStart_CheckedChanged. Because bFlagAbspielenStop is true there, that
            // handler calls SetAnsichtAbspielEnde itself.
            if (!chbAbspielenStartNOL.Checked)
                SetAnsichtAbspielEnde();
            else
                chbAbspielenStartNOL.Checked = false;
            statBarAbspielen.BackColor = backGroundColor;
            SetAnsicht();

            pcbIndAbspielen.Visible = false;
            
            // btnPlayStop_Click waits on evAbspielenEnde for up to 1000 ms before closing the
            // streams.
            evClosing.Set();
            evAbspielenEnde.Set();
            // Calling Abort on the current thread raises ThreadAbortException here, so the return
            // below is not reached.
            thPlay.Abort();
            return;
        }
              
        /// <summary>
        /// The same checkbox starts, resumes and pauses playback. Checking it when not paused
        /// starts a new thread. Checking it while paused only clears bFlagAbspielenPause so the
        /// running loop continues. Unchecking it pauses a running loop and shows the step buttons,
        /// or resets the view if playback has already stopped.
        /// </summary>
        private void chbAbspielenStart_CheckedChanged(object sender, EventArgs e)
        {
            if (chbAbspielenStartNOL.Checked)
            {
                chbAbspielenStartNOL.Enabled = false;
                if (!bFlagAbspielenPause)
                {
                    if (chbSlotsDeaktivieren.Checked)
                    {
                        // With slots deactivated, the file to play is chosen here and stored in
                        // sPathDirekt for Abspielen. Cancelling the dialog returns before any
                        // thread starts.
                        if (openFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            sPathDirekt = openFileDialog.FileName;
                        }
                        else
                            return;
                    }
                    
                    pcbIndAbspielen.Visible = true;
                    for (int iSlot = 0; iSlot <= 4; iSlot++)
                    {
                        if (iSlot > 0)
                        {
                            cobSelectAufnahme[iSlot].Visible = false;
                            trbEinzelschrittArray[iSlot].Visible = true;
                        }

                        // Every slot, including unused ones, starts at position 1, which is also
                        // the smallest value the trackbar maximum is set to.
                        trbEinzelschrittArray[iSlot].Value = 1;
                    }
                    if (!bFlagVergleichsansicht)
                        trbEinzelschritt.Visible = true;

                    thPlay = new Thread(new ThreadStart(Abspielen));
                    thPlay.Start();
                }
                bFlagAbspielenPause = false;
                btnNachherLoeschenNOL.Visible = btnVorherLoeschenNOL.Visible = btnBildZVerglAns.Visible = btnBildVorVerglAns.Visible = false;
                chbAbspielenStartNOL.Enabled = true;

                // Play.png and Pause.png are loaded by relative path, so they are resolved against
                // the process's current directory.
                this.chbAbspielenStartNOL.BackgroundImage = Image.FromFile("Pause.png");
            }
            else
            {
                chbAbspielenStartNOL.Enabled = false;
                if(!bFlagVergleichsansicht)
                    trbEinzelschritt.Select();
                if (!bFlagAbspielenStop)
                {
                    if (!bFlagVergleichsansicht)
                        btnNachherLoeschenNOL.Visible = btnVorherLoeschenNOL.Visible = true;
                    else
                        btnBildZVerglAns.Visible = btnBildVorVerglAns.Visible = true;
                    
                    bFlagAbspielenPause = true;
                }
                else
                    SetAnsichtAbspielEnde();
                chbAbspielenStartNOL.Enabled = true;

                this.chbAbspielenStartNOL.BackgroundImage = Image.FromFile("Play.png");
            }
        }

        /// <summary>
        /// Requests the stop, then waits up to one second for Abspielen to signal evAbspielenEnde.
        /// Only after that does it close every file stream and memory stream, so the playback loop
        /// is not left reading from a closed stream.
        /// </summary>
        private void btnPlayStop_Click(object sender, EventArgs e)
        {
            bFlagAbspielenStop = true;
            evAbspielenEnde.Reset();
            evAbspielenEnde.WaitOne(1000);
            bFlagAbspielenPause = false;
            for (int iSlot = 0; iSlot <= 4; iSlot++)
            {
                if (fsImageShow[iSlot] != null) fsImageShow[iSlot].Close();
                fsImageShow[iSlot] = null;
                bShowStream[iSlot] = false;
                if (msImageShow[iSlot] != null)
                {
                    msImageShow[iSlot].Close();
                    msImageShow[iSlot].Dispose(); 
                }
            }
            SetAnsichtAbspielEnde();
        }

        /// <summary>
        /// Returns the controls to their idle state: step buttons hidden, selection boxes of slots
        /// 1..4 shown, all slot trackbars hidden. It also clears the pause flag, so a later start
        /// creates a new thread.
        /// </summary>
        private void SetAnsichtAbspielEnde()
        {
            bFlagAbspielenPause = false;
            btnNachherLoeschenNOL.Visible = btnVorherLoeschenNOL.Visible = btnBildZVerglAns.Visible = btnBildVorVerglAns.Visible = false;
            for (int iSlot = 0; iSlot <= 4; iSlot++)
            {
                if (iSlot > 0)
                    cobSelectAufnahme[iSlot].Visible = true;
                trbEinzelschrittArray[iSlot].Visible = false;
            }
        }

        /// <summary>
        /// The delay in ms is the negated trackbar value; for example, a value of -40 gives
        /// Thread.Sleep(40). A positive trackbar value would pass a negative argument, which
        /// Thread.Sleep rejects except for -1, which means wait forever.
        /// </summary>
        private void Verzögerung_Scroll(object sender, EventArgs e)
        {
            txttrbVerzoegerungNOL.Text = trbVerzoegerung.Value.ToString();
            iVerzögerung = trbVerzoegerung.Value * -1;
        }

        /// <summary>
        /// Char 13 is Enter. Valid text moves the trackbar, and invalid text is replaced by the
        /// current trackbar value. Either way, iVerzögerung is recomputed from the trackbar.
        /// </summary>
        private void txtVerzoegerung_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                if (txtEingKontrAbspielen(txttrbVerzoegerungNOL.Text, trbVerzoegerung.Minimum, trbVerzoegerung.Maximum))
                    trbVerzoegerung.Value = (Int16)Convert.ToInt16(txttrbVerzoegerungNOL.Text);
                else
                    txttrbVerzoegerungNOL.Text = trbVerzoegerung.Value.ToString();
                iVerzögerung = trbVerzoegerung.Value * -1;
                txtLeave(txttrbVerzoegerungNOL, trbVerzoegerung);
            }
        }

        private void txtVerzoegerung_Leave(object sender, EventArgs e)
        {
            // bFlagBlockEvent is raised around programmatic control changes, as in
            // AufnahmeAbspielen, so that leaving the box then does not re-apply its text.
            if (bFlagBlockEvent) return;
            if (txtEingKontrAbspielen(txttrbVerzoegerungNOL.Text, trbVerzoegerung.Minimum, trbVerzoegerung.Maximum))
                trbVerzoegerung.Value = (Int16)Convert.ToInt16(txttrbVerzoegerungNOL.Text);
            else
                txttrbVerzoegerungNOL.Text = trbVerzoegerung.Value.ToString();
            iVerzögerung = trbVerzoegerung.Value * -1;
            txtLeave(txttrbVerzoegerungNOL, trbVerzoegerung);
        }

        /// <summary>
        /// Returns true only for text that parses as a 16-bit integer inside the given bounds.
        /// Example: with bounds -500..0, "-40" passes, "20" fails with message 38 and the range,
        /// and "abc" or "40000" throw inside Convert.ToInt16 and fail with message 39.
        /// </summary>
        private bool txtEingKontrAbspielen(String sVal, int iValMin, int iValMax)
        {
            try
            {
                if (Convert.ToInt16(sVal) < iValMin || Convert.ToInt16(sVal) > iValMax)
                {
                    StatusMessageShow(GetMessageString(38) + iValMin.ToString() + " - " + iValMax.ToString() + "!", true);
                    return false;
                }
                else
                    return true;
            }
            catch 
            {
                StatusMessageShow(39, true);
                return false;
            }
        }

        /// <summary>
        /// Only sets a request flag, and only when not already at the bound. The playback loop
        /// performs the step and clears the flag.
        /// </summary>
        private void btnBildZurueck_Click(object sender, EventArgs e)
        {
            if (trbEinzelschritt.Value > trbEinzelschritt.Minimum)
                    bFlagBildZurueck = true;
        }

        private void btnBildVor_Click(object sender, EventArgs e)
        {
            if (trbEinzelschritt.Value < trbEinzelschritt.Maximum)
                    bFlagBildVor = true;
        }        

        /// <summary>
        /// The comparison-view step buttons set their flags without bound checks; the loop checks
        /// each slot's own bounds.
        /// </summary>
        private void btnBildVorVerglAns_Click_1(object sender, EventArgs e)
        {
            bFlagBildVor = true;
        }

        private void btnBildZVerglAns_Click(object sender, EventArgs e)
        {
            bFlagBildZurueck = true;
        }

        /// <summary>
        /// The main-view step buttons are shown and hidden together with the main trackbar.
        /// </summary>
        private void trbEinzelschritt_VisibleChanged(object sender, EventArgs e)
        {
            if (trbEinzelschritt.Visible)
                btnBildVorNOL.Visible = btnBildZurueckNOL.Visible = true;
            else
                btnBildVorNOL.Visible = btnBildZurueckNOL.Visible = false;
        }

        /// <summary>
        /// Pressing on the trackbar during playback pauses the loop, so it does not move the thumb
        /// while the user drags it. Releasing the mouse resumes playback.
        /// </summary>
        private void trbEinzelschritt_MouseDown(object sender, MouseEventArgs e)
        {
            if (chbAbspielenStartNOL.Checked)
            {
                bFlagAbspielenPause = true;
            }
        }

        private void trbEinzelschritt_MouseUp(object sender, MouseEventArgs e)
        {
            if (chbAbspielenStartNOL.Checked)
                bFlagAbspielenPause = false;
        }

        /// <summary>
        /// Switches between the main view and comparison view. Leaving comparison view reloads the
        /// main view with LadenAns(0).
        /// </summary>
        private void btnVergleich_Click(object sender, EventArgs e)
        {
            if (!bFlagVergleichsansicht)
            {
                bFlagVergleichsansicht = true;
                ChangeControlText(btnVergleich, 1);
                for (int iSlot = 1; iSlot <= 4; iSlot++)
                    cobSelectAufnahme[iSlot].Visible = true;

                panelVergleichsAnsicht.Visible = true;
            }
            else
            {
                ChangeControlText(btnVergleich, 0);
                panelVergleichsAnsicht.Visible = false;
                bFlagVergleichsansicht = false;
                LadenAns(0);
            }
            SetAnsicht();
        }

        /// <summary>
        /// Only raises bFlagImgChange for whichever code draws the next image.
        /// </summary>
        private void chbMaxAnsicht_CheckedChanged(object sender, EventArgs e)
        {
            bFlagImgChange = true;
        }

        /// <summary>
        /// thAufnahme is kept in a field because AufnahmeAbspielen aborts itself through it when
        /// recording ends.
        /// </summary>
        private void ThreadAufnahmeStart()
        {
            thAufnahme = new Thread(new ThreadStart(AufnahmeAbspielen));
            thAufnahme.Start();
            return;
        }

        /// <summary>
        /// Recording thread. Setup clears the buffer or writes a .pcr header. It then starts the
        /// display and memory-sampling helpers and runs the capture loop until a limit, stop flag,
        /// camera error or exception. Afterwards it closes the file, stops the helpers, reorders
        /// and rotates buffered frames, reports the result and optionally starts an export.
        /// </summary>
        private void AufnahmeAbspielen()
        {
            statBarAufnahme.BackColor = Color.Green;
            StatusMessageShow(2, false, true);
            SetAnsicht();

            Stopwatch swAufnahmeDauer = new Stopwatch();
            Stopwatch swFPS = new Stopwatch();
            TimeSpan timAufnahmePausen = new TimeSpan(0);
            TimeSpan timAufnahmeDauer = new TimeSpan(0);
            long lAufnDauer;
            int iSekFrames = 1;
            bool bStopp = false;
            bool bPufferUmlauf = false;
            bool bLimitBildEnde = false;
            bFlagStopAufnahme = false;
            string sSignalString = "";
            string sProtText = GetMessageString(67); //FPS
            Encoding u16 = Encoding.Unicode;
            byte[] bZeit = new byte[1];
            
            iBlockSave = 0;
            sBeschrTag = GetMessageString(60);
            sBeschrStunde = GetMessageString(61); //Stunde
            sBeschrMinute = GetMessageString(62); //Minute
            sBeschrSekunde = GetMessageString(63); //Sekunde
            // One memory stream is reused for every frame written in direct-save mode.
            MemoryStream msAufnahme = new MemoryStream();
            FileStream fsDirek = null;
            string sPathAufnahme = "";

            if (!bFlagDirektspeichern)
                PufferLeeren();
            else
            {
                // The file name is built from the current local time in the pattern
                // year-month-day__hour_minute_second, placed under dirEB[0] unless a path was
                // chosen with slots deactivated.
                string sDatum = DateTime.Now.ToString("yyyy-MM-dd__HH_mm_ss");
                if (!chbSlotsDeaktivieren.Checked)
                    sPathAufnahme = dirEB[0].ToString() + "\\Rec" + sDatum + ".pcr";
                else
                    sPathAufnahme = sPathDirekt;

                //Stream header
                String sZeitHeader = DateTime.Now.ToString();
                // The header starts with the ASCII bytes of the current time as text. Its length
                // depends on the culture's date format.
                byte[] zeit = StringToByteArray(sZeitHeader);
                byte[] name = new byte[iLengthRecName];

                // The name field is always iLengthRecName bytes long. Text up to 80 characters is
                // copied and padded with ';', or cut at iLengthRecName. Text starting with '<'
                // becomes ";". Longer text leaves the field as allocated.
                if(txtAufnName.Text.Length <= 80)
                {
                    String sRecName = txtAufnName.Text;
                    if (sRecName.StartsWith("<") || sRecName == null)
                        sRecName = ";";
                    byte[] recName = StringToByteArray(sRecName);
                    for (int iRec = 0; iRec < iLengthRecName; iRec++)
                    {
                        if (recName.Length - 1 >= iRec)
                            name[iRec] = recName[iRec];
                        else
                            name[iRec] = StringToByteArray(";")[0];
                    }
                }
                fsDirek = new FileStream(sPathAufnahme, FileMode.Create);
                fsDirek.Write(zeit, 0, zeit.Length);
                fsDirek.Seek(0, SeekOrigin.End);
                fsDirek.Write(name, 0, name.Length);
            }

            try
            {
                // One memory sample is taken before capture begins. The counter value is divided
                // by 1024 twice. If reading it fails, recording is abandoned, the file is closed
                // and the UI is reset before any thread or acquisition starts.
                iSpeicherbedarfAkt = Convert.ToInt64(perCnt1.NextValue()) / 1024 / 1024;
            }
            catch (Exception exc)
            {
                StatusMessageShow(GetMessageString(36) + exc.ToString(), true);
                if (fsDirek != null)
                    fsDirek.Close();
                pcbIndAufnahme.Visible = false;
                statBarAufnahme.BackColor = backGroundColor;
                SetAnsicht();
                return;
            }

            // Both helpers loop until bFlagBildanzeigeEnde is set after the capture loop ends.
            ThreadPool.QueueUserWorkItem(new WaitCallback(Bildanzeige));
            ThreadPool.QueueUserWorkItem(new WaitCallback(ReadMemory));
            swAufnahmeDauer.Start();
            swFPS.Start();
            // Buffer index 0 is never written; frames occupy indices from 1 upward.
            iPufferZaehlerAufnahme = 1;
            iPufferZaehlerDirektspeichern = 1;
            bool bFPSLowCheck = true;

            // The loop continues while either time mode is active with the duration within
            // iDauerAufnahmems and the memory value at or above iSpeichernutzungLimit, or ring
            // mode is active. It also requires that no stop flag, fatal error or camera error is
            // set.
            do
            {
                // FPS is the frame count over two seconds, halved. Because iSekFrames restarts at
                // 1, 60 frames in 2 s gives 61 / 2 = 30 by integer division.
                if (swFPS.ElapsedMilliseconds >= 2000)
                {
                    lblFPSAnzeige.Text = (iSekFrames / 2).ToString() + " " + sProtText; //FPS
                    iSekFrames = 1;
                    swFPS.Restart();
                }
                lAufnDauer = swAufnahmeDauer.ElapsedMilliseconds;

                //Überschreiben des Ringpuffers verhindern
                if (rdbRingpuffer.Checked && iBlockSave != 0)
                {
                    // Once the write counter comes back round to the marked index, the ring-buffer
                    // mark is released.
                    if (iBlockSave == iPufferZaehlerAufnahme)
                        iBlockSave = 0;
                }

                // On the first pass bFPSLowCheck is true: the camera is configured without a
                // stop/start here, and the settings block below starts acquisition. Later ROI
                // changes stop and restart acquisition around the change.
                if (bFlagROIChanged || bFPSLowCheck)
                {
                    if (!bFPSLowCheck)
                        CamStopAcquisition();
                    //wenn auf downsampe geklickt wird
                    if (cobDownsampleNOL.SelectedIndex > 0 && (trbImgWidth.Value < trbImgWidth.Maximum || trbImgHeight.Value < trbImgHeight.Maximum))
                    {
                        // Downsampling needs the full sensor size. The trackbars are moved to
                        // their maximum with bFlagBlockEvent raised, so their handlers ignore
                        // these programmatic changes.
                        bFlagBlockEvent = true;
                        trbImgWidth.Value = trbImgWidth.Maximum;
                        trbImgHeight.Value = trbImgHeight.Maximum;
                        bFlagBlockEvent = false;
                        CamSetROI(trbImgWidth.Value, trbImgHeight.Value);
                        // A size change during recording marks the last stored index (counter - 1)
                        // in iBlockSave, unless a mark is already set.
                        if (iBlockSave == 0 && !bFPSLowCheck)
                            iBlockSave = iPufferZaehlerAufnahme - 1;
                    }
                    //wenn nicht downsampe... aktiv ist
                    CamSetDownsample(cobDownsampleNOL.SelectedIndex);
                    if (cobDownsampleNOL.SelectedIndex == 0)
                    {
                        CamSetROI(iSettingWidth, iSettingHeight);
                        if (iBlockSave == 0 && !bFPSLowCheck)
                            iBlockSave = iPufferZaehlerAufnahme - 1;
                    }

                    CamSetColor(chbFarbbild.Checked);

                    if (!bFPSLowCheck)
                        CamStartAcquisition();

                    //SafeImage Ist ErgebnisImage für AufnahmeQueue, PufferImage ein Array für alle aufgenommenen Bilder. Die safeImage wird hier größer/kleiner instanziiert.
                    safeImage = new Bitmap(CamGetImgWidth(), CamGetImgHeight(), PixFormat);
                    rectImgGet = new Rectangle(0, 0, safeImage.Width, safeImage.Height);

                    bFlagROIChanged = false;
                }

                if (bFlagSettingChange || bFPSLowCheck)
                {
                    if (!bFPSLowCheck)
                        CamStopAcquisition();
                    // This block also runs on the first pass, where it starts acquisition.
                    // Clearing bFPSLowCheck here makes that first-pass configuration happen only
                    // once.
                    CamSetFPS();
                    CamSetExpGainValue();
                    CamStartAcquisition();
                    bFlagSettingChange = false;
                    bFPSLowCheck = false;
                }

                try
                {
                    if (rdbRingpuffer.Checked)
                    {

                        // Before the first wrap, the ring buffer wraps as soon as the memory value
                        // is no longer above the limit, the duration reaches iDauerAufnahmems, or
                        // 5,000,000 frames are stored. That point fixes iPufferEnde. Afterwards it
                        // wraps whenever the counter reaches iPufferEnde + 1. Example: a first
                        // wrap at counter 301 sets iPufferEnde 300, and later frames cycle through
                        // 1..300.
                        if (!bPufferUmlauf && !(iSpeicherbedarfAkt > iSpeichernutzungLimit && lAufnDauer < iDauerAufnahmems && iPufferZaehlerAufnahme < 5000000)
                            || bPufferUmlauf && iPufferZaehlerAufnahme == (iPufferEnde + 1))
                        {
                            if (!bPufferUmlauf)
                            {
                                String s = "";
                                // Message 4 (memory) overrides message 3 (frame count) when both
                                // apply, because it is assigned second.
                                if (!(iPufferZaehlerAufnahme < 5000000))
                                    s = GetMessageString(3);
                                if (!(iSpeicherbedarfAkt > iSpeichernutzungLimit))
                                    s = GetMessageString(4);

                                iPufferEnde = iPufferZaehlerAufnahme - 1;
                                // An iPufferEnde of 0 means not a single frame fitted, so
                                // recording stops.
                                if (iPufferEnde == 0)
                                    bStopp = true;
                                
                                // Durations that round to under one second are reported in
                                // milliseconds instead of seconds.
                                if (Math.Round(Convert.ToDecimal(swAufnahmeDauer.Elapsed.TotalSeconds),0) < 1)
                                    StatusMessageShow(GetMessageString(5) + " " + Math.Round(Convert.ToDecimal(swAufnahmeDauer.Elapsed.TotalMilliseconds),0).ToString() + " ms!" + s, false, true);
                                else
                                    StatusMessageShow(GetMessageString(5) + " " + Math.Round(Convert.ToDecimal(swAufnahmeDauer.Elapsed.TotalSeconds), 0).ToString() + " sec!" + s, false, true);
                            }
                            iPufferZaehlerAufnahme = 1;
                            bPufferUmlauf = true;
                            // Each round's elapsed time is added to timAufnahmePausen before the
                            // stopwatch restarts. The total recording time is therefore
                            // timAufnahmePausen plus the current stopwatch.
                            timAufnahmePausen += swAufnahmeDauer.Elapsed;
                            swAufnahmeDauer.Restart();
                            lAufnDauer = 0;
                        }
                        // After a wrap, the old bitmap at this index is disposed before a new
                        // clone replaces it.
                        if (
                            (bPufferUmlauf) &&
                            ImgPuffer[iPufferZaehlerAufnahme] != null
                            )
                            ImgPuffer[iPufferZaehlerAufnahme].Dispose();
                    }

                    //Aufnahmequeue wartet auf ein neues Image, welches danach der safeImage zugeordnet wird
                    CamGetImage();
                                       
                    if (bFlagDirektspeichern)
                        bZeit = StringToByteArray(GetZeitStringDirekt(timAufnahmePausen + swAufnahmeDauer.Elapsed));
                    // Each frame's label is its total elapsed time in the form produced by
                    // GetZeitStringDirekt.
                    sPufferBeschriftung[iPufferZaehlerAufnahme] = GetZeitStringDirekt(timAufnahmePausen + swAufnahmeDauer.Elapsed);

                    // In direct-save mode the signal text is appended before the frame is written,
                    // so it ends up in the file's label. The string "Error" instead stops
                    // recording and sets both trigger flags.
                    if ((bFlagSignaleAufzeichnen && bFlagAutomatik) && bFlagDirektspeichern)
                    {
                        sSignalString = sProtSignals;
                        if (sSignalString == "Error")
                        {
                            bTriggerError = bFlagStopAufnahme = true;
                            bTriggerStop = bStopp = true;
                        }
                        else
                            sPufferBeschriftung[iPufferZaehlerAufnahme] = sPufferBeschriftung[iPufferZaehlerAufnahme] + sSignalString;
                    }

                    // A clone is stored because the next CamGetImage call reuses safeImage.
                    if (!bFlagDirektspeichern)
                        //Image Instanz dem Pufferimage zuordnen
                        ImgPuffer[iPufferZaehlerAufnahme] = (System.Drawing.Bitmap)safeImage.Clone();
                    else
                    {
                        // Each record in the file is the frame as BMP followed by a 215-byte ASCII
                        // label, padded with ';' or cut at 215 bytes. The frame is rotated before
                        // saving, so files hold frames already rotated.
                        Bitmap img = (System.Drawing.Bitmap)safeImage.Clone();
                        if ((int)bRotate != 0)
                        {
                            img.RotateFlip(bRotate);
                        }

                        byte[] bText = StringToByteArray(sPufferBeschriftung[iPufferZaehlerAufnahme]);
                        byte[] bSchrift = new byte[215];

                        for (int iSchr = 0; iSchr < 215; iSchr++)
                        {
                            if (bText.Length - 1 >= iSchr)
                                bSchrift[iSchr] = bText[iSchr];
                            else
                                bSchrift[iSchr] = StringToByteArray(";")[0];
                        }

                        msAufnahme.Seek(0, SeekOrigin.Begin);
                        img.Save(msAufnahme, ImageFormat.Bmp);

                        msAufnahme.Write(bSchrift, 0, bSchrift.Length);
                        img.Dispose();

                        fsDirek.Seek(0, SeekOrigin.End);
                        msAufnahme.WriteTo(fsDirek);

                        // Direct-save mode keeps only the latest clones, at indices 1..4, for
                        // Bildanzeige; the counter goes back to 1 when it reaches 5.
                        if (ImgPuffer[iPufferZaehlerDirektspeichern] != null)
                            ImgPuffer[iPufferZaehlerDirektspeichern].Dispose();
                        ImgPuffer[iPufferZaehlerDirektspeichern] = (System.Drawing.Bitmap)safeImage.Clone();
                        iPufferZaehlerDirektspeichern++;

                        if (!(iPufferZaehlerDirektspeichern < 5))
                            iPufferZaehlerDirektspeichern = 1;
                    }

                    // In linear buffer mode, recording ends when the memory value drops to the
                    // limit or below, or when the counter reaches 4,999,999. The break skips the
                    // increment, so the frame just stored is not counted in iPufferEnde.
                    if (!rdbRingpuffer.Checked && !bFlagDirektspeichern &&
                        (iSpeicherbedarfAkt <= iSpeichernutzungLimit || !(iPufferZaehlerAufnahme < 4999999)))
                    {
                        bLimitBildEnde = true;
                        break;
                    }

                    // In buffer mode the signal text is appended only after the frame is stored.
                    // An "Error" string stops recording the same way as in direct mode.
                    if ((bFlagSignaleAufzeichnen && bFlagAutomatik) && !bFlagDirektspeichern)
                    {
                        sSignalString = sProtSignals;
                        if (sSignalString == "Error")
                        {
                            bTriggerError = bFlagStopAufnahme = true;
                            bTriggerStop = bStopp = true;
                        }
                        else
                            sPufferBeschriftung[iPufferZaehlerAufnahme] = sPufferBeschriftung[iPufferZaehlerAufnahme] + sSignalString;
                    }

                    // Until the first wrap, each position maps to its own index. After a wrap the
                    // mapping is rebuilt once at the end.
                    if (!bPufferUmlauf && !bFlagDirektspeichern)
                        iPufferBildzuordnung[iPufferZaehlerAufnahme] = iPufferZaehlerAufnahme;
                    iPufferZaehlerAufnahme++;
                    iSekFrames++;
                }
                catch (Exception exc)
                {
                    // Any exception during a capture step ends the loop after showing message 40.
                    StatusMessageShow(GetMessageString(40) + exc.Message, true);
                    bStopp = true;
                }

            } while ((rdbAufnahmeZeit.Checked && lAufnDauer <= iDauerAufnahmems && iSpeicherbedarfAkt >= iSpeichernutzungLimit
            || rdbRingpuffer.Checked) && !bFlagStopAufnahme && !bStopp && !bFlagCamError);

            // In time mode the stopwatch is never restarted, so it alone gives the duration. In
            // ring mode the earlier rounds are added.
            if (rdbAufnahmeZeit.Checked)
                timAufnahmeDauer = swAufnahmeDauer.Elapsed;
            else
                timAufnahmeDauer = timAufnahmePausen + swAufnahmeDauer.Elapsed;
            if (bFlagSignaleAufzeichnen) bFlagSignaleAufzeichnen = false;
            if (fsDirek != null)
            {
                // User info 81 is shown while the file is closed, and cleared afterwards.
                UserInfo(true, 81, false);
                fsDirek.Close();
                UserInfo(false, 0, true);
            }
            // The flag ends both Bildanzeige and ReadMemory. The thread then waits up to
            // iExposureMax ms for Bildanzeige to signal evBildanzeigeEnde, so it is not drawing
            // while the buffer is reorganized and rotated.
            bFlagBildanzeigeEnde = true;
            evBildanzeigeEnde.Reset();
            evBildanzeigeEnde.WaitOne(iExposureMax);

            // After a wrap, the current counter is the index of the oldest frame, so playback
            // order starts there.
            if (bPufferUmlauf)
                PufferZuordnungReorganisieren(iPufferZaehlerAufnahme);
            else
                iPufferEnde = iPufferZaehlerAufnahme - 1;

            // In buffer mode, rotation is applied to every stored frame once, after capture.
            // Direct mode already rotated each frame before writing it.
            if ((int)bRotate != 0 && !bFlagDirektspeichern)
            {
                UserInfo(true, 52, false);
                try
                {
                    for (int i = 1; i <= iPufferEnde; i++)
                        ImgPuffer[iPufferBildzuordnung[i]].RotateFlip(bRotate);
                }
                catch
                {
                    StatusMessageShow(41, true);
                }
                finally
                {
                    UserInfo(false, 0, true);
                }
            }

            String sSpeicherEnde = "";
            if (bLimitBildEnde)
                sSpeicherEnde = GetMessageString(4);
            // The summary gives duration, frame count and, for a memory stop, message 4.
            StatusMessageShow(GetMessageString(6) + " " + GetZeitString(timAufnahmeDauer) + ", " + iPufferEnde.ToString() + " " + GetMessageString(7) + " " + sSpeicherEnde, false, true);
            // After a normal end in automatic mode, an image or video export runs on thSpeichern.
            // Otherwise, with slots enabled, the recording list is reloaded, and a direct-saved
            // file is selected as the last entry.
            if (!bStopp)
            {
                if (chbSofortSpeichernEB.Checked && bFlagAutomatik)
                    ChangeControlText(btnSpeichern, 1);
                else if (chbSofortSpeichernVid.Checked && bFlagAutomatik)
                    ChangeControlText(btnVidExport, 1);
                else if (bFlagAutomatik)
                    btnKommStart.Checked = false;

                if ((chbSofortSpeichernEB.Checked || chbSofortSpeichernVid.Checked) && bFlagAutomatik)
                {
                    if (chbSofortSpeichernEB.Checked)
                        thSpeichern = new Thread(() => SpeichernExport(true, false));
                    else
                        thSpeichern = new Thread(() => SpeichernExport(false, true));
                    thSpeichern.Start();
                }
                else
                {
                    if (!chbSlotsDeaktivieren.Checked)
                    {
                        GetAufnahmenInfo(0);
                        LadenAns(0);
                        if(bFlagDirektspeichern)
                            cobSelAufnahmeMainNOL.SelectedIndex = cobSelAufnahmeMainNOL.Items.Count - 1;
                    }
                }
            }

            // Acquisition is stopped on every path past the capture loop.
            CamStopAcquisition();

            pcbIndAufnahme.Visible = false;            
            statBarAufnahme.BackColor = backGroundColor;
            SetAnsicht();
            
            // As in Abspielen, aborting the current thread ends it here.
            evClosing.Set();
            thAufnahme.Abort();

            return;
        }

        /// <summary>
        /// Refreshes iSpeicherbedarfAkt without pause until bFlagBildanzeigeEnde is set, so the
        /// capture loop's limit checks see fresh values. A read failure stops recording through
        /// bFlagStopAufnahme.
        /// </summary>
        private void ReadMemory(object StateInfo)
        {
            try
            {
                do
                {
                    iSpeicherbedarfAkt = Convert.ToInt64(perCnt1.NextValue()) / 1024 / 1024;
                }
                while (!bFlagBildanzeigeEnde);
            }
            catch (Exception exc)
            {
                StatusMessageShow(GetMessageString(36) + exc.ToString(), true);
                bFlagStopAufnahme = true;
                return;
            }
        }

        /// <summary>
        /// Assigns buffer indices to positions 1..iPufferEnde starting at iStart and wrapping from
        /// iPufferEnde back to 1. Example: with iPufferEnde 5 and iStart 4, positions 1..5 map to
        /// 4, 5, 1, 2, 3.
        /// </summary>
        private void PufferZuordnungReorganisieren(int iStart)
        {
            for (int i = 1; i <= this.iPufferEnde; i++)
            {
                this.iPufferBildzuordnung[i] = iStart;
                if (iStart == this.iPufferEnde)
                    iStart = 0;
                iStart++;
            }
        }

        /// <summary>
        /// Days, hours and minutes appear only when non-zero. Seconds always appear, with
        /// milliseconds padded to three digits. Example: 1 min 5.042 s gives "1 " + sBeschrMinute +
        /// " 5,042 " + sBeschrSekunde.
        /// </summary>
        private String GetZeitString(TimeSpan timValue)
        {
            String sReturn = "";
            if (timValue.Days > 0)
                sReturn = timValue.Days.ToString() + " " + sBeschrTag + " ";
            if (timValue.Hours > 0)
                sReturn = sReturn + timValue.Hours.ToString() + " " + sBeschrStunde + " ";
            if (timValue.Minutes > 0)
                sReturn = sReturn + timValue.Minutes.ToString() + " " + sBeschrMinute + " ";

            String sZusatz = "";
            if (timValue.Milliseconds < 10)
                sZusatz = "00";
            else if (timValue.Milliseconds < 100)
                sZusatz = "0";

            sReturn = sReturn + timValue.Seconds.ToString() + "," + sZusatz + timValue.Milliseconds.ToString() + " " + sBeschrSekunde;
            return sReturn;
        }

        /// <summary>
        /// Builds a fixed-width label DD:HH:MM:SS.mmm, with two-digit fields and three-digit
        /// milliseconds; days of 100 or more widen the first field. Example: 1 h 2 min 3 s 45 ms
        /// gives "00:01:02:03.045".
        /// </summary>
        private String GetZeitStringDirekt(TimeSpan timeValue)
        {
            String sReturn = "";
            String sZusatz = "";

            if (timeValue.Days < 10)
                sZusatz = "0" + timeValue.Days.ToString();
            else
                sZusatz = timeValue.Days.ToString();

            sReturn += sZusatz;

            if (timeValue.Hours < 10)
                sZusatz = "0" + timeValue.Hours.ToString();
            else
                sZusatz = timeValue.Hours.ToString();
            sReturn = sReturn + ":" + sZusatz;

            if (timeValue.Minutes < 10)
                sZusatz = "0" + timeValue.Minutes.ToString();
            else
                sZusatz = timeValue.Minutes.ToString();
            sReturn = sReturn + ":" + sZusatz;

            if (timeValue.Seconds < 10)
                sZusatz = "0" + timeValue.Seconds.ToString();
            else
                sZusatz = timeValue.Seconds.ToString();
            sReturn = sReturn + ":" + sZusatz;

            String sZusatz2 = "";
            if (timeValue.Milliseconds < 10)
                sZusatz2 = "00";
            else if (timeValue.Milliseconds < 100)
                sZusatz2 = "0";

            sZusatz = sZusatz2 + timeValue.Milliseconds.ToString();
            sReturn = sReturn + "." + sZusatz;

            return sReturn;
        }

        /// <summary>
        /// ASCII gives one byte per character, so the 215-byte label and the name field count
        /// characters. Characters outside ASCII are replaced by '?'.
        /// </summary>
        private Byte[] StringToByteArray(String str)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        private string ByteArrayToString(byte[] arr)
        {
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            return enc.GetString(arr);
        }

        /// <summary>
        /// Display helper. Every iVerzögerung ms it clones the most recently stored frame, from the
        /// buffer index or the direct-save index, rotates the clone and draws it with its label.
        /// The stored bitmap itself is never rotated here. Exceptions during a pass are ignored and
        /// the next pass tries again.
        /// </summary>
        private void Bildanzeige(object StateInfo)
        {
            bFlagBildanzeigeEnde = false;
            Bitmap clone = null;
            iImgWidthSetRec = iImgHeightSetRec = 0;
            do
            {
                Thread.Sleep(iVerzögerung);
                try
                {
                    if (
                        (iPufferZaehlerAufnahme > 1 && ImgPuffer[iPufferZaehlerAufnahme - 1] != null) ||
                        (iPufferZaehlerDirektspeichern > 1 && ImgPuffer[iPufferZaehlerDirektspeichern - 1] != null)
                        )
                    {
                        if (!bFlagDirektspeichern)
                            clone = (System.Drawing.Bitmap)ImgPuffer[iPufferZaehlerAufnahme - 1].Clone();
                        else
                        {
                            clone = (System.Drawing.Bitmap)ImgPuffer[iPufferZaehlerDirektspeichern - 1].Clone();
                        }
                        clone.RotateFlip(bRotate);

                        DrawImage("", 0, clone, this.sPufferBeschriftung[iPufferZaehlerAufnahme - 1]); //hier wirds angezeigt
                    }
                }
                catch { }

            } while (!this.bFlagBildanzeigeEnde);
            // Releases the WaitOne in AufnahmeAbspielen.
            evBildanzeigeEnde.Set();
        }

        /// <summary>
        /// With slots deactivated, buffer mode asks for a folder and direct mode asks for a target
        /// file, deleting any existing file at that path. Cancelling either dialog returns without
        /// recording.
        /// </summary>
        private void btnLive_Click(object sender, EventArgs e)
        {
            if (chbSlotsDeaktivieren.Checked)
            {
                if (!bFlagDirektspeichern)
                {
                    if (FolderBrowse.ShowDialog() == DialogResult.OK)
                        sPathDirekt = FolderBrowse.SelectedPath;
                    else
                        return;
                }
                else
                {
                    if (SaveFile.ShowDialog() == DialogResult.OK)
                    {
                        sPathDirekt = SaveFile.FileName;
                        try { FileInfo fi = new FileInfo(sPathDirekt); if (fi.Exists) fi.Delete(); }
                        catch { }
                    }
                    else
                        return;
                }
            }

            pcbIndAufnahme.Visible = true;
            ThreadAufnahmeStart();
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            // The capture loop checks this flag in its loop condition and ends after the current
            // pass.
            bFlagStopAufnahme = true;
        }

        private void btnCamReset_Click(object sender, EventArgs e)
        {
            // Reconnects the camera by disconnecting it and connecting again, then refreshes the
            // view.
            CamDisconnect();
            CamMainConnect();
            SetAnsicht();
        }
    }
}
