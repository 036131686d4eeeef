using System;
using System.Windows.Forms;

namespace SolvoLix
{
	static class Program
	{
		/// <summary>COM starts the server with -Embedding: it then runs without a window.</summary>
		[STAThread]
		static void Main(string[] args)
		{
			if (Array.Exists(args, a => a.Equals("-Embedding", StringComparison.OrdinalIgnoreCase)))
				MainForm.interactive = false;
			Application.Run(new MainForm());
		}
	}
}
