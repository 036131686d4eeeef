/*
 * Represents one controller value as a tree node that is also published as a SLIKDA OPC tag and
 * edited through a property grid. init or updateName registers the tag under a name built from the
 * parent controller node and this node, and stores the node in the tag's UserData. Deserialization
 * restores the persisted settings, then OnDeserialization calls init. The property bag handlers
 * getValue and setValue read and change the settings, and force variant row, column and Text data
 * back to defaults when the index or type does not allow them. writeValue sends a value to the
 * controller register chosen by type and index, and updateOPCValue pushes the field matching the
 * data type, scaled, to the tag with a status and timestamp.
 */
using System;
using System.CodeDom;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Runtime.Serialization;
using NDI.SLIKDA.Interop;
using LorriRio;
using Util;


namespace SolvoLix
{
/// <summary>
/// Summary description for OPCTagNode.
/// </summary>
[Serializable]
[System.Runtime.InteropServices.ComVisible(false)]
public partial class OPCTagNode : PropertyTreeNode, ISerializable, IDeserializationCallback
	{
	/// <summary>
	/// The SLIKDA tag registered for this node; null until init or updateName runs, which is why
	/// delete and updateOPCValue check it.
	/// </summary>
	public ISLIKTag tag;
	public string description="";
	public TagEnum type;
	public TagDataEnum data=TagDataEnum.integer;
	public TagScalingEnum scaling=TagScalingEnum.Disabled;
	public java.lang.Double scale=new java.lang.Double(1);
	public java.lang.Double offset=new java.lang.Double(0);
	/// <summary>
	/// Controller index; stays 1 unless the name constructor, the Index property or deserialization
	/// sets it.
	/// </summary>
	public java.lang.Integer index=new java.lang.Integer(1);
	/// <summary>
	/// Registered tag name from computeName, kept so updateName and delete can remove the old entry
	/// by name.
	/// </summary>
	public string tagindex="";

	// Values read from I/O
	public int i_value=0;
	/// <summary>
	/// Only the field matching data is used when registering and publishing the tag; the others
	/// keep whatever they last held.
	/// </summary>
	public float f_value=0;
	public double d_value=0;
	public string s_value="0";

	/// <summary>
	/// Row and column passed to put1v; they stay nonzero only while index is in the variant range,
	/// and the handlers zero them otherwise.
	/// </summary>
	public java.lang.Integer variant_row=new java.lang.Integer(0);
	public java.lang.Integer variant_col=new java.lang.Integer(0);

	// OPC Result
	public short status = 192;
	/// <summary>
	/// Tick zero until updateOPCValue stamps the first publish.
	/// </summary>
	public DateTime stamp= new System.DateTime(0);
	public string lastStatus="Unknown";

	public OPCTagNode() : base()
		{
		}

	/// <summary>
	/// Derives index from names like "12", "ain3", "din3", "aout3", "dout3" or "flag3", with the
	/// prefix case ignored; e.g. "AOUT12" gives 12. A parsed number below 1, or a name matching
	/// none of these, leaves index at 1.
	/// </summary>
	public OPCTagNode(string name) : base(name)
		{
		int parsed=0;
		if (System.Int32.TryParse(name,out parsed))
			{
			if (parsed<1) return;
			index=new java.lang.Integer(parsed);
			return;
			}
		// The whole rest of the name after the prefix must parse, so "ain3x" matches no branch and
		// keeps index 1.
		if ((name.ToLower().StartsWith("ain"))
			&& (System.Int32.TryParse(name.Substring(3),out parsed)))
			{
			if (parsed<1) return;
			index=new java.lang.Integer(parsed);
			return; 
			}
		if ((name.ToLower().StartsWith("din"))
			&& (System.Int32.TryParse(name.Substring(3),out parsed)))
			{
			if (parsed<1) return;
			index=new java.lang.Integer(parsed);
			return;
			}
		if ((name.ToLower().StartsWith("aout"))
			&& (System.Int32.TryParse(name.Substring(4),out parsed)))
			{
			if (parsed<1) return;
			index=new java.lang.Integer(parsed);
			return;
			}
		if ((name.ToLower().StartsWith("dout"))
			&& (System.Int32.TryParse(name.Substring(4),out parsed)))
			{
			if (parsed<1) return;
			index=new java.lang.Integer(parsed);
			return;
			}
		if ((name.ToLower().StartsWith("flag"))
			&& (System.Int32.TryParse(name.Substring(4),out parsed)))
			{
			if (parsed<1) return;
			index=new java.lang.Integer(parsed);
			return;
			}
		}

