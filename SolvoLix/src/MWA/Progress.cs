using System;
using System.Drawing;
using System.Windows.Forms;

namespace MWA.Progress
{
	/// <summary>What a long piece of work reports its progress to.</summary>
	public interface IProgressCallback
	{
		void Begin(int minimum, int maximum);
		void SetText(string text);
		void StepTo(int value);
		void End();
	}

	/// <summary>Progress reports that go nowhere, for work done without a window.</summary>
	public class NullProgressCallback : IProgressCallback
	{
		public void Begin(int minimum, int maximum) { }
		public void SetText(string text) { }
		public void StepTo(int value) { }
		public void End() { }
	}

	/// <summary>
	/// A modal window that shows a piece of work's progress: the caller queues the work and then shows this with
	/// ShowDialog, and End closes it, whether it comes before or after the window is up. Without interaction it
	/// stays out of sight.
	/// </summary>
	public class ProgressWindow : Form, IProgressCallback
	{
		private readonly Label label = new Label();
		private readonly ProgressBar bar = new ProgressBar();
		private bool shown = false;
		private bool ended = false;

		public ProgressWindow(string title, bool interactive)
		{
			Text = title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			ControlBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(320, 64);
			label.SetBounds(8, 8, 304, 20);
			bar.SetBounds(8, 32, 304, 20);
			Controls.Add(label);
			Controls.Add(bar);
			if (!interactive)
				Opacity = 0;
		}

		public void Begin(int minimum, int maximum)
		{
			bar.Minimum = minimum;
			bar.Maximum = maximum;
			bar.Value = minimum;
		}

		public void SetText(string text)
		{
			label.Text = text;
		}

		public void StepTo(int value)
		{
			bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, value));
		}

		public void End()
		{
			ended = true;
			if (shown)
				Close();
		}

		/// <summary>Work that ended before the window was up closes it once it is.</summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			shown = true;
			if (ended)
				BeginInvoke(new MethodInvoker(Close));
		}
	}
}
