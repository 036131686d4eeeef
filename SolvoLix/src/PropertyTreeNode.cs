/*
 * Tree node carrying a PropertyBag, created by both constructors, so subclasses like OPCTagNode
 * have ptbl ready for property specs and handlers.
 */
using System.CodeDom;
using System.Xml.Serialization;
using System.Windows.Forms;
using LorriRio;
using Util;


namespace SolvoLix
{
/// <summary>
/// Summary description for PropertyTreeNode.
/// </summary>
public class PropertyTreeNode : System.Windows.Forms.TreeNode
	{
	public PropertyBag ptbl;

	public PropertyTreeNode() : base()
		{
		ptbl=new PropertyBag();
		}

	public PropertyTreeNode(string name) : base(name) 
		{
		ptbl=new PropertyBag();
		}
	}

} // SolvoLix
