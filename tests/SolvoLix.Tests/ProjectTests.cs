/*
 * Drives project editing the way MainForm's handlers do, without showing a form. Nodes are added
 * to a fresh OPCRootNode, properties are set through TypeDescriptor on each node's ptbl as a
 * PropertyGrid edit would, and the published SLIK tag list is checked after each change. Each test
 * gets its own temporary directory for project and CSV files, and TearDown removes it together
 * with the tree. AddTag is shared with OpcTests. It adds the tag to its controller before calling
 * init, the same order the CSV import below follows.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using NDI.SLIKDA.Interop;
using NUnit.Framework;
using SaviorClass;
using Util;

namespace SolvoLix.Tests
{
    /// <summary>The tree, property, project-file and CSV work, through the classes MainForm's handlers call.</summary>
    [TestFixture]
    public class ProjectTests
    {
        OPCRootNode root;
        string dir;

        /// <summary>
        /// Published tags are looked up by their dotted path: Controllers, the controller name,
        /// then the tag name.
        /// </summary>
        static ISLIKTags Published { get { return TagRuleTests.Form.slikda.SLIKTags; } }

        [SetUp]
        public void NewProject()
        {
            // Only creates MainForm.mf if it is missing; the local is unused.
            MainForm form = TagRuleTests.Form;
            root = new OPCRootNode();
            // A GUID in the folder name keeps each test's files apart.
            dir = Path.Combine(Path.GetTempPath(), "solvolix-tests-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }

        [TearDown]
        public void CloseProject()
        {
            root.delete();
            Directory.Delete(dir, true);
        }

        OPCControllerNode AddController(string name)
        {
            // The name must be legal among the root's existing children before the node is added.
            Assert.IsTrue(root.checkLegalSiblingName(name));
            OPCControllerNode cn = new OPCControllerNode(name);
            root.Nodes.Add(cn);
            return cn;
        }

        internal static OPCTagNode AddTag(OPCControllerNode cn, string name, TagEnum type)
        {
            OPCTagNode tn = new OPCTagNode(name);
            cn.Nodes.Add(tn);
            tn.init(type);
            return tn;
        }

        static void Set(PropertyTreeNode node, string property, object value)
        {
            // Sets the property by its display name through its descriptor, the same path a
            // PropertyGrid edit takes. Side effects such as renaming or republishing therefore run
            // as they do in the form.
            TypeDescriptor.GetProperties(node.ptbl)[property].SetValue(node.ptbl, value);
        }

        static List<string> Names(PropertyTreeNode node)
        {
            List<string> names = new List<string>();
            foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(node.ptbl))
                names.Add(p.Name);
            return names;
        }

        [Test]
        public void AddControllerAndEditItsProperties()
        {
            OPCControllerNode cn = AddController("Press");
            // A controller offers exactly these four properties, in this order.
            Assert.AreEqual(new[] { "Description", "Name", "UpdateRate", "Host" }, Names(cn));
            Set(cn, "Host", "cttcp=127.0.0.1");
            Set(cn, "UpdateRate", 250);
            Set(cn, "Name", "Press 2");
            // Host reads back through getHost, UpdateRate lands in update as a Java Integer, and
            // Name renames the node's Text.
            Assert.AreEqual("cttcp=127.0.0.1", cn.getHost());
            Assert.AreEqual(250, cn.update.intValue());
            Assert.AreEqual("Press 2", cn.Text);
        }

        [Test]
        public void AddedTagsArePublished()
        {
            OPCControllerNode cn = AddController("Mill");
            OPCTagNode reg = AddTag(cn, "10", TagEnum.Analog);
            // The discrete tag is named with its short type name plus 3, so the index 3 is taken
            // from the trailing digits.
            OPCTagNode din = AddTag(cn, TagEnumUtils.getNameByType(TagEnum.Discrete) + "3", TagEnum.Discrete);
            Assert.AreEqual(new[] { 10, 3 }, new[] { reg.index.intValue(), din.index.intValue() });
            // An analog tag uses image 2 and a discrete tag image 3.
            Assert.AreEqual(new[] { 2, 3 }, new[] { reg.ImageIndex, din.ImageIndex });
            // Each published tag's UserData is the node itself, which is how a client request
            // finds its node.
            Assert.AreSame(din, Published["Controllers.Mill.din3"].UserData);
            Assert.AreSame(reg, Published["Controllers.Mill.10"].UserData);
        }

        [Test]
        public void TagPropertiesAndRenameRepublish()
        {
            OPCControllerNode cn = AddController("Lathe");
            OPCTagNode tn = AddTag(cn, "36113", TagEnum.Analog);
            Set(tn, "Variant Row", 1);
            Set(tn, "Scaling Enabled", TagScalingEnum.Enabled);
            Set(tn, "Scale", 0.5);
            Set(tn, "Name", "feed");
            Assert.AreEqual(1, tn.variant_row.intValue());
            Assert.AreEqual(0.5, tn.scale.doubleValue());
            Assert.AreEqual(TagScalingEnum.Enabled, tn.scaling);
            // After the rename the old path no longer resolves, and the new path leads to the same
            // node.
            Assert.IsNull(Published["Controllers.Lathe.36113"]);
            Assert.AreSame(tn, Published["Controllers.Lathe.feed"].UserData);
        }

        [Test]
        public void DeleteRemovesNodesPublishedTagsAndTheThread()
        {
            OPCControllerNode cn = AddController("Saw");
            OPCTagNode a = AddTag(cn, "1", TagEnum.Analog);
            AddTag(cn, "flag2", TagEnum.Flag);
            // Deleting a tag removes it from its controller and unpublishes it. Deleting the
            // controller then removes the rest and stops its thread.
            a.delete();
            Assert.AreEqual(1, cn.Nodes.Count);
            Assert.IsNull(Published["Controllers.Saw.1"]);

            cn.delete();
            Assert.AreEqual(0, root.Nodes.Count);
            Assert.IsNull(Published["Controllers.Saw.flag2"]);
            Assert.IsFalse(cn.running);
        }

        [Test]
        public void NewProjectClearsEveryController()
        {
            AddTag(AddController("A"), "5", TagEnum.Analog);
            // root.delete empties the tree but leaves the root usable, and TearDown deletes it
            // again.
            root.delete();
            Assert.AreEqual(0, root.Nodes.Count);
            Assert.IsNull(Published["Controllers.A.5"]);
        }

        [Test]
        public void SavedProjectOpensTheSame()
        {
            OPCControllerNode a = AddController("A");
            a.host = "127.0.0.1";
            a.update = new java.lang.Integer(200);
            a.description = "first";
            OPCTagNode cell = AddTag(a, "36114", TagEnum.Analog);
            cell.data = TagDataEnum.Text;
            cell.variant_row = new java.lang.Integer(2);
            cell.variant_col = new java.lang.Integer(1);
            OPCControllerNode b = AddController("B");
            b.host = "cttcp=127.0.0.1";
            OPCTagNode aout = AddTag(b, "aout4", TagEnum.Analog_Output);
            aout.scaling = TagScalingEnum.Enabled;
            aout.scale = new java.lang.Double(0.5);
            aout.offset = new java.lang.Double(3);
            aout.data = TagDataEnum.real;
            string file = Path.Combine(dir, "p.cop");
            // serialize returns true on success. After delete nothing is published until
            // deserialize rebuilds the tree and republishes it.
            Assert.IsTrue(root.serialize(file));
            root.delete();
            Assert.IsNull(Published["Controllers.B.aout4"]);

            // deserialize returns a new root, and it replaces the field so that TearDown deletes
            // the loaded tree.
            root = OPCRootNode.deserialize(file);
            Assert.AreEqual(2, root.Nodes.Count);
            OPCControllerNode a2 = (OPCControllerNode)root.Nodes[0], b2 = (OPCControllerNode)root.Nodes[1];
            Assert.AreEqual(new[] { "A", "127.0.0.1", "first", "B", "cttcp=127.0.0.1" }, new[] { a2.Text, a2.host, a2.description, b2.Text, b2.host });
            Assert.AreEqual(200, a2.update.intValue());
            OPCTagNode cell2 = (OPCTagNode)a2.Nodes[0], aout2 = (OPCTagNode)b2.Nodes[0];
            Assert.AreEqual(new object[] { TagDataEnum.Text, 36114, 2, 1 }, new object[] { cell2.data, cell2.index.intValue(), cell2.variant_row.intValue(), cell2.variant_col.intValue() });
            Assert.AreEqual(new object[] { TagEnum.Analog_Output, TagScalingEnum.Enabled, 0.5, 3.0, TagDataEnum.real },
                new object[] { aout2.type, aout2.scaling, aout2.scale.doubleValue(), aout2.offset.doubleValue(), aout2.data });
            Assert.AreSame(aout2, Published["Controllers.B.aout4"].UserData);
            Assert.AreSame(cell2, Published["Controllers.A.36114"].UserData);
            // A loaded controller comes back with inited set.
            Assert.IsTrue(a2.inited);
        }

        [Test]
        public void AProjectFileThatCannotBeReadGivesNull()
        {
            string file = Path.Combine(dir, "bad.cop");
            File.WriteAllText(file, "not a project");
            // A file that is not a project yields null instead of an exception.
            Assert.IsNull(OPCRootNode.deserialize(file));
        }

        [Test]
        public void TheLastProjectIsStoredAndReadBack()
        {
            const string key = @"Software\TELBEZO\SolvoLix.Tests";
            Settings saved = new Settings();
            saved.lastProject = Path.Combine(dir, "last.cop");
            // Savior writes the settings' fields under a HKEY_CURRENT_USER key and reads them into
            // a fresh object. The key is deleted before the assertions, so a failing assertion
            // still leaves nothing behind. serial was never set, so it reads back null.
            Savior.Save(saved, key);
            Settings read = new Settings();
            Savior.Read(read, key);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key);
            Assert.AreEqual(saved.lastProject, read.lastProject);
            Assert.IsNull(read.serial);
        }

        [Test]
        public void ExportedTagsImportIntoAnotherController()
        {
            OPCControllerNode a = AddController("A");
            AddTag(a, "12", TagEnum.Analog);
            AddTag(a, "dout7", TagEnum.Discrete_Output);
            OPCTagNode odd = AddTag(a, "x", TagEnum.Flag);
            // A name with a comma and quotes checks that CSV quoting survives the round trip.
            Set(odd, "Name", "spindle, \"main\"");
            string file = Path.Combine(dir, "tags.csv");
            CSVWriter w = new CSVWriter(new java.io.FileWriter(file));
            foreach (OPCTagNode tn in a.Nodes)
                w.writeNext(tn.getCSVData());
            w.close();

            OPCControllerNode b = AddController("B");
            java.util.ArrayList rows = new CSVReader(new java.io.FileReader(file)).readAll();
            for (int j = 0; j < rows.size(); j++)
            {
                string[] data = (string[])rows.get(j);
                OPCTagNode otn = new OPCTagNode(data[0]);
                // The index is taken from the file, not from the name, because "spindle, \"main\""
                // carries no digits.
                otn.index = new java.lang.Integer(data[1]);
                b.Nodes.Add(otn);
                otn.init(TagEnumUtils.getTypeByFullName(data[2]));
            }
            Assert.AreEqual(3, b.Nodes.Count);
            for (int i = 0; i < 3; i++)
            {
                OPCTagNode x = (OPCTagNode)a.Nodes[i], y = (OPCTagNode)b.Nodes[i];
                Assert.AreEqual(new object[] { x.Text, x.index.intValue(), x.type }, new object[] { y.Text, y.index.intValue(), y.type });
            }
            Assert.IsNotNull(Published["Controllers.B.spindle, \"main\""]);
        }
    }
}
