using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace CalteLor
{
    /// <summary>
    /// Freischaltung der Kamera: zeigt die Seriennummer, nimmt den Freischaltcode entgegen und trägt ihn
    /// in das erste freie KameraN der UserData.xml ein. Main prüft die Codes beim nächsten Start (CamCodeAbfrage).
    /// </summary>
    public class frmFreischalten : Form
    {
        private TextBox txtSeriennummer;
        private TextBox txtFreischaltcode;
        private Button btnFreischalten;
        private Label lblHinweis;
        private bool bDeutsch;

        public frmFreischalten(string sCamSerial, string sSprache)
        {
            bDeutsch = sSprache == "Deutsch";
            Text = bDeutsch ? "Kamera freischalten" : "Unlock camera";
            ClientSize = new Size(380, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;

            Label lblSeriennummer = new Label { Text = bDeutsch ? "Seriennummer" : "Serial number", Location = new Point(10, 15), Size = new Size(110, 20) };
            txtSeriennummer = new TextBox { Name = "txtSeriennummer", Text = sCamSerial, ReadOnly = true, Location = new Point(125, 12), Size = new Size(240, 20) };
            Label lblFreischaltcode = new Label { Text = bDeutsch ? "Freischaltcode" : "Unlock code", Location = new Point(10, 50), Size = new Size(110, 20) };
            txtFreischaltcode = new TextBox { Name = "txtFreischaltcode", Location = new Point(125, 47), Size = new Size(240, 20) };
            btnFreischalten = new Button { Name = "btnFreischalten", Text = bDeutsch ? "Freischalten" : "Unlock", Location = new Point(245, 95), Size = new Size(120, 28) };
            btnFreischalten.Click += new EventHandler(btnFreischalten_Click);
            lblHinweis = new Label { Name = "lblHinweis", Location = new Point(10, 80), Size = new Size(230, 60) };
            Controls.AddRange(new Control[] { lblSeriennummer, txtSeriennummer, lblFreischaltcode, txtFreischaltcode, btnFreischalten, lblHinweis });
            AcceptButton = btnFreischalten;
        }

        private void btnFreischalten_Click(object sender, EventArgs e)
        {
            string sCode = txtFreischaltcode.Text.Trim().ToUpper();
            if (sCode == "") return;
#if PELMEVEX
            string sFilepathXml = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\pelmevex OC29 Software\\UserData.xml";
#else
            string sFilepathXml = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\X.Lite ProCap\\UserData.xml";
#endif
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.Load(sFilepathXml);
                for (int i = 1; i <= 5; i++)
                {
                    XmlNode node = xmldoc.DocumentElement.SelectSingleNode("Kamera" + i.ToString());
                    if (node == null)
                    {
                        node = xmldoc.CreateElement("Kamera" + i.ToString());
                        xmldoc.DocumentElement.AppendChild(node);
                    }
                    if (node.InnerText.Trim() != "") continue;

                    node.InnerText = sCode;
                    xmldoc.Save(sFilepathXml);
                    lblHinweis.Text = bDeutsch ? "Der Code ist gespeichert. Bitte das Programm neu starten." : "The code is stored. Please restart the program.";
                    btnFreischalten.Enabled = false;
                    return;
                }
                lblHinweis.Text = bDeutsch ? "Alle fünf Kameraeinträge sind belegt." : "All five camera entries are in use.";
            }
            catch (Exception ex)
            {
                lblHinweis.Text = ex.Message;
            }
        }
    }
}
