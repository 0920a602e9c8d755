/*
 * Reads frames out of recording files and either paints them on the form or returns them as
 * bitmaps, with an info text drawn in red over each one. It fits the display rectangle to the
 * screen limits, fills the recording selectors from the files in a folder, and loads or saves user
 * settings, machine protocol configurations and language texts through XML documents kept in form
 * fields. Inside a recording, frame iNummer starts at iNummer * ImageLength + 100. It holds
 * ImageLength - 215 image bytes followed by a 215-byte info block. bFlagBlockEvent is set around
 * changes made by code so that event handlers checking it return early. The element-creating
 * helpers depend on root or rootMachine having already been loaded by the read/write methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dratabex_Grundclient.Func;

namespace CalteLor
{
    public partial class Main : System.Windows.Forms.Form
    {
        /// <summary>
        /// Decodes frame iNummer from the open file and paints it, with its info text, into
        /// rectImgAnzeige through a buffered graphics surface. Example: with ImageLength 10,215 and
        /// iNummer 2, reading starts at byte 20,530. It takes 10,000 image bytes and then the 215
        /// info bytes that follow them.
        /// </summary>
        private void DrawImageFromStream(System.IO.FileStream fs, long ImageLength, int iNummer)
        {

            System.Drawing.Bitmap bmp;

            //greife auf Bilddaten im Stream zu
            //anschliessend auf Bild aus 

            Byte[] imgArray = new Byte[ImageLength - 15 - 200];
            // The image and info buffers together span exactly ImageLength bytes, so the two reads
            // below stay inside one record.
            Byte[] InfoArray = new Byte[215];
            string TextImage = "";

            //create Buffer
            buffContext = BufferedGraphicsManager.Current;

            try
            {
                // iNummer * ImageLength is computed as long because ImageLength is long, so large
                // frame indices do not overflow int.
                fs.Position = iNummer * ImageLength + 100;
                //read imgBytes
                fs.Read(imgArray, 0, imgArray.Length);
                //read infoBytes
                fs.Read(InfoArray, 0, InfoArray.Length);

                // The Bitmap decodes whatever image format the bytes hold.
                MemoryStream ms = new MemoryStream(imgArray);
                 bmp = new System.Drawing.Bitmap(ms);

                // The rectangle is recomputed only when the frame size differs from the size last
                // given to SetRec, or when bFlagImgChange asks for it. SetRec stores that size and
                // clears the flag, so a run of equal-sized frames skips the rescale and the
                // Refresh it triggers.
                if (bmp.Width != iImgWidthSetRec || bmp.Height != iImgHeightSetRec || bFlagImgChange) SetRec(bmp.Width, bmp.Height);

                //Draw image
                Graphics gFenster = this.CreateGraphics();
                // The buffer is sized to rectImgAnzeige, and DrawImage stretches the bitmap to
                // fill that rectangle whatever its pixel size.
                buffGraph = buffContext.Allocate(gFenster, rectImgAnzeige);
                buffGraph.Graphics.DrawImage(bmp, rectImgAnzeige);


                TextImage = ByteArrayToString(InfoArray);

                // Trailing semicolons are removed, so an info block made only of ';' characters
                // gives an empty string and no overlay.
                TextImage = TextImage.TrimEnd(';');

                //Draw Text in Bild
                if (TextImage != "")
                {
                    // The text sits 10 pixels right of and below the rectangle's top-left corner,
                    // drawn in red with the form's MainFont.
                    buffGraph.Graphics.DrawString(TextImage, MainFont, System.Drawing.Brushes.Red, new Point(rectImgAnzeige.X + 10, rectImgAnzeige.Y + 10));
                }
                // Render copies the composed picture and text onto the window in one step, so the
                // picture never shows without its overlay.
                buffGraph.Render();
                buffGraph.Dispose();
                gFenster.Dispose();
                bmp.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure in seeking, reading, decoding or drawing posts the draw-image status
                // message and then shows the full exception text.
                UserInfo(true, (short)FormMsg.msg_exc_drawimage, false);
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Diese Methode gibt ein Bitmap aus einem Stream zurück
        /// </summary>
        /// <param name="fs">aktueller Stream</param>
        /// <param name="ImageLength">Länge der Bilddaten im Stream</param>
        /// <param name="iNummer">gewünschtes Bild im Stream</param>
        private System.Drawing.Bitmap getBitmapFromStream(System.IO.FileStream fs, long ImageLength, int iNummer)
        {
            // Uses the same record layout as DrawImageFromStream, but returns a new 32bpp bitmap
            // with the info text drawn into its pixels instead of painting the window. The caller
            // owns the returned bitmap, and gets null after any failure.
            System.Drawing.Bitmap bmp, bmp2;
            Rectangle R;
            Graphics GC;

            //greife auf Bilddaten im Stream zu
            //anschliessend auf Bild aus 

            Byte[] imgArray = new Byte[ImageLength - 15 - 200];
            Byte[] InfoArray = new Byte[215];
            string TextImage = "";

            try
            {
                // The record offset is the same as in DrawImageFromStream: iNummer * ImageLength +
                // 100.
                fs.Position = iNummer * ImageLength + 100;
                //read imgBytes
                fs.Read(imgArray, 0, imgArray.Length);
                //read infoBytes
                fs.Read(InfoArray, 0, InfoArray.Length);

                MemoryStream ms = new MemoryStream(imgArray);
                bmp = new System.Drawing.Bitmap(ms);

                // R covers the whole image, so Clone changes only the pixel format, not the size.
                R = new Rectangle(0, 0, bmp.Width, bmp.Height);
                // Copying through new Bitmap(bmp) and then cloning to Format32bppRgb gives a
                // bitmap in a non-indexed format that Graphics.FromImage accepts. Both the decoded
                // bitmap and the intermediate copy can then be disposed at once.
                System.Drawing.Bitmap bmpKopie = new System.Drawing.Bitmap(bmp);
                bmp2 = bmpKopie.Clone(R, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                bmpKopie.Dispose();
                bmp.Dispose();

                TextImage = ByteArrayToString(InfoArray);

                TextImage = TextImage.TrimEnd(';');

                //Draw Text in Bild
                if (TextImage != "")
                {
                    // The overlay goes into bmp2's pixels at the form-level point pos rather than
                    // at a fixed offset, so any user of the returned bitmap sees the text.
                    using (GC = Graphics.FromImage(bmp2))
                    {
                        GC.DrawString(TextImage, MainFont, System.Drawing.Brushes.Red, pos);
                        GC.Dispose();
                    }
                }
                return bmp2;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                // Null tells the caller the frame could not be produced; the exception has already
                // been shown.
                return null;
            }
        }

        /// <summary>
        /// Stores the frame size the rectangle is computed for, then fits rectImgAnzeige inside
        /// irecWidthMax by irectHeightMax while keeping the aspect ratio. With chbMaxAnsicht
        /// checked, the width is always scaled to irecWidthMax, even upward. Example: a 2000x1000
        /// frame with a 1000x600 limit gives d = 2, so 1000x500. A 600x1200 frame in max view with
        /// the same limits first becomes 1000x2000, then d = 2000/600 gives 300x600.
        /// </summary>
        private void SetRec(int iWidth, int iHeight)
        {
            //Diese Prozedur setzt die gewünschte Größe der Bildanzeige
            //Berücksichtigt Auflösung des Monitors und die manuell gewählte Ansicht Original oder max
            //iWidth/iHeight enthalten die Orignalabmessung eines Bildes
            //im Code soll dann klar sein was jeweils passiert accordining to the chosen picturesize
            
            iImgWidthSetRec = iWidth;
            iImgHeightSetRec = iHeight;
            // Recording the size here is what lets DrawImageFromStream skip SetRec for frames of
            // the same size, and clearing the flag uses up a pending forced rescale.
            bFlagImgChange = false;
            this.Refresh();
            decimal d;

            if (iWidth > irecWidthMax || chbMaxAnsicht.Checked) //für working macht die image oft quadratisch
            {
                d = (decimal)iWidth / irecWidthMax;
                // Convert.ToInt16 on a decimal rounds to the nearest whole number, with halves
                // going to the even neighbour.
                iHeight = Convert.ToInt16((decimal)iHeight / d);
                iWidth = irecWidthMax;
            }
            // The height check runs after the width step, so a frame already scaled to full width
            // is shrunk again if it is still too tall, and both limits hold at the end.
            if (iHeight > irectHeightMax)
            {
                d = (decimal)iHeight / irectHeightMax;
                iWidth = Convert.ToInt16((decimal)iWidth / d);
                iHeight = irectHeightMax;
            }

            rectImgAnzeige.Height = iHeight;
            rectImgAnzeige.Width = iWidth;
        }

        /// <summary>
        /// With bAktuell, returns the last index, counting up from 1, of the run of nonzero
        /// iPufferBildzuordnung entries, which is the length of that run. It still returns 1 when
        /// entry 1 is zero. Otherwise it returns the file count of dirEB[icobNr], or of sPathDirekt
        /// when slots are disabled, minus one and raised to at least 0. It returns 999999 after a
        /// status message when the folder cannot be read.
        /// </summary>
        private int PufferEndeErmitteln(bool bAktuell, int icobNr)
        {
            //Diese Prozedur ermittelt das letzte Bild das gepuffert vorliegt
            //Übergabe (true) gibt an, dass der zuletzt aufgenommene Buffer geprüft wird
            //                false gibt an das der Listenbuffer geprüft wird

            int iret = 1;

            if (bAktuell)
            {
                // Index 0 is not scanned, and the scan stops at the first zero entry, so nonzero
                // entries after a gap are not counted.
                for (int i = 1; i < 5000000; i++)
                {
                    if (iPufferBildzuordnung[i] == 0)
                    {
                        break;
                    }
                    iret = i;
                }
            }
            else
            {
                try
                {
                    DirectoryInfo di;

                    // dirEB[icobNr] is the DirectoryInfo that GetAufnahmenInfo stored for that
                    // selection index.
                    if (!(chbSlotsDeaktivieren.Checked)) di = dirEB[icobNr];
                    else di = new DirectoryInfo(sPathDirekt);

                    // GetFiles counts files of every extension. For example, 4 files give 3, and
                    // an empty folder gives -1, which the next line raises to 0.
                    iret = di.GetFiles().Length - 1;
                    if (iret == -1) iret = 0;
                }
                catch
                {
                    StatusMessageShow((short)FormMsg.msg_recdelerr, true, false);
                    return (999999);
                }

            }
         
            return iret;
        }

        /// <summary>
        /// Derives the record length of a recording file by decoding the first image after the
        /// iLengthHeader bytes, re-encoding it as BMP, and adding the timestamp and signal block
        /// lengths. GetAufnahmenInfo divides the file's data length by this value to count frames.
        /// Returns -1 after showing the exception when the bytes do not decode.
        /// </summary>
        private long getImageLengthFromPCR(FileStream fs)
        {
            long ilen = 0;
            try
            {

                // The 5,000,000-byte buffer caps how much of the file is read. A shorter file
                // fills only the start of the buffer, and the rest stays zero.
                Byte[] imgArray = new Byte[5000000];

                //read imgBytes
                fs.Seek(iLengthHeader, System.IO.SeekOrigin.Begin);
                int iErr = fs.Read(imgArray, 0, imgArray.Length);

                MemoryStream ms = new MemoryStream(imgArray);
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms);
                MemoryStream ms2 = new MemoryStream();
                // The length used is that of the BMP re-encoding, so it depends on the decoded
                // image's size and pixel format, not on how many bytes were read.
                bmp.Save(ms2, System.Drawing.Imaging.ImageFormat.Bmp);
                bmp.Dispose();
                ilen = ms2.Length + iLengthImageTimestampBuffer + iLengthSignalsBuffer;

                return (ilen);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                // -1 signals that the first image could not be read or decoded.
                return (-1);
            }
        }

        /// <summary>
        /// Rebuilds the five recording selectors. Entry 0 describes the in-memory buffer, followed
        /// by one entry per .pcr file in sPathSlots showing its timestamp, name and frame count.
        /// Selectors 1 to 4 also get a final snapshot entry, which they select. PCRFiles[k] holds
        /// the file behind combo index k. On any failure it reports the path error and, unless the
        /// standard path is already chosen, checks that option with events enabled and calls itself
        /// once more with index 0.
        /// </summary>
        private void GetAufnahmenInfo(int iSelIndex)
        {
            //Diese Prozedur holt sich alle Informationen der aufgezeichneten Dateien
            //um die Comboboxen mit allen verfügbaren Bildern zu füllen

            if (iSelIndex == -1) iSelIndex = 0;

            // Blocks the selectors' change handlers while their items are cleared and refilled;
            // the finally block always releases the flag.
            bFlagBlockEvent = true;
            for (int i = 0; i <= 4; i++) cobSelectAufnahme[i].Items.Clear();

            // Clears PCRFiles entries 0 to 199 so files from a previous folder do not outlive the
            // new list.
            for (int i = 0; i <= 199; i++)
            {
                if (PCRFiles[i] != null) PCRFiles[i] = null;
            }


            try
            {
                DirectoryInfo di = new DirectoryInfo(sPathSlots);
                if (!Directory.Exists(sPathSlots)) Directory.CreateDirectory(sPathSlots);

                // PufferEndeErmitteln reads this folder back through dirEB[icobNr] when counting
                // files.
                dirEB[iSelIndex] = di;

                string _timestamp = "";
                string _recName = "";
                int _bildAnzahl = 0;

                // A nonzero first assignment entry means images are buffered. The buffer entry
                // then shows the count from PufferEndeErmitteln and playback and save are enabled;
                // otherwise both are disabled.
                if (iPufferBildzuordnung[1] != 0)
                {
                    cobSelectAufnahme[0].Items.Add(GetMessageString(57) + " " + PufferEndeErmitteln(true, 0).ToString() + " " + GetMessageString(55));
                    chbAbspielenStartNOL.Enabled = true;
                    btnSpeichern.Enabled = true;
                }
                else
                {
                    cobSelectAufnahme[0].Items.Add(GetMessageString(57) + " " + GetMessageString(56));
                    chbAbspielenStartNOL.Enabled = false;
                    btnSpeichern.Enabled = false;
                }

                // iIndx starts at 1 so that PCRFiles indices match combo entries, with index 0
                // taken by the buffer entry.
                int iIndx = 1;

                IEnumerable<FileInfo> files = di.EnumerateFiles();

                foreach (var f in files)
                {
                    // The match on the .pcr ending is case-sensitive.
                    if (f.ToString().EndsWith(".pcr"))
                    {
                        // The path is built as di.ToString() plus the file name, which relies on
                        // sPathSlots ending in a backslash, as UserDataReadWrite ensures when
                        // reading.
                        FileStream F = File.Open(di.ToString() + f.Name, FileMode.Open, FileAccess.Read);

                        //Timestamp lesen
                        long iImageLength = getImageLengthFromPCR(F);
                        // Seeks back to the start because getImageLengthFromPCR left the position
                        // after its own read.
                        F.Seek(0, SeekOrigin.Begin);
                        Byte[] imgTimestamp = new Byte[iLengthRecordTimestampBuffer];
                        Byte[] imgInfos = new Byte[iLengthRecName];
                        // The file opens with a timestamp block of iLengthRecordTimestampBuffer
                        // bytes, followed directly by the name block of iLengthRecName bytes.
                        int iCountBytes = F.Read(imgTimestamp, 0, imgTimestamp.Length);

                        F.Seek(iLengthRecordTimestampBuffer, SeekOrigin.Begin);
                        iCountBytes = F.Read(imgInfos, 0, imgInfos.Length);
                        _timestamp = ByteArrayToString(imgTimestamp);
                        _recName = ByteArrayToString(imgInfos);
                        _recName = _recName.TrimEnd(';');
                        // The frame count is the data after iLengthHeader divided by the record
                        // length, truncated. Example: 1,000,100 bytes with a 100-byte header and
                        // 50,000-byte records gives 20.
                        _bildAnzahl = (int)((F.Length - iLengthHeader) / iImageLength);

                        F.Close();
                        F.Dispose();

                        cobSelectAufnahme[0].Items.Add(_timestamp + " " + _recName + ": " + _bildAnzahl + " " + GetMessageString(55));
                        PCRFiles[iIndx] = new FileInfo(di.ToString() + f.Name);

                        iIndx += 1;
                    }
                }

                // Selectors 1 to 4 get copies of every entry of selector 0, including the buffer
                // entry, so index k means the same recording in all five.
                foreach (string sTemp in cobSelectAufnahme[0].Items)
                {
                    for (int j = 1; j <= 4; j++) cobSelectAufnahme[j].Items.Add(sTemp);
                }

                for (int j = 1; j <= 4; j++)
                {
                    // Each of selectors 1 to 4 ends with an extra snapshot entry, which is then
                    // selected, and its comparison picture box is cleared.
                    cobSelectAufnahme[j].Items.Add(GetMessageString(58)); //snapshot
                    pbxVerglAns[j].Image = null;
                    cobSelectAufnahme[j].SelectedIndex = cobSelectAufnahme[j].Items.Count - 1;
                }

                cobSelectAufnahme[0].SelectedIndex = 0;
            }
            catch (Exception )
            {
               
                StatusMessageShow(GetMessageString((int)FormMsg.msg_recpatherr), true, true);
                if (rdbPathSlotsStandard.Checked) return; //schon der Standardpfad: kein neuer Versuch
                // The retry runs with events enabled so that checking the standard option can run
                // its handler first. The early return above stops further recursion once the
                // standard path itself has failed.
                bFlagBlockEvent = false;
                rdbPathSlotsStandard.Checked = true;
                GetAufnahmenInfo(0);
                bFlagBlockEvent = true;
            }
            finally
            {
                // Always leaves events enabled, including after the retry has set the flag back to
                // true.
                bFlagBlockEvent = false;
            }
        }

        /// <summary>
        /// Disposes every buffered image from index 1 upward and clears its caption and the
        /// assignment entry that PufferEndeErmitteln scans. Slots whose image is null are left as
        /// they are. An exception ends the loop and is shown, leaving the later slots unchanged.
        /// </summary>
        private void PufferLeeren()
        {
            try
            {
                // Walks the whole range rather than stopping at the first empty slot, so gaps do
                // not hide later images.
                for (int i = 1; i < 5000000; i++)
                {
                    //löschen des alten buffers
                    if (ImgPuffer[i] != null)
                    {
                        ImgPuffer[i].Dispose();
                        sPufferBeschriftung[i] = null;
                        iPufferBildzuordnung[i] = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }

        

        /// <summary>
        /// Loads the user settings XML from the application folder under ApplicationData. For each
        /// setting, bRead copies the value into fields and controls, and bWrite copies control
        /// values into the node; the file is saved only when bWrite is set. A missing element is
        /// created with its default by UserDataElementErzeugen, which also points node at it and
        /// saves, so the following read sees that default. Any failure, such as a missing file or a
        /// value that does not convert, gives a status message, a log entry and false.
        /// </summary>
        private bool UserDataReadWrite(bool bRead, bool bWrite)
        {
            string sTag = "";
            string sFilepathXml = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            sFilepathXml = sFilepathXml + "\\X.Lite ProCap\\UserData.xml";

            //Hier kommen die Parameter hin, die in einer xmlDatei datensicher gespeichert werden sollen

            try
            {
                xmldoc.Load(sFilepathXml);
                root = xmldoc.DocumentElement;

                //Aufnahmeverzögerung
                sTag = "Verzoegerung";
                node = root.SelectSingleNode(sTag);
                // node is assigned by UserDataElementErzeugen, so it is never null on the lines
                // that follow.
                if (node == null) UserDataElementErzeugen(sTag, "15", false);

                if (bRead)
                {
                    iVerzögerung = Convert.ToInt32(node.InnerText);
                    // The delay trackbar holds the negated value; for example, a stored 15 sets
                    // the trackbar to -15.
                    trbVerzoegerung.Value = iVerzögerung * -1;
                }

                if (bWrite) node.InnerText = iVerzögerung.ToString();

                //Exposuretime
                sTag = "Exposure";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "1000", false);
                if (bRead) txttrbExposureNOL.Text = node.InnerText;

                if (bWrite) node.InnerText = Convert.ToString(trbExposure.Value);

                //Analoge Gainwerte
                sTag = "Gain";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "1", false);
                if (bRead) txttrbGainNOL.Text = node.InnerText;

                if (bWrite) node.InnerText = Convert.ToString(trbGain.Value);

                //Aufnahmezeit Ring/Einzel
                sTag = "AufnahmeDauer";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "5", false);

                if (bRead) txtDauerAufnahmeNOL.Text = node.InnerText;
                if (bWrite) node.InnerText = node.InnerText = Convert.ToString(trbDauerAufnahme.Value);

                //Index der CamSerialNumbers
                for (int i = 1; i <= 5; i++)
                {
                    // The camera tags are only read here; nothing is written back for them.
                    sTag = "Kamera" + i.ToString();
                    node = root.SelectSingleNode(sTag);
                    if (node == null) UserDataElementErzeugen(sTag, "", false);

                    //die einzelnen Kameras müssen vor den Info-Auslesen hinzugeschaltet werden
                    //wir sichern unter Abzug der textbeigabe die SerialNummer
                    if (bRead)
                    {
                        // Everything from the first '/' onward is dropped; for example,
                        // "12345/Left" stores "12345" in sCamSerialNum[i].
                        if (node.InnerText.Contains('/'))
                        {
                            int charLocation = node.InnerText.IndexOf('/');
                            sCamSerialNum[i] = node.InnerText.Substring(0, charLocation);
                        }
                        else
                            sCamSerialNum[i] = node.InnerText;
                    }
                }

                //AufnahmeEinheit
                sTag = "AufnahmeEinh";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "1", false);

                //Setzen der Aufnahmeeinheit im Startwert
                if (bRead) iDauerAufnStartWert = Convert.ToInt16(node.InnerText);
                //Setzen von Optionsfeldern für Sekunde etc. von Gruop Box Aufnahmezeit/Ring                    
                if (bWrite)
                {
                    for (int i = 1; i <= 4; i++)
                    {
                        // Among rdbAufnDauerEinh[1..4], the last checked button wins. If none is
                        // checked, the stored text stays as it was.
                        if (rdbAufnDauerEinh[i].Checked) node.InnerText = i.ToString();
                    }
                }

                //AufnahmemodeDauer
                sTag = "AufnahmeModeDauer";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "false", false);

                if (bRead)
                {
                    rdbAufnahmeZeit.Checked = Convert.ToBoolean(node.InnerText);
                    // An unchecked time-mode option checks the ring-buffer option instead, so one
                    // of the two is selected after reading.
                    if (!rdbAufnahmeZeit.Checked) rdbRingpuffer.Checked = true;
                }

                if (bWrite) node.InnerText = Convert.ToString(rdbAufnahmeZeit.Checked);


                //PufferLimit
                sTag = "PufferLimit";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "1000", false);

                if (bRead)
                {
                    iSpeichernutzungLimit = Convert.ToInt32(node.InnerText);
                    txtSpeicherNutzungLimitNOL.Text = iSpeichernutzungLimit.ToString();
                }

                if (bWrite) node.InnerText = Convert.ToString(iSpeichernutzungLimit);

                //Downsampling
                sTag = "Downsampling";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "0", false);
                if (bRead) iSubsamplingAkt = Convert.ToInt16(node.InnerText);
                // Downsampling and FPS are read into fields but written from combo selections, so
                // what is stored is the selected index.
                if (bWrite) node.InnerText = Convert.ToString(cobDownsampleNOL.SelectedIndex);

                //FramesPerSecond
                sTag = "FPS";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "0", false);
                if (bRead) iCamFPS = Convert.ToInt32(node.InnerText);
                if (bWrite) node.InnerText = Convert.ToString(cobFPSNOL.SelectedIndex);

                //Trackbars ROI
                sTag = "ROIHeight";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "300", false);
                if (bRead) lbltrbImgHeightWertNOL.Text = node.InnerText;
                if (bWrite) node.InnerText = trbImgHeight.Value.ToString();

                sTag = "ROIWidth";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "300", false);
                if (bRead) lbltrbImgWidthWertNOL.Text = node.InnerText;
                if (bWrite) node.InnerText = trbImgWidth.Value.ToString();

                //ColorMode
                sTag = "ColorMode";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "false", false);
                if (bRead) chbFarbbild.Checked = Convert.ToBoolean(node.InnerText);
                if (bWrite) node.InnerText = chbFarbbild.Checked.ToString();

                //AnsichtMax
                sTag = "AnsichtMax";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "false", false);
                if (bRead) chbMaxAnsicht.Checked = Convert.ToBoolean(node.InnerText);
                if (bWrite) node.InnerText = chbMaxAnsicht.Checked.ToString();

                // Events are blocked from here on, so setting the language, path and rotation
                // controls below does not fire their handlers. The flag is cleared on both the
                // success and the failure path.
                bFlagBlockEvent = true;

                //Sprachumschaltung
                sTag = "Sprache";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "0", false);
                if (bRead)
                {
                    // A stored index beyond the item count makes SelectedIndex throw, while -1 is
                    // accepted and replaced by 0 on the next line.
                    cobSprachumschaltungNOL.SelectedIndex = Convert.ToInt16(node.InnerText);
                    if (cobSprachumschaltungNOL.SelectedIndex == -1) cobSprachumschaltungNOL.SelectedIndex = 0; //abfangen falls fehlgeschlagen
                }
                    
                if (bWrite) node.InnerText = cobSprachumschaltungNOL.SelectedIndex.ToString();
                
                //Aufnahmepfad
                //Status Standard=true/selbstdefiniert=false
                sTag = "PathSlotsStandard";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "true", false);

                if (bRead)
                {
                    // With the standard option off, the individual-path option is checked and its
                    // change button enabled.
                    rdbPathSlotsStandard.Checked = Convert.ToBoolean(node.InnerText);
                    if (!rdbPathSlotsStandard.Checked)
                    {
                        rdbPathSlotsIndividual.Checked = true;
                        btnPathSlotsChange.Enabled = true;
                    }
                }
                    
                if(bWrite) node.InnerText = Convert.ToString(rdbPathSlotsStandard.Checked);

                //gewählter Speicherpfad
                sTag = "PathSlots";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "", false);

                if (bRead)
                {
                    // This depends on the PathSlotsStandard tag having been read just above. A
                    // custom path comes from the file, and the standard one is the Personal folder
                    // plus the application subfolder.
                    if (!rdbPathSlotsStandard.Checked)
                    {
                        txtPathSlotsNOL.Text =sPathSlots = node.InnerText;
                    }
                    else
                        txtPathSlotsNOL.Text = sPathSlots = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\X.Lite ProCap\\";

                    // sPathSlots and the text box are kept equal and always end in a backslash;
                    // for example, C:\Rec becomes C:\Rec\, which GetAufnahmenInfo needs when
                    // joining the folder and file names.
                    if (!txtPathSlotsNOL.Text.EndsWith("\\")) txtPathSlotsNOL.Text = sPathSlots = txtPathSlotsNOL.Text + "\\";
                }
                if (bWrite) node.InnerText = txtPathSlotsNOL.Text;

                //Direkt speichern true/false
                sTag = "DirektSpeichern";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "false", false);

                if (bRead)
                    bFlagDirektspeichern = Convert.ToBoolean(node.InnerText);

                if (bWrite) node.InnerText = Convert.ToString(bFlagDirektspeichern);

                //Slots deaktivieren true/false
                sTag = "SlotsDeaktivieren";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "false", false);
                if (bRead) chbSlotsDeaktivieren.Checked = Convert.ToBoolean(node.InnerText);
                if (bWrite) node.InnerText = chbSlotsDeaktivieren.Checked.ToString();

                //Bild drehen
                sTag = "BildRotieren";
                node = root.SelectSingleNode(sTag);
                if (node == null) UserDataElementErzeugen(sTag, "0", false);
                if (bRead) cobDrehenSelNOL.SelectedIndex = Convert.ToInt16(node.InnerText);
                if (bWrite) node.InnerText = cobDrehenSelNOL.SelectedIndex.ToString();

                bFlagBlockEvent = false;
                // Only a write saves here. A read-only pass may still have saved the file through
                // UserDataElementErzeugen when defaults were added.
                if (bWrite) xmldoc.Save(sFilepathXml);

                
                writeToLog("Userdata loaded successfully!");
                return (true);
            }
            catch
            {
                bFlagBlockEvent = false;
                StatusMessageShow((int)FormMsg.msg_usediterror, true, true);
                writeToLog("Failed to load Userdata!");
                return (false);
            }
        }

        /// <summary>
        /// Appends a new element holding the default text to root and saves the settings file at
        /// once. It also sets the shared node field to that element, which the caller then uses.
        /// root must already belong to the loaded settings document.
        /// </summary>
        private void UserDataElementErzeugen(string sElementname, string sDefault, bool bchild)
        {
            string sFilepathXml = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            sFilepathXml = sFilepathXml + "\\X.Lite ProCap\\UserData.xml";

            node = xmldoc.CreateElement(sElementname);
            root.AppendChild(node);
            node.InnerText = sDefault;
            xmldoc.Save(sFilepathXml);
        }

        //This function set/write the config
        private bool MachineConfigReadWrite(bool bRead, bool bWrite, bool bNew)
        {
            // Works on the config file named by cobMachineKonfigSel's text. With bNew, it first
            // writes a file holding only an empty body root, then appends each tag with the
            // current control value. bRead copies elements into controls, bWrite copies control
            // values back, and the document is saved when bWrite or bNew is set. Without bNew, a
            // missing tag leaves nodeMachine null, so the access throws and the method returns
            // false after the status message and log entry.
            string sSelConfig = cobMachineKonfigSel.Text;
            string sFilepathXml = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            sFilepathXml = sFilepathXml + "\\X.Lite ProCap\\" + "\\ProtokollConfig\\" + sSelConfig + ".xml";

            string sTag;

            sTag = "";
            try
            {
                //write a new config
                if (bNew)
                {
                    // The writer overwrites any file of that name, and Close ends the open body
                    // element, so Load below parses a valid document with an empty root.
                    System.Xml.XmlTextWriter tw = new System.Xml.XmlTextWriter(sFilepathXml, System.Text.Encoding.UTF8);
                    tw.WriteStartDocument();
                    tw.WriteStartElement("body");
                    tw.Close();
                }
                //write or read the actiuall config
                xmldocMachineConfig.Load(sFilepathXml);
                rootMachine = xmldocMachineConfig.DocumentElement;

                sTag = "ProtBasisDaten";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                // With bNew, the element is created from the control's current text, so a read in
                // the same call would only copy it back.
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, txtProtokollBasisDatenNOL.Text);
                if (bRead)txtProtokollBasisDatenNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollBasisDatenNOL.Text;

                sTag = "ProtBasisStart";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, txtProtokollStartNOL.Text);
                if (bRead) txtProtokollStartNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollStartNOL.Text;

                sTag = "ProtBasisReady";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, txtProtokollReadyNOL.Text);
                if (bRead) txtProtokollReadyNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollReadyNOL.Text;

                sTag = "ProtBasisStop";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, txtProtokollStopNOL.Text);
                if (bRead) txtProtokollStopNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollStopNOL.Text;

                sTag = "ProtSignal1";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, txtProtokollSignal1NOL.Text);
                if (bRead) txtProtokollSignal1NOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollSignal1NOL.Text;

                sTag = "ProtSignal2";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, txtProtokollSignal2NOL.Text);
                if (bRead) txtProtokollSignal2NOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollSignal2NOL.Text;

                sTag = "ProtSignal3";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, txtProtokollSignal3NOL.Text);
                if (bRead) txtProtokollSignal3NOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollSignal3NOL.Text;

                sTag = "ProtSignal1Type";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, cobProtSignal1TypeNOL.Text);
                if (bRead) cobProtSignal1TypeNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = cobProtSignal1TypeNOL.Text;

                sTag = "ProtSignal2Type";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, cobProtSignal2TypeNOL.Text);
                if (bRead) cobProtSignal2TypeNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = cobProtSignal2TypeNOL.Text;

                sTag = "ProtSignal3Type";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, cobProtSignal3TypeNOL.Text);
                if (bRead) cobProtSignal3TypeNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = cobProtSignal3TypeNOL.Text;

                //Trigger delay to change protocoll when proccess is done.
                sTag = "TriggerVerzoegerung";
                nodeMachine = rootMachine.SelectSingleNode(sTag);
                if (bNew) MachineConfigElementErzeugen(sSelConfig, sTag, txtTriggerDelay.Text);
                if (bRead)
                {
                    txtTriggerDelay.Text = nodeMachine.InnerText;
                    // After reading, changeTriggerDelay applies the delay value just loaded.
                    changeTriggerDelay();
                }

                if (bWrite) nodeMachine.InnerText = txtTriggerDelay.Text;



                // Without bWrite or bNew, the document is only read and never saved.
                if (bWrite || bNew) xmldocMachineConfig.Save(sFilepathXml);

                writeToLog("MachineConfig loaded/edited successfull");
                return (true);
            }
            catch
            {
                StatusMessageShow((int)FormMsg.msg_usediterror, true, true);
                writeToLog("Failed to load/edit MachineConfig!");
                return (false);
            }

        }

        /// <summary>
        /// Appends an element with sData as its text to rootMachine, sets nodeMachine to it, and
        /// saves the whole document after each element. rootMachine must already be the root of the
        /// loaded config document.
        /// </summary>
        private void MachineConfigElementErzeugen(string sDateiname, string sElementname, string sData)
        {
            string sFilepathXml = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            sFilepathXml = sFilepathXml + "\\X.Lite ProCap\\" + "\\ProtokollConfig\\" + sDateiname + ".xml";

            nodeMachine = xmldocMachineConfig.CreateElement(sElementname);
            rootMachine.AppendChild(nodeMachine);
            nodeMachine.InnerText = sData;
            xmldocMachineConfig.Save(sFilepathXml);

        }

        //This function save the currend data in a xml conifg file.
        private void btnMachineConfigSave_Click(object sender, EventArgs e)
        {

            //Änderungsprozedur
            if (btnMachineConfigSave.Text == "Speichern" || btnMachineConfigSave.Text == "Save" || btnMachineConfigSave.Text == "Guardar" || btnMachineConfigSave.Text == "Salvar")
            {

                // The button serves for both saving and deleting. One of the four save captions
                // means save; any other caption means delete after confirmation. The "<Neu>" entry
                // has no file name of its own, so saving it is refused with a status message.
                if (cobMachineKonfigSel.Text == "<Neu>") //Coabo with search box for configs
                {

                    StatusMessageShow(86, true, false);
                }
                else
                {
                    // Saving always goes through bNew, which rewrites the file from scratch with
                    // the current control values. On success, the list is refilled, which selects
                    // "<Neu>" with events blocked, and the button is then set to caption 1.
                    if (MachineConfigReadWrite(false, false, true) == false) return;
                    cobMachineConfigFill();
                    bFlagBlockEvent = true;
                    bFlagBlockEvent = false;

                    ChangeControlText(btnMachineConfigSave, 1);
                }

            }
            else
            //Löschfunktion
            {
                string sMessageText = GetMessageString(87);
                string sMessageTitle = GetMessageString(88);
                //Löschmeldung
                DialogResult DBResult = System.Windows.Forms.MessageBox.Show(sMessageText, sMessageTitle, MessageBoxButtons.YesNo);
                // Only a Yes answer deletes. Afterwards the list is refilled, which selects the
                // "<Neu>" entry.
                if (DBResult == DialogResult.Yes)
                {
                    deleteConfig();
                    cobMachineConfigFill();
                }
                else
                    return;

            }
        }

        /// <summary>
        /// Deletes the file of the selected config and blanks the protocol text boxes and both
        /// signal box arrays, skipping null entries. It then resets the trigger delay to 0 with
        /// events blocked so the trackbar's handler does not react. File.Delete does nothing for an
        /// absent file in an existing folder but throws for an invalid path or denied access, which
        /// leads to the message box.
        /// </summary>
        private void deleteConfig()
        {
            string sSelConfig = cobMachineKonfigSel.Text;
            string sFilepathXml = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            sFilepathXml = sFilepathXml + "\\X.Lite ProCap\\" + "\\ProtokollConfig\\" + sSelConfig + ".xml";

            try
            {
                File.Delete(sFilepathXml);
                
                txtProtokollBasisDatenNOL.Text = "";
                foreach (TextBox tbSingnals in txtProtokollBasisSignale)
                {
                    if (tbSingnals != null) tbSingnals.Text = "";
                }
                foreach (TextBox tbSingnals in txtProtokollSignal)
                {
                    if (tbSingnals != null) tbSingnals.Text = "";
                }

                bFlagBlockEvent = true;
                txtTriggerDelay.Text = "0";
                trbTriggerDelay.Value = 0;
                bFlagBlockEvent = false;

                StatusMessageShow(89, false, true);

            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datei konnte nicht gefunden werden");
            }
        }
        private void cobMachineKonfigSel_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;//wird mehrmals aufgeruffen (close & selectedindexcanged)
                                        //es erfolgt eine direkte Aktion

            if (cobMachineKonfigSel.SelectedIndex == -1 || cobMachineKonfigSel.SelectedIndex == 0) //Kein oder neues Rezept
            {
                // Index 0 is the "<Neu>" entry that cobMachineConfigFill always adds first.
                ChangeControlText(btnMachineConfigSave, 0);
                btnKommStart.Enabled = false;
            }
            else //bestehendes Rezept
            {
                ChangeControlText(btnMachineConfigSave, 1);
                bFlagBlockEvent = true; // Lesen ohne Rückschreiben durch die Signaltyp-Events
                // A failed read still releases events and enables the start button, because
                // MachineConfigReadWrite reports its own errors and only returns false.
                MachineConfigReadWrite(true, false, false);
                bFlagBlockEvent = false;
                btnKommStart.Enabled = true;
            }
            
        }

        /// <summary>
        /// Lists every .xml file in the ProtokollConfig folder, without extension, after a leading
        /// "&lt;Neu&gt;" entry, creating the folder when it is absent. It then selects
        /// "&lt;Neu&gt;" with events blocked, so the selection handler neither reads a file nor
        /// changes the button caption.
        /// </summary>
        private void cobMachineConfigFill()
        {
            string sFilepathXml = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            sFilepathXml = sFilepathXml + "\\X.Lite ProCap\\" + "\\ProtokollConfig\\";
            if (!Directory.Exists(sFilepathXml)) Directory.CreateDirectory(sFilepathXml);
            DirectoryInfo di = new DirectoryInfo(sFilepathXml);
            char[] charSeparators = new char[] { '.' };

            cobMachineKonfigSel.Items.Clear();
            cobMachineKonfigSel.Items.Add("<Neu>");

            //Combobox füllen mit den verfügbaren Configs
            IEnumerable<FileInfo> fi = di.EnumerateFiles();

            foreach (var f in fi)
            {
                if (f.ToString().EndsWith(".xml"))
                {
                    // GetFileNameWithoutExtension strips the folder and the .xml ending; for
                    // example, Line1.xml becomes Line1, which MachineConfigReadWrite turns back
                    // into the file path.
                    cobMachineKonfigSel.Items.Add(Path.GetFileNameWithoutExtension(sFilepathXml + f.ToString()));
                }
            }
            bFlagBlockEvent = true;
            cobMachineKonfigSel.SelectedIndex = 0;
            bFlagBlockEvent = false;
        }

        /// <summary>
        /// For each child of Controls in the language database, finds the control of that name and
        /// takes its text from the element named by the current language combo text. cob names
        /// replace combo items with a comma-separated list, stat names set status bar items, and
        /// frm names set frmUser's title. Other controls take the text, or its part before the
        /// first comma. A failure for one entry skips only that entry. Afterwards FPS captions,
        /// tooltips and unit labels are relabelled, the recording list is rebuilt unless bFlagStart
        /// is set, and the config button caption is refreshed.
        /// </summary>
        private void SpracheLaden() 
        {

            //Durchgehen und Korrekte Controlnamenzuweisung
            string sFilepathXml = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            sFilepathXml = sFilepathXml + "\\X.Lite ProCap\\SprachDatenbank.xml";

            // This Load replaces the user settings held in the shared xmldoc, so root and node
            // from UserDataReadWrite no longer belong to the loaded document.
            xmldoc.Load(sFilepathXml);

            xmlRoot = xmldoc.DocumentElement;

            xmlRootSprache = xmlRoot.SelectSingleNode("Controls");

           
                foreach (System.Xml.XmlNode nodeSubSpr in xmlRootSprache.ChildNodes)
                {
                    Control[] ctrls = this.Controls.Find(nodeSubSpr.Name, true);
                    System.Xml.XmlNode nodeSpr = nodeSubSpr.SelectSingleNode(cobSprachumschaltungNOL.Text);

                    try
                    {
                        // Substring throws for names shorter than the prefix being tested, and the
                        // catch turns that into a skip.
                        if (nodeSubSpr.Name.Substring(0, 3) == "cob")
                        {
                            ComboBox cob = (ComboBox)ctrls[0];

                            cob.Items.Clear();

                            // Items are cleared before this check, so an empty translation leaves
                            // the combo box with no items.
                            if (nodeSpr.InnerText == "") continue;

                            string[] temp = nodeSpr.InnerText.Split(',');
                            foreach (string str in temp) cob.Items.Add(str);

                            cob.SelectedIndex = 0;
                        }
                        else if (nodeSubSpr.Name.Substring(0, 4) == "stat") //Statusbar
                        {

                            ToolStripItem[] strStatus = statusBarMain.Items.Find(nodeSubSpr.Name, true);
                            strStatus[0].Text = nodeSpr.InnerText;
                        }
                        else if (nodeSubSpr.Name.Substring(0, 3) == "frm") //Überschriften
                        {
                            frmUser.Text = nodeSpr.InnerText;
                        }
                        else if (nodeSpr.InnerText.Contains(','))
                        {
                            if (nodeSpr.InnerText == "") continue;
                            var words = nodeSpr.InnerText.Split(',');
                            // Only the text before the first comma is used; for example,
                            // "Start,Go" gives "Start".
                            ctrls[0].Text = words[0];
                        }
                        else
                            ctrls[0].Text = nodeSpr.InnerText;
                    }
                    catch
                    {
                        continue;
                    }

                }

                //FPS Anzeige eintragen
                if (cobFPSNOL.Items.Count > 0)
                {
                    // Item 0 gets a fixed message string. Every later item keeps its first
                    // space-separated word and gets another message string appended, so "30 x"
                    // keeps its "30" in the new language.
                    cobFPSNOL.Items[0] = (GetMessageString(64));
                    string[] strWert = new string[2];
                    int iFPS = 1;

                    while (iFPS <= cobFPSNOL.Items.Count - 1)
                    {

                        try
                        {

                            strWert = cobFPSNOL.Items[iFPS].ToString().Split(' ');
                        }
                        catch
                        {
                            strWert[0] = "#blank#";
                        }
                        cobFPSNOL.Items[iFPS] = (strWert[0] + " " + GetMessageString(67));
                        iFPS++;
                    }
                }

                //ToolTips
                xmlRootSprache = xmlRoot.SelectSingleNode("Tooltip");

                // Tooltips use the same lookup by control name and language, and an entry without
                // a matching control or text is skipped.
                foreach (System.Xml.XmlNode nodeSubTip in xmlRootSprache.ChildNodes)
                {
                    Control[] ctrlTip = this.Controls.Find(nodeSubTip.Name, true);
                    System.Xml.XmlNode nodeTip = nodeSubTip.SelectSingleNode(cobSprachumschaltungNOL.Text);

                    try
                    {
                        toolTip1.SetToolTip(ctrlTip[0], nodeTip.InnerText);
                    }
                    catch
                    {
                        continue;
                    }
                    //Tooltip Controlspezifisch
                    toolTip1.SetToolTip(picBoxLogo, "V4.0 " + GetMessageString(59) + " " + CamGetSerialNum());
                }

                //Einheiten wechseln
                ChangeAufnEinh_Sprache();


            // Rebuilding the recording lists makes their message texts appear in the newly chosen
            // language.
            if (!bFlagStart) GetAufnahmenInfo(0);

            //refreshen der Rezeptur-Buttons
            if (cobMachineKonfigSel.SelectedIndex == -1 || cobMachineKonfigSel.SelectedIndex == 0) //Kein oder neues Rezept
            {
                ChangeControlText(btnMachineConfigSave, 0);
                
            }
            else //bestehendes Rezeptst
                ChangeControlText(btnMachineConfigSave, 1);

            //Allgemeines
            lblPathInfo.Text = GetMessageString(90).Replace(",",System.Environment.NewLine);

        }

        private void txtSpeicherNutzungLimit_Enter(object sender, EventArgs e)
        {
            txtEnter(txtSpeicherNutzungLimitNOL);
        }

        /// <summary>
        /// Accepts the entered limit only when txtEingKontrSpeicherLimit approves it with bounds 0
        /// and 20000; otherwise the text box is reset to the last accepted value. While events are
        /// blocked, the check and txtLeave are both skipped.
        /// </summary>
        private void txtSpeicherNutzungLimit_Leave(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;

            // Convert.ToInt16 holds values up to 32767, so a value within the 20000 bound converts
            // without overflow.
            if (txtEingKontrSpeicherLimit(txtSpeicherNutzungLimitNOL.Text, 0, 20000))
                iSpeichernutzungLimit = Convert.ToInt16(txtSpeicherNutzungLimitNOL.Text);
            else
                txtSpeicherNutzungLimitNOL.Text = iSpeichernutzungLimit.ToString();
            
            txtLeave(txtSpeicherNutzungLimitNOL, btnKameraFreischalten);

        }

    }
}