	/// <summary>
	/// Requires the node to have a parent already, since computeName reads parent.Text. Each call
	/// adds a new tag, subscribes both handlers and appends the ten property specs again.
	/// </summary>
	public virtual void init(TagEnum type)
		{
		this.type=type;
		ISLIKTags tags=MainForm.mf.slikda.SLIKTags;
		tagindex=this.computeName(this.Parent);
		// The tag's initial value comes from the field matching data; an unlisted data value falls
		// back to the integer field.
		switch (this.data)
			{
			case TagDataEnum.integer :
				tag=tags.Add(tagindex,3,i_value,(short)20,System.DateTime.Now,null);
				break;
			case TagDataEnum.single :
				tag=tags.Add(tagindex,3,f_value,(short)20,System.DateTime.Now,null);
				break;
			case TagDataEnum.real :
				tag=tags.Add(tagindex,3,d_value,(short)20,System.DateTime.Now,null);
				break;
			case TagDataEnum.Text :
				tag=tags.Add(tagindex,3,s_value,(short)20,System.DateTime.Now,null);
				break;
			default :
				tag=tags.Add(tagindex,3,i_value,(short)20,System.DateTime.Now,null);
				break;
			}
		// UserData links the SLIK tag back to this node.
		tag.UserData=this;
		// Image index is 2 plus the numeric type value, for both the normal and selected states.
		this.ImageIndex=2+(int) (this.type);
		this.SelectedImageIndex=2+(int) (this.type);
		this.ptbl.GetValue+=new PropertySpecEventHandler(this.getValue);
		this.ptbl.SetValue+=new PropertySpecEventHandler(this.setValue);
		this.ptbl.Properties.Add(new PropertySpec("Description","System.String","General","A description for this tag"));
		this.ptbl.Properties.Add(new PropertySpec("Name","System.String","General","Tag name"));
		this.ptbl.Properties.Add(new PropertySpec("Variant Row","System.Int32","Data","Optional Variant row table selector"));
		this.ptbl.Properties.Add(new PropertySpec("Variant Col","System.Int32","Data","Optional Variant column table selector"));
		this.ptbl.Properties.Add(new PropertySpec("Index","System.Int32","Data","Index into the controller"));
		this.ptbl.Properties.Add(new PropertySpec("Type","Util.TagEnum","Data","Tag type"));
		this.ptbl.Properties.Add(new PropertySpec("Data","Util.TagDataEnum","Data","Data type"));
		this.ptbl.Properties.Add(new PropertySpec("Scaling Enabled","Util.TagScalingEnum","Scaling","Allow scaling or not"));
		this.ptbl.Properties.Add(new PropertySpec("Scale","System.Double","Scaling","Data value X Scale"));
		this.ptbl.Properties.Add(new PropertySpec("Offset","System.Double","Scaling","Data value + Offset"));
		}

