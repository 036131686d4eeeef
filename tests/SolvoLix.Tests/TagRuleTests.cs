/*
 * Checks OPCTagNode's own rules without a controller: how a name presets the index, what the
 * property table offers, which settings each tag type keeps, type-name lookups, and scaling. Form
 * reuses MainForm.mf when it is set and otherwise constructs a MainForm. Tag gives each tag a
 * plain TreeNode as parent before calling init.
 */
using System.ComponentModel;
using System.Windows.Forms;
using NUnit.Framework;
using SolvoLix;
using Util;

namespace SolvoLix.Tests
{
    [TestFixture]
    public class TagRuleTests
    {
        /// <summary>The main form the nodes reach through MainForm.mf; built once, never loaded.</summary>
        internal static MainForm Form
        {
            get { return MainForm.mf ?? new MainForm(); }
        }

        static OPCTagNode Tag(string name, TagEnum type)
        {
            MainForm form = Form;
            OPCTagNode tag = new OPCTagNode(name);
            // A plain TreeNode serves as the parent that init needs; no controller is involved.
            new TreeNode("Rules").Nodes.Add(tag);
            tag.init(type);
            return tag;
        }

        static void Set(OPCTagNode tag, string property, object value)
        {
            TypeDescriptor.GetProperties(tag.ptbl)[property].SetValue(tag.ptbl, value);
        }

        static object Get(OPCTagNode tag, string property)
        {
            return TypeDescriptor.GetProperties(tag.ptbl)[property].GetValue(tag.ptbl);
        }

        [Test]
        public void NamesPresetTheIndex()
        {
            // Digits after a prefix, in any letter case, become the index. A bare number is used
            // whole, and 0 or no digits give 1.
            Assert.AreEqual(12, new OPCTagNode("ain12").index.intValue());
            Assert.AreEqual(3, new OPCTagNode("DOUT3").index.intValue());
            Assert.AreEqual(12, new OPCTagNode("12").index.intValue());
            Assert.AreEqual(1, new OPCTagNode("ain0").index.intValue());
            Assert.AreEqual(1, new OPCTagNode("flagX").index.intValue());
        }

        [Test]
        public void TheGridListsTheSpecsAndItsWritesReachTheNode()
        {
            OPCTagNode tag = Tag("7", TagEnum.Analog);
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(tag.ptbl);
            // An analog tag's table offers 10 properties, and each descriptor carries its
            // category, description and type.
            Assert.AreEqual(10, props.Count);
            Assert.AreEqual("Scaling", props["Offset"].Category);
            Assert.AreEqual("Index into the controller", props["Index"].Description);
            Assert.AreEqual(typeof(TagEnum), props["Type"].PropertyType);

            Set(tag, "Index", 36005);
            Set(tag, "Description", "spindle");
            Assert.AreEqual(36005, tag.index.intValue());
            Assert.AreEqual("spindle", Get(tag, "Description"));
        }

        [Test]
        public void TableCellsAndTextStayOnlyOnAnalogTagsInTheTableRange()
        {
            OPCTagNode tag = Tag("36010", TagEnum.Analog);
            Set(tag, "Variant Row", 2);
            Set(tag, "Variant Col", 3);
            Set(tag, "Data", TagDataEnum.Text);
            Assert.AreEqual(new[] { 2, 3 }, new[] { tag.variant_row.intValue(), tag.variant_col.intValue() });
            Assert.AreEqual(TagDataEnum.Text, Get(tag, "Data"));

            // Changing the type to Discrete resets data to integer and variant_row to 0, and
            // switches the image to 3.
            Set(tag, "Type", TagEnum.Discrete);
            Assert.AreEqual(TagDataEnum.integer, tag.data);
            Assert.AreEqual(0, tag.variant_row.intValue());
            Assert.AreEqual(3, tag.ImageIndex);

            // Register 500 lies outside the table range that 36010 falls in. A row and the Text
            // type are refused there and fall back to 0 and integer, while real is accepted.
            OPCTagNode outside = Tag("500", TagEnum.Analog);
            Set(outside, "Variant Row", 4);
            Set(outside, "Data", TagDataEnum.Text);
            Assert.AreEqual(0, outside.variant_row.intValue());
            Assert.AreEqual(TagDataEnum.integer, outside.data);
            Set(outside, "Data", TagDataEnum.real);
            Assert.AreEqual(TagDataEnum.real, Get(outside, "Data"));
        }

        [Test]
        public void ShortAndFullTypeNamesRoundTrip()
        {
            foreach (TagEnum type in new[] { TagEnum.Discrete, TagEnum.Discrete_Output, TagEnum.Analog_Input, TagEnum.Analog_Output, TagEnum.Flag })
                Assert.AreEqual(type, TagEnumUtils.getTypeByName(TagEnumUtils.getNameByType(type)));
            // Full names round-trip for every enum value, including UNDEF. Short-name lookup
            // ignores letter case, as "DIN" shows, and unknown names give UNDEF.
            foreach (TagEnum type in System.Enum.GetValues(typeof(TagEnum)))
                Assert.AreEqual(type, TagEnumUtils.getTypeByFullName(type.ToString()));
            Assert.AreEqual(TagEnum.Discrete, TagEnumUtils.getTypeByName("DIN"));
            Assert.AreEqual(TagEnum.UNDEF, TagEnumUtils.getTypeByName("reg"));
            Assert.AreEqual(TagEnum.UNDEF, TagEnumUtils.getTypeByFullName("Valve"));
        }

        [Test]
        public void ScaledWritesUndoScaledValues()
        {
            OPCTagNode tag = new OPCTagNode("1");
            tag.scale = new java.lang.Double(2.5);
            tag.offset = new java.lang.Double(-10);
            // With scaling disabled the value passes through unchanged. With scaling enabled, 40 ×
            // 2.5 + (-10) = 90, and scaledValueWrite inverts it: (90 + 10) / 2.5 = 40. The same
            // round trip must hold for 1.5f and -0.25.
            Assert.AreEqual(40, tag.scaledValue(40));
            tag.scaling = TagScalingEnum.Enabled;
            Assert.AreEqual(90, tag.scaledValue(40));
            Assert.AreEqual(40, tag.scaledValueWrite(tag.scaledValue(40)));
            Assert.AreEqual(1.5f, tag.scaledValueWrite(tag.scaledValue(1.5f)));
            Assert.AreEqual(-0.25, tag.scaledValueWrite(tag.scaledValue(-0.25)));
        }
    }
}
