/*
 * A TabControl used as a wizard page container: flat-button appearance with a fixed 0×1 item size
 * shrinks the tab headers to nothing, and WndProc swallows one message at run time.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Pylon.Setup.Redistributable.BA {
	///<summary>
	/// Represents a <see cref="WizardControl"/>.
	/// </summary>
	public class WizardControl : TabControl {
		private IContainer components = null;

		/// <summary><see cref="WizardControl"/> constructor.</summary>
		public WizardControl() {
			InitializeComponent();
			this.Appearance = TabAppearance.FlatButtons;
			this.ItemSize = new Size(0, 1);
			this.SizeMode = TabSizeMode.Fixed;
		}

		//hides tab headers at run time.
		/// <inheritdoc/>
		protected override void WndProc(ref Message m) {
			// Outside design mode this message gets a zero result and never reaches the base,
			// while the designer still handles it normally.
			if (m.Msg == 0x1328 && !this.DesignMode) {
				m.Result = (System.IntPtr)0;
			}
			else base.WndProc(ref m);
		}

		/// <inheritdoc/>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.components = new Container();
		}

		#endregion
	}
}