	/// <summary>
	/// name, description, type and index are read without a fallback, so a stream lacking them
	/// makes deserialization fail; the other keys get defaults when absent.
	/// </summary>
	private OPCTagNode(SerializationInfo info, StreamingContext context) : base()
		{
		this.Text=info.GetString("name");
		this.description=info.GetString("description");
		this.type=(TagEnum) info.GetInt32("type");

		try { this.data=(TagDataEnum) info.GetInt32("data"); } catch (Exception) { this.data=TagDataEnum.integer; }
		try { this.variant_col=new java.lang.Integer(info.GetInt32("col")); } catch (Exception) { this.variant_col=new java.lang.Integer(0); }
		try { this.variant_row=new java.lang.Integer(info.GetInt32("row")); } catch (Exception) { this.variant_row=new java.lang.Integer(0); }
		// A stored scaling value outside Disabled and Enabled is reset to Disabled.
		try { this.scaling=(TagScalingEnum) info.GetInt32("scaling");
			if (this.scaling.Equals(TagScalingEnum.Disabled) || this.scaling.Equals(TagScalingEnum.Enabled))
				{}
			else
				this.scaling=TagScalingEnum.Disabled;
			} catch (Exception) { this.scaling=TagScalingEnum.Disabled; }
		try { this.scale=new java.lang.Double(info.GetDouble("scale")); } catch (Exception) { this.scale=new java.lang.Double(1); }
		try { this.offset=new java.lang.Double(info.GetDouble("offset")); } catch (Exception) { this.offset=new java.lang.Double(0); }

		this.index=new java.lang.Integer(info.GetInt32("index"));
		}

	/// <summary>
	/// Writes the same ten keys the deserialization constructor reads; values, status and the SLIK
	/// tag are not persisted.
	/// </summary>
	public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
		info.AddValue("name",this.Text);
		info.AddValue("description",this.description);
		info.AddValue("type",(int) this.type);
		info.AddValue("index",this.index.intValue());
		info.AddValue("row",this.variant_row.intValue());
		info.AddValue("col",this.variant_col.intValue());
		info.AddValue("data",(int) this.data);
		info.AddValue("scale",this.scale.doubleValue());
		info.AddValue("offset",this.offset.doubleValue());
		info.AddValue("scaling",(int) this.scaling);
		}

	/// <summary>
	/// Runs after the object graph is rebuilt, registering the tag and property specs that the
	/// deserialization constructor does not set up.
	/// </summary>
	public virtual void OnDeserialization(System.Object o)
		{
		this.init(this.type);
		}

	/// <summary>
	/// Indexes 36001 to 36999 inclusive are the only ones that allow a variant row, column and Text
	/// data.
	/// </summary>
	private bool isVariant()
		{
		if ((this.index.intValue()>=36001) && (this.index.intValue()<=36999))
			return true;
		else
			return false;
		}

