using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Net.Sockets;
using LorriRio;
using Util;

namespace SolvoLix
{
	[Serializable]

public partial class OPCControllerNode : PropertyTreeNode, java.lang.Runnable, ISerializable, IDeserializationCallback
{
    public string description;
    public string host;
    public java.lang.Integer update;
    
    public bool inited;
    public bool shouldRun; // main controller thread should keep running while this flag is true
    public bool running;   // set to false by the main controller thread as it exits when done running
    public string ourName;
    public int state;
    public java.lang.Thread t;
    public BinaryConnection bc;
    public DateTime connected;

    ///////////////////////////////////////////////////////////
    // basic constructor needed for deserialization
    ///////////////////////////////////////////////////////////
    public OPCControllerNode() : 
        base()
    {
        description = "";
        host = "";
        update = new java.lang.Integer(100);
        inited = false;
        shouldRun = true;
        running = true;
        state = 0;
        t = null;
        bc = null;
        connected = DateTime.Now;
    }

    public OPCControllerNode(string name) :
        base(name)
    {
        description = "";
        host = "";
        update = new java.lang.Integer(100);
        inited = false;
        shouldRun = true;
        running = true;
        state = 0;
        t = null;
        bc = null;
        connected = DateTime.Now;
        init();
    }

    ///////////////////////////////////////////////////////////
    // This method initializes the connection node object.
    ///////////////////////////////////////////////////////////
    public virtual void init()
    {
          // set the node image to message box image
          ImageIndex = 1;
          SelectedImageIndex = 1;

          // register for get and set events
          ptbl.GetValue += new PropertySpecEventHandler(this.getValue);
          ptbl.SetValue += new PropertySpecEventHandler(this.setValue);

          // define properties for this node
          ptbl.Properties.Add(new PropertySpec("Description", "System.String", "General", "A description for this controller" ));
          ptbl.Properties.Add(new PropertySpec("Name", "System.String", "General", "Controller name" ));
					ptbl.Properties.Add(new PropertySpec("UpdateRate", "System.Int32", "Communications", "Update Rate for all tags within this controller" )); 
          ptbl.Properties.Add(new PropertySpec("Host", "System.String", "Communications", "IP address or 'host name' for this controller" ));

          // spawn a thread to talk to the controller
          t = new java.lang.Thread(this);
          ourName = Text;
          t.setName(ourName + " " + this.GetHashCode());
          t.start();

          // we're initialized now
          inited = true;
    }


    ///////////////////////////////////////////////////////////
    // private constructor for deserialization
    ///////////////////////////////////////////////////////////
    private OPCControllerNode(SerializationInfo info, StreamingContext context)
    {
        description = "";
				host = "";
				update = new java.lang.Integer(100);
				inited = false;
				shouldRun = true;
				running = true;
				state = 0;
				bc = null;
				connected = DateTime.Now;
        set_Text( info.GetString("name") );
        description = info.GetString("description");
        host = info.GetString("host");
        update = new java.lang.Integer(info.GetInt32("update"));
        int tags_count = info.GetInt32("tags_count");
        for (int i = 0; i < tags_count; i++)
        {
            OPCTagNode otn = (OPCTagNode)info.GetValue("tags_" + i, typeof(object));
            Nodes.Add(otn);
        }
    }


