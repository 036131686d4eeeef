using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolvoLix
{
	/// <summary>The debug window: the log lines so far. Closing it only hides it, so it can be shown again.</summary>
	public class SolvoLixDebug : Form
	{
		private readonly ListBox lines = new ListBox();

		public SolvoLixDebug()
		{
			Text = "SolvoLix Debug";
			ClientSize = new Size(560, 300);
			lines.Dock = DockStyle.Fill;
			lines.HorizontalScrollbar = true;
			Controls.Add(lines);
		}

		/// <summary>Adds a line; it may be called from any thread.</summary>
		public void addMessage(string s)
		{
			if (IsHandleCreated && InvokeRequired)
			{
				BeginInvoke(new Action<string>(addMessage), s);
				return;
			}
			lock (lines)
			{
				lines.Items.Add(s);
				lines.TopIndex = lines.Items.Count - 1;
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (e.CloseReason != CloseReason.UserClosing)
				return;
			e.Cancel = true;
			Hide();
		}
	}
}