	/// <summary>
	/// Reading some properties also normalizes state: for a non-variant index the row and column
	/// are zeroed and Text data reverts to integer, so merely showing the grid can change these
	/// fields. Names compare case-insensitively here.
	/// </summary>
	public virtual void getValue(System.Object sender,PropertySpecEventArgs e)
		{
		if (e.Property.Name.Equals("Description",StringComparison.OrdinalIgnoreCase))
			e.Value=this.description;
		else if (e.Property.Name.Equals("Name",StringComparison.OrdinalIgnoreCase))
			e.Value=this.Text;
		else if (e.Property.Name.Equals("Index",StringComparison.OrdinalIgnoreCase))
			{
			if (!this.isVariant())
				{
				this.variant_row=new java.lang.Integer(0);
				this.variant_col=new java.lang.Integer(0);
				}
			e.Value=this.index;
			}
		else if (e.Property.Name.Equals("Type",StringComparison.OrdinalIgnoreCase))
			{
			// Non-Analog types never keep Text or a variant position; Analog keeps them only with
			// a variant index.
			if (!this.type.Equals(Util.TagEnum.Analog))
				{
				if (this.data.Equals(TagDataEnum.Text))
					this.data=TagDataEnum.integer;
				this.variant_row=new java.lang.Integer(0);
				this.variant_col=new java.lang.Integer(0);
				}
			else 
				if (!this.isVariant())
				{
				if (this.data.Equals(TagDataEnum.Text))
					this.data=TagDataEnum.integer;
				this.variant_row=new java.lang.Integer(0);
				this.variant_col=new java.lang.Integer(0);
				}
			e.Value=this.type;
			}
		else if (e.Property.Name.Equals("Data",StringComparison.OrdinalIgnoreCase))
			{
			if (!this.isVariant())
				{
				if (this.data.Equals(TagDataEnum.Text))
					this.data=TagDataEnum.integer;
				this.variant_row=new java.lang.Integer(0);
				this.variant_col=new java.lang.Integer(0);
				}
			e.Value=this.data;
			}
		else if (e.Property.Name.Equals("Variant Row",StringComparison.OrdinalIgnoreCase))
			{
			if (!this.isVariant())
				this.variant_row=new java.lang.Integer(0);
			e.Value=this.variant_row;
			}
		else if (e.Property.Name.Equals("Variant Col",StringComparison.OrdinalIgnoreCase))
			{
			if (!this.isVariant())
				this.variant_col=new java.lang.Integer(0);
			e.Value=this.variant_col;
			}
		else if (e.Property.Name.Equals("Scaling Enabled",StringComparison.OrdinalIgnoreCase))
			e.Value=this.scaling;
		else if (e.Property.Name.Equals("Scale",StringComparison.OrdinalIgnoreCase))
			e.Value=this.scale;
		else if (e.Property.Name.Equals("Offset",StringComparison.OrdinalIgnoreCase))
			e.Value=this.offset;
		}

	/// <summary>
	/// Names compare case-sensitively here. The branches keep the same rule as getValue: Text data
	/// and a nonzero row or column survive only where isVariant holds.
	/// </summary>
	public virtual void setValue(System.Object sender,PropertySpecEventArgs e)
		{
		if (e.Property.Name.Equals("Description"))
			this.description=e.Value.ToString();
		else if (e.Property.Name.Equals("Name"))
			this.set_Text(e.Value.ToString());
		else if (e.Property.Name.Equals("Index"))
			{
			// e.Value must be a boxed int, as the spec declares System.Int32; e.g. index 36005 on
			// an Analog tag keeps row and column, while index 40 clears them.
			int v=(int) e.Value;
			this.index=new java.lang.Integer(v.ToString());
			// Unlike the Data branch, this also clears them when the type is not Analog.
			if ((!this.isVariant()) ||
				(!this.type.Equals(Util.TagEnum.Analog)))
				{
				if (this.data.Equals(TagDataEnum.Text))
					this.data=TagDataEnum.integer;
				this.variant_row=new java.lang.Integer(0);
				this.variant_col=new java.lang.Integer(0);
				}
			}
		else if (e.Property.Name.Equals("Type"))
			{
			// Changing the type updates the node icons the same way init does.
			this.type=(Util.TagEnum) e.Value;
			this.ImageIndex=2+(int) (this.type);
			this.SelectedImageIndex=2+(int) (this.type);
			if (!this.type.Equals(Util.TagEnum.Analog))
				{
				if (this.data.Equals(TagDataEnum.Text))
					this.data=TagDataEnum.integer;
				this.variant_row=new java.lang.Integer(0);
				this.variant_col=new java.lang.Integer(0);
				}
			}
		else if (e.Property.Name.Equals("Data"))
			if (this.isVariant())
				{
				// A variant index may take any data type, Text included.
				this.data=(TagDataEnum) e.Value;
				}
			else
				{
				this.data=(TagDataEnum) e.Value;
				// Outside the variant range Text is turned into integer and the position cleared.
				if (this.data.Equals(TagDataEnum.Text))
					this.data=TagDataEnum.integer;
				this.variant_row=new java.lang.Integer(0);
				this.variant_col=new java.lang.Integer(0);
				}
		else if (e.Property.Name.Equals("Variant Row"))
			{
			// A row set while the index is not variant is discarded and stored as 0.
			if (this.isVariant())
				{
				int v=(int) e.Value;
				variant_row=new java.lang.Integer(v.ToString());
				}
			else
				{
				this.variant_row=new java.lang.Integer(0);
				}
			}
		else if (e.Property.Name.Equals("Variant Col"))
			{
			if (this.isVariant())
				{
				int v=(int) e.Value;
				variant_col=new java.lang.Integer(v.ToString());
				}
			else
				{
				this.variant_col=new java.lang.Integer(0);
				}
			}
		else if (e.Property.Name.Equals("Scaling Enabled"))
			{
			// Writing back into e.Value hands the cast enum to the caller.
			this.scaling=(TagScalingEnum) e.Value;
			e.Value=this.scaling;
			}
		else if (e.Property.Name.Equals("Scale"))
			{
			// Scale and offset must arrive as boxed doubles, matching the System.Double specs.
			double v=(double)e.Value;
			this.scale=new java.lang.Double(v.ToString());
			}
		else if (e.Property.Name.Equals("Offset"))
			{
			double v=(double)e.Value;
			this.offset=new java.lang.Double(v.ToString());
			}
		}

