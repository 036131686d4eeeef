using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using Util;

namespace SolvoLix
{
	[Serializable]
public class OPCRootNode : PropertyTreeNode, ISerializable, IDeserializationCallback
        
{
        public string description;

        ///////////////////////////////////////////////////////////
        // constructor
        ///////////////////////////////////////////////////////////
        public OPCRootNode() :
            base("Controllers")
        {
            description = "";
            init();
        }

		
        ///////////////////////////////////////////////////////////
        // private constructor for deserialization
        ///////////////////////////////////////////////////////////
        private OPCRootNode(SerializationInfo info, StreamingContext context) : base("Controllers")
        {
            description = "";
            description = info.GetString("description");
            int controllers_count = info.GetInt32("controllers_count");
            for (int i = 0; i < controllers_count; i++)
            {
                OPCControllerNode ocn = (OPCControllerNode)info.GetValue("controllers_" + i, typeof(object));
                Nodes.Add(ocn);
            }
        }

		
        ///////////////////////////////////////////////////////////
        // This method is called when serializing the root node
        // for serialization.
        ///////////////////////////////////////////////////////////
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("description", description);
            int controllers_count = GetNodeCount(false);
            info.AddValue("controllers_count", controllers_count);
            for (int i = 0; i < controllers_count; i++)
                info.AddValue("controllers_" + i, (OPCControllerNode)Nodes[i]);
        }


        ///////////////////////////////////////////////////////////
        // This method is called after the root node is
        // deserialized during loading.
        ///////////////////////////////////////////////////////////
        public virtual void OnDeserialization(Object o)
        {
            init();
        }

		
        ///////////////////////////////////////////////////////////
        // This method initializes the connection node object.
        ///////////////////////////////////////////////////////////
        public virtual void init()
        {
            // set the node image to the default for root node
            ImageIndex = 0;
            SelectedImageIndex = 0;

            // register for get and set events
            ptbl.GetValue += new PropertySpecEventHandler(this.getValue);
            ptbl.SetValue += new PropertySpecEventHandler(this.setValue);

            // define properties for this node
            ptbl.Properties.Add(new PropertySpec("Description", "System.String", "General",
                "A description for this project"));
        }

		
        ///////////////////////////////////////////////////////////
        // This method catches the requests for values 
        // from the property table and returns the requested
        // properties.
        ///////////////////////////////////////////////////////////
        public virtual void getValue(Object sender, PropertySpecEventArgs e)
        {
            if (e.Property.Name.Equals("Description", StringComparison.OrdinalIgnoreCase))
                e.Value = description;
            else
            {
            }
        }

        ///////////////////////////////////////////////////////////
        // sets the values in project tree based on the
        // changes in the property grid.
        ///////////////////////////////////////////////////////////
        public virtual void setValue(Object sender, PropertySpecEventArgs e)
        {
            if (e.Property.Name.Equals("Description", StringComparison.OrdinalIgnoreCase))
                description = (string)e.Value;
            else
            {
            }
        }

        ///////////////////////////////////////////////////////////
        // make sure we don't have a duplicate name to a sibling
        // node in the tree - takes an input string to allow
        // checking for legal name prior to calling
        // Node.setText().
        ///////////////////////////////////////////////////////////
        public virtual bool checkLegalSiblingName(string label)
        {
            // ensure a non-zero length string that includes at least one non-space character
            if (label.Trim().Length == 0)
            {
                MessageBox.Show((IWin32Window)null, "Invalid Name - name must contain at least one non-space character.", "SolvoLix");
                return false;
            }

            // now make sure we don't have a duplicate name

            TreeNodeCollection tnc = Nodes;
            for (int i = 0; i < tnc.Count; i++)
            {
                TreeNode node = tnc[i];
                if (node.Text.Equals(label, StringComparison.OrdinalIgnoreCase))
                {
                    // duplicate - alert user and don't allow name change
                    MessageBox.Show((IWin32Window)null, "Invalid Name - the name must be unique among all controller names.", "SolvoLix");
                    return false;
                }
            }
            return true;
        }

        ///////////////////////////////////////////////////////////
        // remove all of the node's subtree.
        // We need this so that new projects can do the right thing.
        ///////////////////////////////////////////////////////////
        public virtual void delete()
        {
            // "kill" everything, but give everything "clear-running" signal
            // first, then get everything down. We block on shutdown waiting
            // for first controller to finish, and we have to let *all* controller
            // threads know they should be going away in the meantime.

            TreeNodeCollection tnc_ctlrs = Nodes;
            for (int i = 0; i < tnc_ctlrs.Count; i++)
            {
                OPCControllerNode octnd = (OPCControllerNode)tnc_ctlrs[i];
                octnd.clear_shouldRun();
            }

            while (tnc_ctlrs.Count > 0)
            {
                OPCControllerNode octnd = (OPCControllerNode)tnc_ctlrs[0];
                octnd.delete();
            }
            description = "";
        }

        ///////////////////////////////////////////////////////////
        // To remove the node from the tree view. Gets it off the
		// treeview widget, from its parent's list of children
		// collection, on the UI thread.
        ///////////////////////////////////////////////////////////
            public delegate void removeNodeHandler(TreeNode node);
        public static void removeNode(TreeNode node)
        {
            if (MainForm.mf.InvokeRequired)
            {
                removeNodeHandler d = new removeNodeHandler(removeNode);
                object[] args = new object[1];
                args[0] = node;
                MainForm.mf.Invoke(d, args);
            }
            else
            {
                TreeNode pnode = node.Parent;
                pnode.Nodes.Remove(node);
            }
        }


        ///////////////////////////////////////////////////////////
        // serialize the project
        ///////////////////////////////////////////////////////////
        public virtual bool serialize(string filename)
        {
            bool retComplete = true;

				// serialize the project file
		    	try {
						IFormatter formatter = new SoapFormatter();
            Stream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);
            try {
							formatter.Serialize(stream, this);
						}
						catch (SerializationException) {
						    retComplete = false;
						}
						finally {
            stream.Close();
						}
				}
				catch (Exception) {
				    retComplete = false;
				}

        return retComplete;
    }

    ///////////////////////////////////////////////////////////
    // deserialize the project file
    ///////////////////////////////////////////////////////////
    public static OPCRootNode deserialize(string filename)
    {
        OPCRootNode retRootNode = null;
        try {
            IFormatter formatter = new SoapFormatter();
            // A project file may name only the project's own node types.
            formatter.Binder = new ProjectBinder();
            Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            Object formattedObj;
            try {
                formattedObj = formatter.Deserialize(stream);
            }
            finally {
                stream.Close();
            }
            retRootNode = (OPCRootNode)formattedObj;
        }
        catch (Exception) {
            return null;
        }
        return retRootNode;
    }

    // Binds the types a project file names: OPCRootNode, OPCControllerNode and OPCTagNode, no other.
    class ProjectBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = typeof(OPCRootNode).Assembly.GetType(typeName);
            if (type != typeof(OPCRootNode) && type != typeof(OPCControllerNode) && type != typeof(OPCTagNode))
                throw new SerializationException("Not a project type: " + typeName);
            return type;
        }
    }
}
}
