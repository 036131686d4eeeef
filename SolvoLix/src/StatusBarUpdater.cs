/*
 * Writes the selected tree node's value, status and time stamp into a status bar panel each time
 * update is called. If no node is selected, or the selected node is not an OPCTagNode, the panel
 * is emptied.
 */
using System.Windows.Forms;
using Util;

namespace SolvoLix
{
	/// <summary>Shows the selected tag's value, status and time in a status bar panel.</summary>
	public class StatusBarUpdater
	{
		private readonly TreeView tree;
		private readonly StatusBarPanel panel;

		public StatusBarUpdater(TreeView tree, StatusBarPanel panel)
		{
			this.tree = tree;
			this.panel = panel;
		}

		public void update()
		{
			OPCTagNode tn = tree.SelectedNode as OPCTagNode;
			if (tn == null)
			{
				panel.Text = "";
				return;
			}
			object value;
			// Picks the value field that matches the tag's data format; numbers go through
			// scaledValue and Text is shown as it is.
			switch (tn.data)
			{
				case TagDataEnum.single: value = tn.scaledValue(tn.f_value); break;
				case TagDataEnum.real: value = tn.scaledValue(tn.d_value); break;
				case TagDataEnum.Text: value = tn.s_value; break;
				default: value = tn.scaledValue(tn.i_value); break;
			}
			panel.Text = "Value: " + value + "   Status: " + tn.lastStatus + "   Time: " + tn.stamp;
		}
	}
}
