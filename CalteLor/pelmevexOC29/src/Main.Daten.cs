/*
 * Reads recording files made of a header followed by fixed-length frame records, where each record
 * holds encoded image bytes and a trailing text block of signal values. It either draws a frame
 * straight onto the form or returns it as an independent bitmap. SetRec scales the display
 * rectangle, and PufferEndeErmitteln and GetAufnahmenInfo count frames in the in-memory buffer or
 * on disk and fill the recording selectors. Settings and machine protocol configurations are kept
 * in XML files through the shared xmldoc/root/node and xmldocMachineConfig/rootMachine/nodeMachine
 * fields, and SpracheLaden relabels controls per language. bFlagBlockEvent is raised around
 * programmatic control changes so their change handlers return early.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using xiApi.NET;
using Point = System.Drawing.Point;
using System.Xml;
using Basler.Pylon;
using Microsoft.Win32.SafeHandles;
using AForge.Video;
using AForge.Video.FFMPEG;
using VALVINOR.AN.PviServices;

namespace CalteLor
{
    public partial class Main : Form
    {
        /// <summary>
        /// Draws frame iNummer of an open recording into rectImgAnzeige through an off-screen
        /// buffer, with the frame's signal text overlaid in red. ImageLength must be the full
        /// record length, as returned by getImageLengthFromPCR. Any failure shows UserInfo code 5
        /// plus the exception text and draws nothing.
        /// </summary>
        private void DrawImageFromStream(FileStream fs, Int64 ImageLength, int iNummer)
        {
            Bitmap img;
            // The last 215 bytes (15 + 200) of each record are the signal block, and everything
            // before them is the encoded image.
            byte[] DataBuffer = new byte[ImageLength - 15L - 200L];
            byte[] SignalDataBuffer = new byte[215];
            string sSignals = "";

            buffContext = BufferedGraphicsManager.Current;

            try
            {
                // Records follow a fixed 100-byte offset with no gaps. Example: with ImageLength
                // 921,869, frame 3 starts at 3 × 921,869 + 100 = 2,765,707, its image takes
                // 921,654 bytes, and the 215 signal bytes come right after.
                fs.Position = (iNummer * ImageLength) + 100L;
                fs.Read(DataBuffer, 0, DataBuffer.Length);
                fs.Read(SignalDataBuffer, 0, SignalDataBuffer.Length);

                // GDI+ needs the source stream to stay open while a Bitmap built from it is in
                // use, so ms stays unclosed until img is disposed below.
                MemoryStream ms = new MemoryStream(DataBuffer);
                img = new Bitmap(ms);

                // The display rectangle is recomputed only when the frame size differs from the
                // last SetRec call, or when bFlagImgChange forces it. This keeps playback of
                // same-sized frames from refreshing the form on every frame.
                if (img.Width != iImgWidthSetRec || img.Height != iImgHeightSetRec || bFlagImgChange) SetRec(img.Width, img.Height);

                Graphics gFenster = this.CreateGraphics();
                // The buffer covers only rectImgAnzeige, and the image is stretched into that
                // rectangle. Render copies the composed frame to the window in one step, and the
                // buffer and window Graphics are released right after.
                buffGraph = buffContext.Allocate(gFenster, rectImgAnzeige);
                buffGraph.Graphics.DrawImage(img, rectImgAnzeige);
                sSignals = ByteArrayToString(SignalDataBuffer);
                // Trailing ';' separators are stripped, so a block with no signal values yields an
                // empty string and no overlay is drawn.
                sSignals = sSignals.TrimEnd(';');

                if (sSignals != "") buffGraph.Graphics.DrawString(sSignals, MainFont, Brushes.Red, new Point(rectImgAnzeige.X + 10, rectImgAnzeige.Y + 10));

                buffGraph.Render();
                buffGraph.Dispose();
                gFenster.Dispose();

                img.Dispose();
            }
            catch (Exception ex) { UserInfo(true, 5, false); MessageBox.Show(ex.ToString()); }
        }

        /// <summary>
        /// Loads frame iNummer the same way as DrawImageFromStream, but returns it as a 32-bit RGB
        /// bitmap with the signal text drawn at pos. It returns null after showing the exception if
        /// reading or decoding fails. The caller owns, and must dispose, the returned bitmap.
        /// </summary>
        private Bitmap getBitmapFromStream(FileStream fs, Int64 ImageLength, int iNummer)
        {
            Bitmap img, cloneBitmap;
            Rectangle cloneRect;
            Graphics drawGraphics;
            byte[] DataBuffer = new byte[ImageLength - 15L - 200L];
            byte[] SignalDataBuffer = new byte[215];
            string sSignals = "";

            try
            {
                fs.Position = (iNummer * ImageLength) + 100L;
                fs.Read(DataBuffer, 0, DataBuffer.Length);
                fs.Read(SignalDataBuffer, 0, SignalDataBuffer.Length);

                MemoryStream ms = new MemoryStream(DataBuffer);
                img = new Bitmap(ms);

                // Copying through new Bitmap and Clone gives a bitmap that no longer depends on
                // the MemoryStream, so img and the copy can be disposed here. The clone also
                // converts the frame to Format32bppRgb.
                cloneRect = new Rectangle(0, 0, img.Width, img.Height);
                Bitmap imgKopie = new Bitmap(img);
                cloneBitmap = imgKopie.Clone(cloneRect, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                imgKopie.Dispose();
                img.Dispose();
                sSignals = ByteArrayToString(SignalDataBuffer);
                sSignals = sSignals.TrimEnd(';');

                if (sSignals != "")
                {
                    using (drawGraphics = Graphics.FromImage(cloneBitmap))
                    {
                        // Unlike the live display, the text is drawn in image pixel coordinates at
                        // the shared pos field, so its size relative to the frame does not change
                        // with window scaling.
                        drawGraphics.DrawString(sSignals, MainFont, Brushes.Red, pos);
                        drawGraphics.Dispose();
                    }
                }

                // Only cloneBitmap leaves this method; the intermediate bitmaps are already
                // disposed.
                return cloneBitmap;
            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); return null; }
        }

        /// <summary>
        /// Fits a frame of the given size into the display area and writes the result into
        /// rectImgAnzeige. The unscaled size is stored first, so DrawImageFromStream can tell when
        /// the frame size changes. Only Width and Height are changed; the rectangle's position
        /// stays as set elsewhere.
        /// </summary>
        private void SetRec(int iWidth, int iHeight)
        {
            iImgWidthSetRec = iWidth;
            iImgHeightSetRec = iHeight;
            bFlagImgChange = false;
            // Refresh repaints the form, clearing whatever the previous, possibly larger,
            // rectangle left on screen.
            this.Refresh();
            decimal zwischenwert;

            // With chbMaxAnsicht checked, smaller frames are also scaled up to the maximum width.
            // Example: with irecWidthMax 800, a 1600×1000 frame gives a ratio of 2 and becomes
            // 800×500. Convert.ToInt16 rounds to the nearest integer, with ties going to the even
            // value.
            if (iWidth > irecWidthMax || chbMaxAnsicht.Checked)
            {
                zwischenwert = (decimal)iWidth / (decimal)irecWidthMax;
                iHeight = Convert.ToInt16((decimal)iHeight / zwischenwert);
                iWidth = irecWidthMax;
            }

            // The second pass runs on the already-width-fitted size. Example: with irectHeightMax
            // 600, an 800×900 result gives a ratio of 1.5 and becomes 533×600, so both limits
            // hold.
            if (iHeight > irectHeightMax)
            {
                zwischenwert = (decimal)iHeight / (decimal)irectHeightMax;
                iWidth = Convert.ToInt16((decimal)iWidth / zwischenwert);
                iHeight = irectHeightMax;
            }

            rectImgAnzeige.Height = iHeight;
            rectImgAnzeige.Width = iWidth;
        }



        /// <summary>
        /// Returns the highest frame index of a recording. With bAktuell it uses the in-memory
        /// buffer; otherwise it counts files in the slot directory for icobNr, or in sPathDirekt
        /// when slots are deactivated.
        /// </summary>
        private int PufferEndeErmitteln(bool bAktuell, int icobNr)
        {
            int iMaxDataPointer = 1;

            if (bAktuell)
            {
                // Buffer slots are 1-based and filled without gaps, so the scan stops at the first
                // unused (0) entry. The initial value of 1 is returned even when slot 1 is empty.
                for (int i = 1; i < 5000000; i++)
                {
                    if (iPufferBildzuordnung[i] == 0)
                    {
                        break;
                    }
                    iMaxDataPointer = i;
                }
            }
            else
            {
                try
                {
                    DirectoryInfo Aufnamedatei;
                    if (!chbSlotsDeaktivieren.Checked) Aufnamedatei = dirEB[icobNr];
                    else Aufnamedatei = new DirectoryInfo(sPathDirekt);
                    // The file count minus one is the highest zero-based index. An empty directory
                    // gives -1, which is raised to 0.
                    iMaxDataPointer = Aufnamedatei.GetFiles().Length - 1;
                    if (iMaxDataPointer == -1) iMaxDataPointer = 0;
                }
                catch
                {
                    StatusMessageShow(49, true, false);
                    // 999999 is returned as an error value after status message 49 is shown, so
                    // callers must not treat it as a real index.
                    return (999999);
                }
            }

            return iMaxDataPointer;
        }

        /// <summary>
        /// Finds a recording's record length by decoding the first frame after the
        /// iLengthHeader-byte header, re-saving it as BMP and adding the timestamp and signal
        /// buffer lengths. This matches the stored records only when frames are stored as BMP of
        /// that size. It returns -1 when nothing can be decoded, for example for a file with no
        /// frames.
        /// </summary>
        private Int64 getImageLengthFromPCR(FileStream fs)
        {
            Int64 ImageLength = 0;
            try
            {
                // A fixed 5,000,000-byte read is enough for the decoder to find one frame; bytes
                // beyond the first image are ignored by the BMP decoder.
                byte[] bFrame = new byte[5000000];
                fs.Seek(iLengthHeader, SeekOrigin.Begin);
                int rd = fs.Read(bFrame, 0, bFrame.Length);

                MemoryStream ms = new MemoryStream(bFrame);
                Bitmap bmp = new Bitmap(ms);
                MemoryStream tempStream = new MemoryStream();
                bmp.Save(tempStream, System.Drawing.Imaging.ImageFormat.Bmp);
                bmp.Dispose();

                // Example: a 640×480 24-bit frame saves as 54 + 921,600 = 921,654 BMP bytes. If
                // the two buffer lengths add up to 215, ImageLength is 921,869.
                ImageLength = (int)tempStream.Length + iLengthImageTimestampBuffer + iLengthSignalsBuffer;

                return ImageLength;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Rebuilds the five recording selectors from the in-memory buffer and the .pcr files in
        /// sPathSlots, and refills PCRFiles to match. If anything fails on a custom path, it
        /// switches to the standard path and calls itself once more. An index of -1 is treated as
        /// 0.
        /// </summary>
        private void GetAufnahmenInfo(int iSelIndex)
        {
            if (iSelIndex == -1) iSelIndex = 0;
            // Clearing and filling the combo boxes raises selection events, which are suppressed
            // until the finally block.
            bFlagBlockEvent = true;

            // Entries from the previous listing are cleared, so removed files cannot stay
            // selectable.
            for (int i = 0; i <= 4; i++) cobSelectAufnahme[i].Items.Clear();
            for (int i = 0; i <= 199; i++)
            {
                if (PCRFiles[i] != null) PCRFiles[i] = null;
            }

            try
            {
                DirectoryInfo slotsDir = new DirectoryInfo(sPathSlots);
                if (!Directory.Exists(sPathSlots)) Directory.CreateDirectory(sPathSlots);

                // The slot directory is stored under the selected index, and PufferEndeErmitteln
                // reads it from there.
                dirEB[iSelIndex] = slotsDir;

                string sDatum = "";
                string sFilename = "";
                int iNumFrames = 0;
                Int64 iDataLength = 0;

                //Aufnahme im Speicher prüfen
                if (iPufferBildzuordnung[1] != 0)
                {
                    // Item 0 of the first selector always stands for the in-memory recording,
                    // labelled with its frame count when slot 1 is filled. Saving and playback
                    // start are enabled only when there is something to save or play.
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

                // File entries start at 1, so combo item n (n ≥ 1) and PCRFiles[n] describe the
                // same recording. Skipped files take neither an item nor an index, which keeps the
                // two aligned.
                int iRECNumber = 1;
                foreach (var File in slotsDir.EnumerateFiles())
                {
                    if (File.ToString().EndsWith(".pcr"))
                    {
                        // The path is built by plain concatenation, so sPathSlots has to end with
                        // a backslash; UserDataReadWrite ensures this when it reads the path.
                        FileStream f = System.IO.File.Open(slotsDir.ToString() + File.Name, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                        iDataLength = getImageLengthFromPCR(f);

                        // A file whose first frame cannot be decoded is closed and left out of the
                        // list.
                        if (iDataLength == -1) { f.Close(); continue; } //Falls PCR Datei leer ist

                        f.Seek(0, SeekOrigin.Begin);

                        //Bytearray Größen anpassen
                        Byte[] b = new Byte[iLengthRecordTimestampBuffer];
                        Byte[] bname = new Byte[iLengthRecName];

                        int rd = f.Read(b, 0, b.Length);

                        f.Seek(iLengthRecordTimestampBuffer, SeekOrigin.Begin);

                        rd = f.Read(bname, 0, bname.Length);

                        sDatum = ByteArrayToString(b);
                        sFilename = ByteArrayToString(bname);
                        sFilename = sFilename.TrimEnd(';');
                        // Integer division drops any partial trailing record. Example: a
                        // 10,000,100-byte file with a 100-byte header and 921,869-byte records
                        // lists 10 frames.
                        iNumFrames = (int)((f.Length - iLengthHeader) / iDataLength); //100Bytes von Metadaten abziehen

                        f.Close(); f.Dispose();

                        cobSelectAufnahme[0].Items.Add(sDatum + " " + sFilename + ": " + iNumFrames + " " + GetMessageString(55));

                        // PCRFiles has room for indices up to 199.
                        PCRFiles[iRECNumber] = new FileInfo(slotsDir.ToString() + File.Name);
                        iRECNumber++;
                    }
                }
                // Selectors 1–4 get the same entries as selector 0, plus one extra entry from
                // message 58. That extra entry is preselected and their previews are cleared, so
                // the comparison views start empty.
                foreach (string sItem in cobSelectAufnahme[0].Items)
                {
                    for (int i = 1; i <= 4; i++) cobSelectAufnahme[i].Items.Add(sItem);
                }

                for (int i = 1; i <= 4; i++)
                {
                    cobSelectAufnahme[i].Items.Add(GetMessageString(58));
                    pbxVerglAns[i].Image = null;
                    cobSelectAufnahme[i].SelectedIndex = cobSelectAufnahme[i].Items.Count - 1;
                }

                cobSelectAufnahme[0].SelectedIndex = 0;
            }
            catch (Exception Ex)
            {
                StatusMessageShow(GetMessageString(27), true, true);
                if (rdbPathSlotsStandard.Checked) return; //schon der Standardpfad: kein neuer Versuch
                // The flag is lowered so that handlers of the path radio buttons can react to the
                // switch to the standard path. The retry runs only once, because the check above
                // returns as soon as the standard path is already selected.
                bFlagBlockEvent = false;
                rdbPathSlotsStandard.Checked = true;
                GetAufnahmenInfo(0);
                bFlagBlockEvent = true;

            }
            finally { bFlagBlockEvent = false; }
        }

        /// <summary>
        /// Frees every filled slot of the in-memory image buffer, clearing its label and its
        /// assignment entry. Index 0 is not touched, matching the 1-based use of the buffer
        /// elsewhere.
        /// </summary>
        private void PufferLeeren()
        {
            try
            {
                int i = 0;
                for (i = 1; i < 5000000; i++)
                {
                    if (ImgPuffer[i] != null)
                    {
                        ImgPuffer[i].Dispose(); sPufferBeschriftung[i] = null; iPufferBildzuordnung[i] = 0;
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }
        }


        #region ParameterFileProzess

        /// <summary>
        /// Loads (bRead) or stores (bWrite) the user settings in UserData.xml, one element at a
        /// time. Each element is looked up, created with a default if missing, then copied into or
        /// out of the matching control or field. It returns false after logging if any step throws,
        /// for example on a non-numeric value.
        /// </summary>
        private bool UserDataReadWrite(bool bRead, bool bWrite)
        {
            string sElement = "";
            try
            {

                // On first run the template shipped next to the executable is copied into the
                // per-user folder; an existing per-user file is never overwritten.
                if (!File.Exists(pathLocalApplicationData + "\\UserData.xml")) File.Copy(Application.StartupPath + "\\UserData.xml", pathLocalApplicationData + "\\UserData.xml", false);
                // With no resolver, external entities and DTDs referenced by the file are not
                // fetched.
                xmldoc.XmlResolver = null;
                xmldoc.Load(pathLocalApplicationData + "\\UserData.xml");
                root = xmldoc.DocumentElement;

                sElement = "Verzoegerung";
                node = root.SelectSingleNode(sElement);
                // UserDataElementErzeugen sets the shared node field to the new element, so the
                // read below picks up the default. Creating an element also saves the file, even
                // in read-only mode.
                if (node == null) UserDataElementErzeugen(sElement, "15", false);
                if (bRead)
                {
                    iVerzögerung = Convert.ToInt32(node.InnerText);
                    // The stored delay is positive, and the trackbar shows it negated.
                    trbVerzoegerung.Value = iVerzögerung * -1;
                }
                if (bWrite) node.InnerText = iVerzögerung.ToString();

                sElement = "Exposure";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "1000", false);
                if (bRead) txttrbExposureNOL.Text = node.InnerText;
                // On read the value goes into the text box, while on write it is taken from the
                // trackbar, so the two controls are expected to hold the same value.
                if (bWrite) node.InnerText = Convert.ToString(trbExposure.Value);

                sElement = "Gain";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "1", false);
                if (bRead) txttrbGainNOL.Text = node.InnerText;
                if (bWrite) node.InnerText = Convert.ToString(trbGain.Value);

                sElement = "AufnahmeDauer";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "5", false);
                if (bRead) txtDauerAufnahmeNOL.Text = node.InnerText;
                if (bWrite) node.InnerText = node.InnerText = Convert.ToString(trbDauerAufnahme.Value);

                // Camera serials are kept in 1-based slots 1–5. For entries containing '/', only
                // the part before the first '/' is used as the serial.
                for (int i = 1; i <= 5; i++)
                {
                    sElement = "Kamera" + i.ToString();
                    node = root.SelectSingleNode(sElement);
                    if (node == null) UserDataElementErzeugen(sElement, "", false);
                    if (bRead)
                    {
                        if (node.InnerText.Contains('/')) //Check for PCI-cams
                        {
                            int index = node.InnerText.IndexOf('/');
                            sCamSerialNum[i] = node.InnerText.Substring(0, index);
                        }
                        else sCamSerialNum[i] = node.InnerText;
                    }
                }

                sElement = "AufnahmeEinh";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "1", false); //1=Sek, 2=Min
                if (bRead) iDauerAufnStartWert = Convert.ToInt16(node.InnerText);
                // On write the index of the checked unit radio button among 1–4 is stored; if
                // several are checked, the highest index wins.
                if (bWrite)
                { for (int i = 1; i <= 4; i++) { if (rdbAufnDauerEinh[i].Checked) node.InnerText = i.ToString(); } }

                sElement = "AufnahmeModeDauer";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "false", false);
                // A stored false selects ring-buffer mode instead of timed recording.
                if (bRead) { rdbAufnahmeZeit.Checked = Convert.ToBoolean(node.InnerText); if (!rdbAufnahmeZeit.Checked) rdbRingpuffer.Checked = true; }
                if (bWrite) node.InnerText = Convert.ToString(rdbAufnahmeZeit.Checked);

                sElement = "PufferLimit";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "1000", false);
                if (bRead)
                {
                    iSpeichernutzungLimit = Convert.ToInt32(node.InnerText);
                    txtSpeicherNutzungLimitNOL.Text = iSpeichernutzungLimit.ToString();
                }
                if (bWrite) node.InnerText = Convert.ToString(iSpeichernutzungLimit);

                sElement = "Downsampling";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "0", false);
                if (bRead) iSubsamplingAkt = Convert.ToInt16(node.InnerText);
                // The combo's selected index is stored, and on read it is loaded into
                // iSubsamplingAkt rather than into the combo.
                if (bWrite) node.InnerText = cobDownsampleNOL.SelectedIndex.ToString();

                sElement = "FPS";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "0", false);
                if (bRead) iCamFPS = Convert.ToInt32(node.InnerText);
                if (bWrite) node.InnerText = Convert.ToString(cobFPSNOL.SelectedIndex);

                sElement = "ROIHeight";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "300", false);
                if (bRead) lbltrbImgHeightWertNOL.Text = node.InnerText;
                if (bWrite) node.InnerText = trbImgHeight.Value.ToString();

                sElement = "ROIWidth";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "300", false);
                if (bRead) lbltrbImgWidthWertNOL.Text = node.InnerText;
                if (bWrite) node.InnerText = trbImgWidth.Value.ToString();

                sElement = "ColorMode";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "false", false);
                if (bRead) chbFarbbild.Checked = Convert.ToBoolean(node.InnerText);
                if (bWrite) node.InnerText = chbFarbbild.Checked.ToString();

                sElement = "AnsichtMax";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "false", false);
                if (bRead) chbMaxAnsicht.Checked = Convert.ToBoolean(node.InnerText);
                if (bWrite) node.InnerText = chbMaxAnsicht.Checked.ToString();



                // Events are blocked from here until the save, so setting the language, path and
                // option controls does not trigger their handlers during read.
                bFlagBlockEvent = true;

                sElement = "Sprache";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "0", false);
                // A stored -1 falls back to the first language; values below -1 throw and end the
                // load.
                if (bRead) { cobSprachumschaltungNOL.SelectedIndex = Convert.ToInt16(node.InnerText); if (cobSprachumschaltungNOL.SelectedIndex == -1) cobSprachumschaltungNOL.SelectedIndex = 0; }
                if (bWrite) node.InnerText = cobSprachumschaltungNOL.SelectedIndex.ToString();

                sElement = "PathSlotsStandard";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "true", false);
                if (bRead)
                {
                    rdbPathSlotsStandard.Checked = Convert.ToBoolean(node.InnerText);
                    if (!rdbPathSlotsStandard.Checked)
                    {
                        rdbPathSlotsIndividual.Checked = true; btnPathSlotsChange.Enabled = true;
                    }
                }
                if (bWrite) node.InnerText = Convert.ToString(rdbPathSlotsStandard.Checked);

                sElement = "PathSlots";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "", false);
                if (bRead)
                {
                    if (!rdbPathSlotsStandard.Checked)
                    {
                        // A custom path is taken as stored. Otherwise a fixed subfolder of the
                        // user's Documents folder is used, chosen by pelmevexVersion.
                        txtPathSlotsNOL.Text = sPathSlots = node.InnerText;
                    }
                    else
                    {
                        if (!pelmevexVersion) txtPathSlotsNOL.Text = sPathSlots = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\X.Lite ProCap\\";
                        else txtPathSlotsNOL.Text = sPathSlots = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\pelmevex OC29 Software\\";

                    }

                    // A trailing backslash is enforced because file paths elsewhere are built by
                    // concatenation.
                    if (!txtPathSlotsNOL.Text.EndsWith("\\")) txtPathSlotsNOL.Text = sPathSlots = txtPathSlotsNOL.Text + "\\";
                }
                if (bWrite) node.InnerText = txtPathSlotsNOL.Text;


                sElement = "DirektSpeichern";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "false", false);
                if (bRead) bFlagDirektspeichern = Convert.ToBoolean(node.InnerText);
                if (bWrite) node.InnerText = bFlagDirektspeichern.ToString();

                sElement = "SlotsDeaktivieren";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "false", false);
                if (bRead) chbSlotsDeaktivieren.Checked = Convert.ToBoolean(node.InnerText);
                if (bWrite) node.InnerText = chbSlotsDeaktivieren.Checked.ToString();

                sElement = "BildRotieren";
                node = root.SelectSingleNode(sElement);
                if (node == null) UserDataElementErzeugen(sElement, "0", false);
                if (bRead) cobDrehenSelNOL.SelectedIndex = Convert.ToInt16(node.InnerText);
                if (bWrite) node.InnerText = cobDrehenSelNOL.SelectedIndex.ToString();

                bFlagBlockEvent = false;
                // The file is written only in write mode; element creation saves on its own.
                if (bWrite) xmldoc.Save(pathLocalApplicationData + "\\UserData.xml");

                if (bRead) writeToLog("Userdata loaded successfully!");
                else writeToLog("Userdata saved successfully!");

                return true;
            }
            catch (Exception ex) { bFlagBlockEvent = false; StatusMessageShow(28, true, true); writeToLog("Failed to load/save Userdata!" + ex.ToString()); return false; }
        }

        /// <summary>
        /// Appends an element with a default value to the user-data root and saves the file
        /// straight away. The shared node field is left pointing at the new element, which
        /// UserDataReadWrite relies on. bchild is not used.
        /// </summary>
        private void UserDataElementErzeugen(string sElementname, string sDefault, bool bchild)
        {
            node = xmldoc.CreateElement(sElementname);
            root.AppendChild(node);
            node.InnerText = sDefault;
            xmldoc.Save(pathLocalApplicationData + "\\UserData.xml");
        }

        /// <summary>
        /// Reads, writes or creates the machine protocol configuration named by the selector text,
        /// in the ProtokollConfig folder. With bNew it first writes an empty document with a body
        /// root, then adds every element filled from the current controls. It returns false after
        /// logging on any failure.
        /// </summary>
        private bool MachineConfigReadWrite(bool bRead, bool bWrite, bool bNew)
        {
            string sDateiname = cobMachineKonfigSel.Text;
            string sElementname = "";
            try
            {
                if (bNew)
                {
                    // Creating a file of the same name replaces an existing configuration.
                    XmlTextWriter file = new XmlTextWriter(pathLocalApplicationData + "\\ProtokollConfig\\" + sDateiname + ".xml", System.Text.Encoding.UTF8);
                    file.WriteStartDocument();
                    file.WriteStartElement("body");
                    file.Close();
                }

                xmldocMachineConfig.XmlResolver = null;
                xmldocMachineConfig.Load(pathLocalApplicationData + "\\ProtokollConfig\\" + sDateiname + ".xml");
                rootMachine = xmldocMachineConfig.DocumentElement;

                sElementname = "ProtBasisDaten";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);

                // In a new file SelectSingleNode finds nothing, so the element is created here.
                // The helper sets nodeMachine to it, so the read and write that follow use it.
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, txtProtokollBasisDatenNOL.Text);

                // A file that lacks any of these elements leaves nodeMachine null, so reading or
                // writing it fails and the method returns false.
                if (bRead) txtProtokollBasisDatenNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollBasisDatenNOL.Text;

                sElementname = "ProtBasisStart";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, txtProtokollStartNOL.Text);
                if (bRead) txtProtokollStartNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollStartNOL.Text;

                sElementname = "ProtBasisReady";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, txtProtokollReadyNOL.Text);
                if (bRead) txtProtokollReadyNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollReadyNOL.Text;

                sElementname = "ProtBasisStop";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, txtProtokollStopNOL.Text);
                if (bRead) txtProtokollStopNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollStopNOL.Text;

                sElementname = "ProtSignal1";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, txtProtokollSignal1NOL.Text);
                if (bRead) txtProtokollSignal1NOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollSignal1NOL.Text;

                sElementname = "ProtSignal2";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, txtProtokollSignal2NOL.Text);
                if (bRead) txtProtokollSignal2NOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollSignal2NOL.Text;

                sElementname = "ProtSignal3";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, txtProtokollSignal3NOL.Text);
                if (bRead) txtProtokollSignal3NOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = txtProtokollSignal3NOL.Text;

                sElementname = "ProtSignal1Type";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, cobProtSignal1TypeNOL.Text);
                if (bRead) cobProtSignal1TypeNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = cobProtSignal1TypeNOL.Text;

                sElementname = "ProtSignal2Type";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, cobProtSignal2TypeNOL.Text);
                if (bRead) cobProtSignal2TypeNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = cobProtSignal2TypeNOL.Text;

                sElementname = "ProtSignal3Type";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, cobProtSignal3TypeNOL.Text);
                if (bRead) cobProtSignal3TypeNOL.Text = nodeMachine.InnerText;
                if (bWrite) nodeMachine.InnerText = cobProtSignal3TypeNOL.Text;

                sElementname = "TriggerVerzoegerung";
                nodeMachine = rootMachine.SelectSingleNode(sElementname);
                if (bNew) MachineConfigElementErzeugen(sDateiname, sElementname, txtTriggerDelay.Text);
                // After the delay text is loaded, changeTriggerDelay is called to apply it.
                if (bRead) { txtTriggerDelay.Text = nodeMachine.InnerText; changeTriggerDelay(); }
                if (bWrite) nodeMachine.InnerText = txtTriggerDelay.Text;

                // Plain read mode leaves the file untouched.
                if (bWrite | bNew) xmldocMachineConfig.Save(pathLocalApplicationData + "\\ProtokollConfig\\" + sDateiname + ".xml");
                writeToLog("MachineConfig loaded/edited successfull");
                return true;
            }
            catch { StatusMessageShow(28, true, true); writeToLog("Failed to load/edit MachineConfig!"); return false; }
        }

        /// <summary>
        /// Appends an element holding sData to the machine configuration root and saves that
        /// configuration file. nodeMachine is left pointing at the new element.
        /// </summary>
        private void MachineConfigElementErzeugen(string sDateiname, string sElementname, string sData)
        {
            nodeMachine = xmldocMachineConfig.CreateElement(sElementname);
            rootMachine.AppendChild(nodeMachine);
            nodeMachine.InnerText = sData;

            xmldocMachineConfig.Save(pathLocalApplicationData + "\\ProtokollConfig\\" + sDateiname + ".xml");
        }

        /// <summary>
        /// The button's caption selects its action. A save caption in one of the four UI languages
        /// creates a configuration; any other caption asks for confirmation and deletes the
        /// selected configuration.
        /// </summary>
        private void btnMachineConfigSave_Click(object sender, EventArgs e)
        {
            if (btnMachineConfigSave.Text == "Speichern" || btnMachineConfigSave.Text == "Save" || btnMachineConfigSave.Text == "Guardar" || btnMachineConfigSave.Text == "Salvar")
            {
                if (cobMachineKonfigSel.Text == "<Neu>")
                {
                    StatusMessageShow(86, true, false); //Bitte geben Sie einen Namen ein! //please enter a name
                }
                else
                {
                    // A failed creation stops here, so the list and button stay as they were.
                    if (MachineConfigReadWrite(false, false, true) == false) return;
                    // Refilling the list selects "<Neu>" again with events blocked, so the new
                    // configuration is not loaded back into the fields.
                    cobMachineConfigFill();
                    bFlagBlockEvent = true;

                    bFlagBlockEvent = false;
                    ChangeControlText(btnMachineConfigSave, 1);
                }
            }
            else
            {
                // Texts 87 and 88 are shown in a Yes/No box, and only Yes deletes.
                string sCaption = GetMessageString(87);
                string sMessage = GetMessageString(88);
                DialogResult dr = MessageBox.Show(sCaption, sMessage, MessageBoxButtons.YesNo);
                if (dr == DialogResult.Yes)
                {
                    deleteConfig();
                    cobMachineConfigFill();
                }
                else return;
            }
        }

        /// <summary>
        /// Deletes the selected configuration file and clears the protocol text boxes and the
        /// trigger delay. Null entries in the text box arrays are skipped. A failure shows a fixed
        /// message box.
        /// </summary>
        private void deleteConfig()
        {
            string sDateiname = cobMachineKonfigSel.Text;
            try
            {
                File.Delete(pathLocalApplicationData + "\\ProtokollConfig\\" + sDateiname + ".xml");

                txtProtokollBasisDatenNOL.Text = "";
                foreach (TextBox item in txtProtokollBasisSignale)
                {
                    if (item != null) { item.Text = ""; }
                }
                foreach (TextBox item in txtProtokollSignal)
                {
                    if (item != null) { item.Text = ""; }
                }
                // The delay text and trackbar are reset with events blocked, so their handlers do
                // not run on this reset.
                bFlagBlockEvent = true;
                txtTriggerDelay.Text = "0";
                trbTriggerDelay.Value = 0;
                bFlagBlockEvent = false;
                StatusMessageShow(89, false, true);
            }
            catch { MessageBox.Show("Datei konnte nicht gefunden werden"); }
        }

        /// <summary>
        /// Index 0 is the "&lt;Neu&gt;" entry added by cobMachineConfigFill, and -1 means nothing
        /// is selected. Both put the button into its first caption state and disable btnKommStart,
        /// while a real configuration is loaded and enables it.
        /// </summary>
        private void cobMachineKonfigSel_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;

            if (cobMachineKonfigSel.SelectedIndex == -1 || cobMachineKonfigSel.SelectedIndex == 0)
            {
                ChangeControlText(btnMachineConfigSave, 0);
                btnKommStart.Enabled = false;
            }
            else
            {
                ChangeControlText(btnMachineConfigSave, 1);
                bFlagBlockEvent = true; // Lesen ohne Rückschreiben durch die Signaltyp-Events
                MachineConfigReadWrite(true, false, false);
                bFlagBlockEvent = false;
                btnKommStart.Enabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the configuration selector as "&lt;Neu&gt;" followed by the name, without
        /// extension, of each .xml file in ProtokollConfig. It creates the folder first if needed.
        /// </summary>
        private void cobMachineConfigFill()
        {
            if (!Directory.Exists(pathLocalApplicationData + "\\ProtokollConfig\\")) Directory.CreateDirectory(pathLocalApplicationData + "\\ProtokollConfig\\");
            DirectoryInfo Konfigdatei = new DirectoryInfo(pathLocalApplicationData + "\\ProtokollConfig\\");
            char[] delimiterChars = { '.' };

            cobMachineKonfigSel.Items.Clear();
            cobMachineKonfigSel.Items.Add("<Neu>");
            foreach (var File in Konfigdatei.EnumerateFiles())
            {
                if (File.ToString().EndsWith(".xml"))
                {
                    cobMachineKonfigSel.Items.Add(Path.GetFileNameWithoutExtension(pathLocalApplicationData + "\\ProtokollConfig\\" + File.ToString()));
                }
            }
            // Index 0 is selected with events blocked, so the fill never loads a configuration.
            bFlagBlockEvent = true;
            cobMachineKonfigSel.SelectedIndex = 0;
            bFlagBlockEvent = false;
        }

        #endregion


        #region laden der Texte im Controls
        /// <summary>
        /// Applies the language chosen in cobSprachumschaltungNOL from SprachDatenbank.xml to
        /// control texts, combo items, status bar items, the user form and tooltips. It then
        /// refreshes the dependent texts and, once startup is over, the recording list.
        /// </summary>
        private void SpracheLaden()
        {
            //Laden der Controls
            #region Controls laden

            xmldoc.XmlResolver = null;
            // The shared xmldoc is reused, so after this call it holds the language database
            // rather than the user data until UserDataReadWrite loads that again.
            xmldoc.Load(pathLocalApplicationData + "\\SprachDatenbank.xml");
            xmlRoot = xmldoc.DocumentElement;

            xmlRootSprache = xmlRoot.SelectSingleNode("Controls");
            foreach (XmlNode xnSingle in xmlRootSprache.ChildNodes)
            {
                Control[] cCont = this.Controls.Find(xnSingle.Name, true);
                // Each child of "Controls" is named after a control and holds one sub-element per
                // language, named by the language selector's text.
                XmlNode xnChild = xnSingle.SelectSingleNode(cobSprachumschaltungNOL.Text);
                // The name prefix picks the handling. For "cob", the comma-separated items replace
                // the combo's items and the first is selected. For "stat", the text goes to a
                // status bar item, and for "frm" it goes to frmUser. For other controls the text
                // is used, or only its first comma token. Any entry whose control or language node
                // is missing is skipped by the empty catch.
                try
                {
                    if (xnSingle.Name.Substring(0, 3) == "cob")
                    {
                        ComboBox comboBoxControl = (ComboBox)cCont[0];
                        comboBoxControl.Items.Clear();
                        if (xnChild.InnerText == "") continue;
                        var tokens = xnChild.InnerText.Split(',');
                        foreach (var Token in tokens) comboBoxControl.Items.Add(Token);
                        comboBoxControl.SelectedIndex = 0;
                    }
                    else if (xnSingle.Name.Substring(0, 4) == "stat")
                    {
                        ToolStripItem[] statusBarControl = statusBarMain.Items.Find(xnSingle.Name, true);
                        statusBarControl[0].Text = xnChild.InnerText;

                    }
                    else if (xnSingle.Name.Substring(0, 3) == "frm")
                    {
                        frmUser.Text = xnChild.InnerText;
                    }
                    else if (xnChild.InnerText.Contains(','))
                    {
                        if (xnChild.InnerText == "") continue;
                        var tokens = xnChild.InnerText.Split(',');
                        cCont[0].Text = tokens[0];
                    }
                    else cCont[0].Text = xnChild.InnerText;
                }
                catch { }
            }


            // FPS items are relabelled in the new language. Item 0 becomes message 64, and every
            // other item keeps its first word and gets message 67 appended, so "25 xyz" becomes
            // "25 " plus message 67.
            if (cobFPSNOL.Items.Count > 0)
            {
                cobFPSNOL.Items[0] = GetMessageString(64);
                string[] tempdata = new string[2];
                for (int i = 1; i <= cobFPSNOL.Items.Count - 1; i++)
                {
                    try { tempdata = cobFPSNOL.Items[i].ToString().Split(' '); }
                    catch { tempdata[0] = "#blank#"; } //Loophole for: Device needs some more time...
                    cobFPSNOL.Items[i] = tempdata[0] + " " + GetMessageString(67);
                }
            }
            #endregion

            #region ToolTips laden

            // Tooltips come from the "Tooltip" section in the same way, and entries that fail are
            // skipped.
            xmlRootSprache = xmlRoot.SelectSingleNode("Tooltip");
            foreach (XmlNode xnSingle in xmlRootSprache.ChildNodes)
            {
                Control[] cCont = this.Controls.Find(xnSingle.Name, true);
                XmlNode xnChild = xnSingle.SelectSingleNode(cobSprachumschaltungNOL.Text);
                // After each tooltip that is set, the logo tooltip is set again from a fixed
                // version label, message 59 and the camera serial from CamGetSerialNum. With no
                // usable tooltip entries the logo tooltip is not set.
                try { toolTip1.SetToolTip(cCont[0], xnChild.InnerText); }
                catch { continue; }

                //Extra-ToolTip für LogoPIC
                toolTip1.SetToolTip(picBoxLogo, "V4.20 " + GetMessageString(59) + " " + CamGetSerialNum());
            }


            #endregion
            // Texts outside the database (recording units, recording list, save button, path info)
            // are rebuilt here. The recording list is skipped while bFlagStart is set.
            ChangeAufnEinh_Sprache();
            if (!bFlagStart) GetAufnahmenInfo(0);
            if (cobMachineKonfigSel.SelectedIndex == -1 || cobMachineKonfigSel.SelectedIndex == 0) //if not machine configs exists avaiable
            {
                ChangeControlText(btnMachineConfigSave, 0);
            }
            else ChangeControlText(btnMachineConfigSave, 1);

            // Commas in message 90 become line breaks in the path info label.
            lblPathInfo.Text = GetMessageString(90).Replace(",", Environment.NewLine);
        }

        #endregion

        /// <summary>
        /// Entering the buffer limit box hands it to the shared txtEnter handling.
        /// </summary>
        private void txtSpeicherNutzungLimit_Enter(object sender, EventArgs e)
        {
            txtEnter(txtSpeicherNutzungLimitNOL);
        }

        private void txtSpeicherNutzungLimit_Leave(object sender, EventArgs e)
        {
            if (bFlagBlockEvent) return;// Refresh-Flag-Prüfung Early-Exit
            // Only values accepted by txtEingKontrSpeicherLimit in the range 0–20,000 are taken
            // over. Otherwise the box is reset to the last valid limit, so iSpeichernutzungLimit
            // never holds rejected input.
            if (txtEingKontrSpeicherLimit(txtSpeicherNutzungLimitNOL.Text, 0, 20000)) iSpeichernutzungLimit = Convert.ToInt16(txtSpeicherNutzungLimitNOL.Text);
            else txtSpeicherNutzungLimitNOL.Text = iSpeichernutzungLimit.ToString();

            // txtLeave finishes editing and is given btnKameraFreischalten to act on.
            txtLeave(txtSpeicherNutzungLimitNOL, btnKameraFreischalten);
        }

    }
}
