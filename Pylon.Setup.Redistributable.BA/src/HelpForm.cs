/*
 * Shows a block of help text in a read-only, monospaced, vertically scrolling box that fills the
 * window above a bottom-docked OK button. The button is both the accept button and the initially
 * focused control, so Enter closes the form with DialogResult.OK.
 */
namespace Pylon.Setup.Redistributable.BA
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Shows the command line help.
    /// </summary>
    public class HelpForm : Form
    {
        private readonly TextBox messageTextBox;

        public HelpForm()
        {
            this.Text = "Setup Help";
            this.ClientSize = new Size(640, 360);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.messageTextBox = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f), ScrollBars = ScrollBars.Vertical };
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            // The Fill control is added before the bottom-docked button because docking lays out
            // controls in reverse order of addition, which lets the button claim its strip first.
            this.Controls.Add(this.messageTextBox);
            this.Controls.Add(okButton);
            this.AcceptButton = okButton;
            this.ActiveControl = okButton;
        }

        /// <summary>Sets the help text.</summary>
        public string Message
        {
            // Converting CRLF to LF first and then LF back to CRLF gives every line a CRLF, which
            // a multiline TextBox needs to break lines. Example: "a\r\nb\nc" becomes
            // "a\r\nb\r\nc", whereas replacing LF alone would turn the first break into "\r\r\n".
            set { this.messageTextBox.Text = value.Replace("\r\n", "\n").Replace("\n", "\r\n"); }
        }
    }
}
