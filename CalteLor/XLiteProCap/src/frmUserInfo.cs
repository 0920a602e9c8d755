/*
 * Builds a small topmost tool window centered on the screen, with no control box and no taskbar
 * entry. Its single label fills the window and centers its text in 11-point Arial. The label is
 * internal so code in the same assembly can set the message shown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalteLor
{
    /// <summary>
    /// Kleines Hinweisfenster ("Bitte warten"), das Main.UserInfo mit einer Meldung ein- und ausblendet
    /// </summary>
    public class frmUserInfo : Form
    {
        internal Label lblMeldung;

        public frmUserInfo()
        {
            lblMeldung = new Label();
            lblMeldung.Dock = DockStyle.Fill;
            lblMeldung.TextAlign = ContentAlignment.MiddleCenter;
            lblMeldung.Font = new Font("Arial", 11);
            Controls.Add(lblMeldung);
            ClientSize = new Size(360, 90);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ControlBox = false;
            TopMost = true;
        }
    }
}
