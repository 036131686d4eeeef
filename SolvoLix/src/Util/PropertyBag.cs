using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Util
{
	public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);

	/// <summary>
	/// One entry of a PropertyBag: its name, the full name of its value type (such as "System.Int32" or
	/// "Util.TagEnum"), and the category and description the property grid shows.
	/// </summary>
	public class PropertySpec
	{
		public string Name;
		public string TypeName;
		public string Category;
		public string Description;

		public PropertySpec(string name, string typeName, string category, string description)
		{
			Name = name;
			TypeName = typeName;
			Category = category;
			Description = description;
		}
	}

	public class PropertySpecEventArgs : EventArgs
	{
		public PropertySpec Property;
		public object Value;

		public PropertySpecEventArgs(PropertySpec property, object value)
		{
			Property = property;
			Value = value;
		}
	}

	/// <summary>
	/// A set of properties for a property grid that are held nowhere: every read raises GetValue and every
	/// write raises SetValue, so the owner answers and stores them.
	/// </summary>
	public class PropertyBag : CustomTypeDescriptor
	{
		public List<PropertySpec> Properties = new List<PropertySpec>();
		public event PropertySpecEventHandler GetValue;
		public event PropertySpecEventHandler SetValue;

		public override PropertyDescriptorCollection GetProperties()
		{
			return GetProperties(null);
		}

		public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			List<PropertyDescriptor> list = new List<PropertyDescriptor>();
			foreach (PropertySpec spec in Properties)
				list.Add(new SpecDescriptor(this, spec, Properties.Exists(p => p.Name == spec.Category) ? spec.Category + " " : spec.Category));
			return new PropertyDescriptorCollection(list.ToArray());
		}

		public override object GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}

		private class SpecDescriptor : PropertyDescriptor
		{
			private readonly PropertyBag bag;
			private readonly PropertySpec spec;

			// Mono's PropertyGrid files a category under a property of the same name ("Data"), which hides the
			// category; a trailing space in the category keeps the two apart.
			public SpecDescriptor(PropertyBag bag, PropertySpec spec, string category)
				: base(spec.Name, new Attribute[] { new CategoryAttribute(category), new DescriptionAttribute(spec.Description) })
			{
				this.bag = bag;
				this.spec = spec;
			}

			public override Type ComponentType { get { return typeof(PropertyBag); } }
			public override bool IsReadOnly { get { return false; } }
			public override Type PropertyType { get { return Type.GetType(spec.TypeName, true); } }
			public override bool CanResetValue(object component) { return false; }
			public override void ResetValue(object component) { }
			public override bool ShouldSerializeValue(object component) { return false; }

			public override object GetValue(object component)
			{
				PropertySpecEventArgs e = new PropertySpecEventArgs(spec, null);
				if (bag.GetValue != null)
					bag.GetValue(bag, e);
				return e.Value;
			}

			public override void SetValue(object component, object value)
			{
				if (bag.SetValue != null)
					bag.SetValue(bag, new PropertySpecEventArgs(spec, value));
			}
		}
	}
}