	/// <summary>
	/// A name rejected by the parent controller's checkLegalSiblingName is dropped silently,
	/// leaving the old name and tag. The parent must be an OPCControllerNode or the cast throws;
	/// with no parent the name is taken unchecked.
	/// </summary>
	public virtual void set_Text(string s)
		{
		OPCControllerNode parent;
		if (this.Parent!=null)
			{
			parent=(OPCControllerNode) this.Parent;

			if (!parent.checkLegalSiblingName(s))
				return ;
			}
		this.Text=s;
		// Renaming changes the tag name, so the tag must be registered again.
		updateName();
		}

	// Update the tag's name in the OPC server
	// called when the tag's name has been changed in the tree
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public virtual void updateName()
		{
		// Removes the old tag by its stored name and detaches it from this node, then registers a
		// tag under the new name with the current value, like init but without touching the
		// property bag. lastStatus goes back to "Unknown" until the next publish.
		ISLIKTags tags=MainForm.mf.slikda.SLIKTags;
		if (tag!=null)
			{
			tags.Remove(tagindex);
			tag.UserData=null;
			}
		tagindex=this.computeName(this.Parent);
		switch (this.data)
			{
			case TagDataEnum.integer :
				tag=tags.Add(tagindex,3,i_value,(short)20,System.DateTime.Now,null);
				break;
			case TagDataEnum.single :
				tag=tags.Add(tagindex,3,f_value,(short)20,System.DateTime.Now,null);
				break;
			case TagDataEnum.real :
				tag=tags.Add(tagindex,3,d_value,(short)20,System.DateTime.Now,null);
				break;
			case TagDataEnum.Text :
				tag=tags.Add(tagindex,3,s_value,(short)20,System.DateTime.Now,null);
				break;
			default :
				tag=tags.Add(tagindex,3,i_value,(short)20,System.DateTime.Now,null);
				break;
			}
		this.lastStatus="Unknown";
		tag.UserData=this;
		}


	// compute the OPC tag name from the parent node text and this node's text
	public virtual string computeName(TreeNode parent)
		{
		// E.g. parent "PLC1" and node "ain3" give "Controllers.PLC1.ain3"; an empty text becomes
		// "_", so an unnamed node gives "Controllers.PLC1._".
		string tagname=parent.Text;
		if (tagname.Length==0)
			tagname="_";
		string nodename=this.Text;
		if (nodename.Length==0)
			nodename="_";
		return "Controllers."+tagname+"."+nodename;
		}