    ///////////////////////////////////////////////////////////
    // This method is called controller is serialized for
    // projhect saving.
    ///////////////////////////////////////////////////////////
    public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        info.AddValue("name", Text);
        info.AddValue("description", description);
        info.AddValue("host", host);
        info.AddValue("update", update.intValue());
        int tags_count = GetNodeCount(false);
        info.AddValue("tags_count", tags_count);
        for (int i = 0; i < tags_count; i++)
            info.AddValue("tags_" + i, (OPCTagNode)Nodes[i]);
    }

		
    ///////////////////////////////////////////////////////////
    // This method is called once a controller is
    // deserialized during a project load.
    // we sent off the thread to talk to OPC here
    ///////////////////////////////////////////////////////////
    public virtual void OnDeserialization(Object o)
    {
        init();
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
        else if (e.Property.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))
            e.Value = Text;
        else if (e.Property.Name.Equals("UpdateRate", StringComparison.OrdinalIgnoreCase))
            e.Value = update;
        else if (e.Property.Name.Equals("Host", StringComparison.OrdinalIgnoreCase))
            e.Value = host;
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
        else if (e.Property.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))
            set_Text((string)e.Value);
         else if (e.Property.Name.Equals("UpdateRate", StringComparison.OrdinalIgnoreCase)) {
            int upd = (int)e.Value;
            update = new java.lang.Integer( upd.ToString() );
         }
         else if (e.Property.Name.Equals("Host", StringComparison.OrdinalIgnoreCase))
            host = (string)e.Value;
        else
        {
        }
    }
    ///////////////////////////////////////////////////////////
    // Overloaded set Text sets the title of the tree node.
    // When the node is in the tree, the name is only changed
    // if it is legal among its siblings.
    ///////////////////////////////////////////////////////////
    public virtual void set_Text(string s)
    {
        if (Parent != null)
        {
            OPCRootNode ornt = (OPCRootNode)Parent;
            if (!ornt.checkLegalSiblingName(s))
                return; // illegal name, change not allowed, leave it unchanged
        }
        base.Text = s;
        TreeNodeCollection tnc_tags = Nodes;
        for (int i_tag = 0; i_tag < tnc_tags.Count; i_tag++)
        {
            OPCTagNode otnd = (OPCTagNode)tnc_tags[i_tag];
            otnd.updateName();
        }
    }

    public virtual bool checkLegalSiblingName(string label)
    {
        // ensure a non-zero length string that includes at least one non-space character
        if (label.Trim().Length == 0)
        {
            MessageBox.Show((IWin32Window)null, "Invalid Name - name must contain at least one non-space character.", "SolvoLix");
            return false;
        }

        // now make sure we don't have a duplicate name

        TreeNodeCollection tnc_tags = Nodes;
        for (int i_node = 0; i_node < tnc_tags.Count; i_node++)
        {
            TreeNode node = tnc_tags[i_node];
            if (node.Text.Equals(label, StringComparison.OrdinalIgnoreCase))
            {
                // duplicate - alert user and don't allow name change
                MessageBox.Show((IWin32Window)null, "Invalid Name - the name must be unique among all tag names.", "SolvoLix");
                return false;
            }
        }
        return true;
    }

    ///////////////////////////////////////////////////////////
	// returns the host of this controller
	///////////////////////////////////////////////////////////
	public virtual string getHost() {
		return host;
	}

    ///////////////////////////////////////////////////////////
    // set up for everything to shutdown and wait for there
    // controller thread to go away (clearing the running flag).
    ///////////////////////////////////////////////////////////
    public virtual void shutdown()
    {
        shouldRun = false;

        while (running) {
            try {
                java.lang.Thread.sleep(100);
            }
            catch (java.lang.InterruptedException) {}
        }
    }

    ///////////////////////////////////////////////////////////
    // Just set shouldRun = false so the controller thread will
    // start shutting down. This is set up to run from the
    // UI thread to shut-down one controller in a multi-controller
    // projhect without blocking the UI thread, allowing all
    // controllers to be given the clear-running signal at the
    // same time for faster shutdown.
    ///////////////////////////////////////////////////////////
    public virtual void clear_shouldRun()
    {
        shouldRun = false;
    }

    ///////////////////////////////////////////////////////////
	// remove all tags from this controller's subtree, then
	// remove the controller from the tree.
	///////////////////////////////////////////////////////////
	public virtual void delete() {
        if (running)
            shutdown();
        TreeNodeCollection tnc_tags = Nodes;
        while (tnc_tags.Count > 0)
        { OPCTagNode otnd = (OPCTagNode)tnc_tags[0]; otnd.delete(); }
        OPCRootNode.removeNode(this);
    }

}
}
