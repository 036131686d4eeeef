using System;

namespace Util
{
	/// <summary>
	/// The tag types, in the order of the toolbar's tag buttons (tree icon 2 + type): register (Analog), digital
	/// in, digital out, analog in, analog out, flag. UNDEF is no type.
	/// </summary>
	public enum TagEnum
	{
		UNDEF = -1,
		Analog = 0,
		Discrete = 1,
		Discrete_Output = 2,
		Analog_Input = 3,
		Analog_Output = 4,
		Flag = 5
	}

	public enum TagDataEnum
	{
		integer,
		single,
		real,
		Text
	}

	public enum TagScalingEnum
	{
		Disabled,
		Enabled
	}

	/// <summary>
	/// The short names of the typed tags ("din", "dout", "ain", "aout", "flag"), which typed tag names start with.
	/// </summary>
	public class TagEnumUtils
	{
		private static readonly TagEnum[] types = { TagEnum.Discrete, TagEnum.Discrete_Output, TagEnum.Analog_Input, TagEnum.Analog_Output, TagEnum.Flag };
		private static readonly string[] names = { "din", "dout", "ain", "aout", "flag" };

		/// <summary>The type of a short name, in any letter case, or UNDEF.</summary>
		public static TagEnum getTypeByName(string name)
		{
			int i = Array.IndexOf(names, name.ToLower());
			return i < 0 ? TagEnum.UNDEF : types[i];
		}

		/// <summary>The short name of a type; "" for register tags, which are named by their number.</summary>
		public static string getNameByType(TagEnum type)
		{
			int i = Array.IndexOf(types, type);
			return i < 0 ? "" : names[i];
		}

		/// <summary>The type whose name (type.ToString(), as CSV export writes it) this is, or UNDEF.</summary>
		public static TagEnum getTypeByFullName(string name)
		{
			foreach (TagEnum type in Enum.GetValues(typeof(TagEnum)))
				if (type.ToString() == name)
					return type;
			return TagEnum.UNDEF;
		}
	}
}