	public virtual int getVariantType(BinaryConnection bc, TagDataEnum d)
		{
		// Maps the node's data field: single to float, real to double, Text to string, anything
		// else to integer.
		switch (this.data)
			{
			case TagDataEnum.single :
				return BinaryConnection.VARIANT_FLOAT;

			case TagDataEnum.real :
				return BinaryConnection.VARIANT_DOUBLE;

			case TagDataEnum.Text :
				return BinaryConnection.VARIANT_STRING;

			default :
				return BinaryConnection.VARIANT_INTEGER;

			}
		}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public virtual void updateValue(int val)
		{
		this.i_value=val;
		}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public virtual void updateValue(float val)
		{
		this.f_value=val;
		}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public virtual void updateValue(double val)
		{
		this.d_value=val;
		}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public virtual void updateValue(string val)
		{
		this.s_value=val;
		}

	public virtual int getRegister(BinaryConnection bc, int regno)
        {
        object v;

		// get1's result must be a boxed uint, since it is unboxed as uint and then converted, so
		// values above int.MaxValue come out negative in the default unchecked context. A null
		// result raises DataError.
		v=bc.get1(regno);
		if (v==null)
			throw new DataError();
		return (int)(uint)v;
		}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public virtual bool writeValue(object newValue)
		{
		try
			{
			// Returns false without writing when there is no parent controller, its host is null
			// or empty, or no connection is found; a parent of another node type makes the cast
			// throw.
			OPCControllerNode controller=(OPCControllerNode) this.Parent;
			if (controller==null) return false;
			string controllerHost=controller.getHost();
			if (controllerHost==null) return false;
			if (controllerHost.Length==0) return false;
			BinaryConnection bc=BinaryConnection.getConnection(controllerHost);
			if (bc==null) return false;
			// Analog writes go to index itself, through put1v with a variant code unless an
			// integer tag has row and column both 0. Analog_Output writes to index+8000 and
			// Discrete_Output to index+13200 as 0 or 1; e.g. Discrete_Output index 4 with value 9
			// writes 1 to register 13204.
			switch (this.type)
				{
				case Util.TagEnum.Analog :
					switch (this.data)
						{
						// Single, real and integer values pass through scaledValueWrite before
						// sending; Text is sent unscaled as a string.
						case TagDataEnum.single :
							float f=System.Convert.ToSingle(newValue);
							f=scaledValueWrite(f);
							newValue=f;
							bc.put1v(index.intValue(),BinaryConnection.VARIANT_FLOAT,variant_row.intValue(),variant_col.intValue(),newValue);
							break;
						case TagDataEnum.real :
							double d=System.Convert.ToDouble(newValue);
							d=scaledValueWrite(d);
							newValue=d;
							bc.put1v(index.intValue(),BinaryConnection.VARIANT_DOUBLE,variant_row.intValue(),variant_col.intValue(),newValue);
							break;
						case TagDataEnum.Text :
							bc.put1v(index.intValue(),BinaryConnection.VARIANT_STRING,variant_row.intValue(),variant_col.intValue(),newValue.ToString());
							break;
						default :
							int i=System.Convert.ToInt32(newValue);
							i=scaledValueWrite(i);
							newValue=i;
							if (variant_row.intValue()==0 && variant_col.intValue()==0)
								bc.put1(index.intValue(),(int) newValue);
							else
								bc.put1v(index.intValue(),BinaryConnection.VARIANT_INTEGER,variant_row.intValue(),variant_col.intValue(),(int) newValue);
							break;
						}
					break;
				// Analog_Input and Flag send nothing but still reach the refresh and publish below
				// and return true.
				case Util.TagEnum.Analog_Input :
					break;
				case Util.TagEnum.Discrete :
					// Discrete outputs go to register index+1000 and are reduced to 0 or 1. The value
					// is converted, as the other types' are, so a boolean or floating value is taken too.
					this.putRegister(bc,index.intValue()+1000,(System.Convert.ToInt32(newValue)==0)?0:1);
					break;
				case Util.TagEnum.Flag :
					break;
				case Util.TagEnum.Analog_Output :
					int i2=System.Convert.ToInt32(newValue);
					i2=scaledValueWrite(i2);
					newValue=i2;
					this.putRegister(bc,index.intValue()+8000,(int) newValue);
					break;
				case Util.TagEnum.Discrete_Output :
					this.putRegister(bc,index.intValue()+13200,(System.Convert.ToInt32(newValue)==0)?0:1);
					break;
				// Any other type returns false before the refresh and publish.
				default :
					return (false);
				}
			// After a write, updateValue is called with the connection and the tag is republished
			// with status 192.
			updateValue(bc);
			updateOPCValue(192);
			}
		catch (DataError)
			{
			// Only DataError becomes false; conversion and cast failures propagate to the caller.
			return false;
			}
		return true;
		}
        
