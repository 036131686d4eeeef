/*
 * A window type with no members of its own beyond what Form gives.
 */
using System.Windows.Forms;

namespace SolvoLix
{
	public class LogForm : Form
	{
	}
}
