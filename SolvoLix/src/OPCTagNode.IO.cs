using LorriRio;
using Util;

namespace SolvoLix
{
public partial class OPCTagNode
	{
	/// <summary>
	/// Reads the tag's value from the controller, from where writeValue writes it: an Analog tag reads its index
	/// (the plain register when it is integer data with row and column 0, else the table cell), Discrete
	/// index+1000, Discrete_Output index+13200, Analog_Output index+8000, Analog_Input index+12000 and Flag
	/// index+2000. A failed read is a DataError.
	/// </summary>
	public virtual void updateValue(BinaryConnection bc)
		{
		int offset;
		switch (this.type)
			{
			case TagEnum.Analog :
				if (this.data==TagDataEnum.integer && variant_row.intValue()==0 && variant_col.intValue()==0)
					{
					store(getRegister(bc,index.intValue()));
					return;
					}
				object v=bc.get1v(index.intValue(),getVariantType(bc,this.data),variant_row.intValue(),variant_col.intValue());
				if (v==null)
					throw new DataError();
				switch (this.data)
					{
					case TagDataEnum.single : updateValue(System.Convert.ToSingle(v)); break;
					case TagDataEnum.real : updateValue(System.Convert.ToDouble(v)); break;
					case TagDataEnum.Text : updateValue(v.ToString()); break;
					default : updateValue(System.Convert.ToInt32(v)); break;
					}
				return;
			case TagEnum.Discrete : offset=1000; break;
			case TagEnum.Discrete_Output : offset=13200; break;
			case TagEnum.Analog_Output : offset=8000; break;
			case TagEnum.Analog_Input : offset=12000; break;
			case TagEnum.Flag : offset=2000; break;
			default : throw new DataError();
			}
		store(getRegister(bc,index.intValue()+offset));
		}

	// keeps a register's value in the field of the tag's data format
	private void store(int value)
		{
		switch (this.data)
			{
			case TagDataEnum.single : updateValue((float) value); break;
			case TagDataEnum.real : updateValue((double) value); break;
			case TagDataEnum.Text : updateValue(value.ToString()); break;
			default : updateValue(value); break;
			}
		}

	// Scaling undone: the controller's value for a value that scaledValue shows
	public virtual int scaledValueWrite(int value)
		{
		if (scaling==TagScalingEnum.Enabled)
			return com.ms.vjsharp.util.Utilities.doubleToInt((value-offset.doubleValue())/scale.doubleValue());
		return value;
		}

	public virtual float scaledValueWrite(float value)
		{
		if (scaling==TagScalingEnum.Enabled)
			return (float) ((value-offset.doubleValue())/scale.doubleValue());
		return value;
		}

	public virtual double scaledValueWrite(double value)
		{
		if (scaling==TagScalingEnum.Enabled)
			return (value-offset.doubleValue())/scale.doubleValue();
		return value;
		}
	}
}
