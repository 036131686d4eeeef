using System;
using System.Windows.Forms;

namespace SolvoLix
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