	public virtual void putRegister(BinaryConnection bc, int regno, int newvalue)
        {
        bc.put1(regno,newvalue);
		}

	// SLIKDA Read
	// update the value in the OPC interface
	// sets the quality attribute
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public virtual void updateOPCValue(short status)
		{
		// Does nothing until a tag is registered. Integer, single and real values are published
		// through scaledValue; Text goes out as stored.
		if (tag==null)
			return ;
		this.status=status;
		this.stamp=System.DateTime.Now;
		switch (this.data)
			{
			case TagDataEnum.integer :
				tag.SetVQT(this.scaledValue(this.i_value),this.status,this.stamp);
				break;
			case TagDataEnum.single :
				tag.SetVQT(this.scaledValue(this.f_value),this.status,this.stamp);
				break;
			case TagDataEnum.real :
				tag.SetVQT(this.scaledValue(this.d_value),this.status,this.stamp);
				break;
			case TagDataEnum.Text :
				tag.SetVQT(this.s_value,this.status,this.stamp);
				break;
			default :
				tag.SetVQT(this.scaledValue(this.i_value),this.status,this.stamp);
				break;
			}
		// Only status 192 sets lastStatus to the good constant; any other status shows "Unknown".
		if (status==192)
			this.lastStatus=OPCControlForm.DATASTATUS_GOOD;
		else
			this.lastStatus="Unknown";
		}

	// Delete request, delete from tree and from SLIKDA
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
	public virtual void delete()
		{
		// A node with no tag is only removed from the tree.
		if (tag==null) { OPCRootNode.removeNode(this); return ; }
		ISLIKTags tags=MainForm.mf.slikda.SLIKTags;
		tags.Remove(this.tagindex);
		tag.UserData=null;
		OPCRootNode.removeNode(this);
		}

	public virtual string[] getCSVData()
		{
		// Column order: name, index, type, data, row, column.
		string[] fields=new string[]{this.Text,this.index.ToString(),this.type.ToString(),this.data.ToString(),this.variant_row.ToString(),this.variant_col.ToString()};
		return fields;
		}

	// Scaling
	public  virtual int scaledValue(int value)
	{
	// With scaling enabled the result is value times scale plus offset; e.g. value 7, scale 2 and
	// offset 10 give 24. Disabled, or any other scaling value, returns the value unchanged.
	switch (scaling)
	   {
	   case TagScalingEnum.Enabled :
			return com.ms.vjsharp.util.Utilities.doubleToInt((value*scale.doubleValue())+offset.doubleValue());
	   case TagScalingEnum.Disabled :
			break;
	   }
	return (value);
	}

	public  virtual float scaledValue(float value)
	{
	switch (scaling)
	   {
	   case TagScalingEnum.Enabled :
			// Computed in double, then narrowed to float.
			return (float) ((value*scale.doubleValue())+offset.doubleValue());
	   case TagScalingEnum.Disabled :
			break;
	   }
	return(value);
	}


	public  virtual double scaledValue(double value)
	{
	switch (scaling)
	   {
	   case TagScalingEnum.Enabled :
			return ((value*scale.doubleValue())+offset.doubleValue());
	   case TagScalingEnum.Disabled :
			break;
	   }
	return(value);
	}

	} // OPCTagNode

} // SolvoLix
