/*
 * A fixed-size dialog of three labelled text boxes, the first read-only, with OK and Cancel
 * buttons whose DialogResult ends ShowDialog; Enter presses OK and Escape presses Cancel. The
 * boxes are public fields, so the caller fills and reads their text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolvoLix
{
	/// <summary>Asks for the serial number and its authorization code, showing this machine's id.</summary>
	public class SerialForm : Form
	{
		public TextBox midTB = new TextBox();
		public TextBox serTB = new TextBox();
		public TextBox authTB = new TextBox();

		public SerialForm()
		{
			Text = "SolvoLix - Serial Number";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new Size(360, 136);
			midTB.ReadOnly = true;
			AddRow("Machine ID", midTB, 12);
			AddRow("Serial number", serTB, 40);
			AddRow("Authorization code", authTB, 68);

			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds(184, 100, 80, 24);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds(272, 100, 80, 24);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>
		/// The label sits 3 pixels below the top of its box; the constructor spaces rows 28 pixels
		/// apart (12, 40, 68).
		/// </summary>
		private void AddRow(string text, TextBox box, int y)
		{
			Label label = new Label();
			label.Text = text;
			label.SetBounds(8, y + 3, 120, 20);
			box.SetBounds(132, y, 220, 20);
			Controls.Add(label);
			Controls.Add(box);
		}
	}
}
