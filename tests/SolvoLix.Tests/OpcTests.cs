using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LorriRio;
using NDI.SLIKDA.Interop;
using NUnit.Framework;
using Util;

namespace SolvoLix.Tests
{
    /// <summary>
    /// Values carried between OPC clients and the controller stand-in (started by test.sh on 127.0.0.1): the
    /// controller threads' polling, OPC writes, and OPC reads through the SLIK-DA stand-in's client port.
    /// </summary>
    [TestFixture]
    public class OpcTests
    {
        OPCRootNode root;
        /// <summary>
        /// One UDP connection serves the whole fixture. It seeds registers before the nodes poll
        /// and checks what node writes stored.
        /// </summary>
        static readonly BinaryConnection controller = BinaryConnection.getConnection("127.0.0.1");

        [SetUp]
        public void NewProject()
        {
            // Only the side effect matters: a MainForm must exist before any node is built. The
            // local itself is unused.
            MainForm form = TagRuleTests.Form;
            root = new OPCRootNode();
        }

        [TearDown]
        public void CloseProject()
        {
            root.delete();
        }

        OPCControllerNode Controller(string name, string host)
        {
            OPCControllerNode cn = new OPCControllerNode(name);
            root.Nodes.Add(cn);
            cn.host = host;
            return cn;
        }

        static ISLIKTag Published(OPCTagNode tn)
        {
            // A tag's tagindex is its position in the published SLIK tag list, so this returns the
            // entry that OPC clients see.
            return TagRuleTests.Form.slikda.SLIKTags[tn.tagindex];
        }

        static void WaitFor(Func<bool> done)
        {
            // Tries up to 100 times, 100 ms apart, about 10 s in all. The closing assertion checks
            // the condition once more, so a timeout fails the test.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            Assert.IsTrue(done());
        }

        [Test]
        public void ControllerThreadsPublishTheRegistersOfEveryTagType()
        {
            OPCControllerNode udp = Controller("U", "127.0.0.1"), tcp = Controller("T", "cttcp=127.0.0.1");
            OPCTagNode reg = ProjectTests.AddTag(udp, "150", TagEnum.Analog);
            OPCTagNode cell = ProjectTests.AddTag(udp, "36115", TagEnum.Analog);
            cell.data = TagDataEnum.single;
            // Both coordinates are set to 1, so the tag reads cell 1,1 of 36115 as a single.
            cell.variant_row = cell.variant_col = new java.lang.Integer(1);
            // Each typed name is a type prefix plus an index. registers lists, in the same order,
            // the register each one is expected to read, so typed[i] should publish 40 + i.
            OPCTagNode[] typed = {
                ProjectTests.AddTag(udp, "din5", TagEnum.Discrete), ProjectTests.AddTag(udp, "dout6", TagEnum.Discrete_Output),
                ProjectTests.AddTag(udp, "ain7", TagEnum.Analog_Input), ProjectTests.AddTag(udp, "aout8", TagEnum.Analog_Output),
                ProjectTests.AddTag(tcp, "flag9", TagEnum.Flag) };
            int[] registers = { 1005, 13206, 12007, 8008, 2009 };
            controller.put1(150, -3);
            for (int i = 0; i < registers.Length; i++)
                controller.put1(registers[i], 40 + i);

            // Waits until every typed tag is published with quality 192 and its i_value equals 40
            // plus its position in typed.
            WaitFor(() => Array.TrueForAll(typed, t => Published(t).Quality == 192 && t.i_value == 40 + Array.IndexOf(typed, t)));
            // The -3 written to plain register 150 is published signed, with good quality 192.
            Assert.AreEqual(new object[] { -3, (short)192 }, new object[] { Published(reg).Value, Published(reg).Quality });
            Assert.AreEqual(1.0f, Published(cell).Value);
            // flag9 is polled over the TCP controller and must publish 44, which is 40 + 4.
            Assert.AreEqual(44, Published(typed[4]).Value);
            // Once polling has succeeded, the UDP node's state is 1.
            Assert.AreEqual(1, udp.state);
        }

        [Test]
        public void AnUnreachableControllerMarksTagsBadAndRefusesWrites()
        {
            OPCTagNode tn = ProjectTests.AddTag(Controller("Gone", "127.0.0.2"), "5", TagEnum.Analog);
            // The tag is first set to 192, so the wait below shows that the thread itself lowered
            // the quality to 20.
            tn.updateOPCValue(192);
            WaitFor(() => Published(tn).Quality == 20);
            // writeValue reports failure with false instead of throwing when the controller cannot
            // be reached.
            Assert.IsFalse(tn.writeValue(7));
        }

        [Test]
        public void OpcWritesReachTheControllerForEveryTagType()
        {
            OPCControllerNode cn = Controller("W", "127.0.0.1");
            cn.clear_shouldRun();
            OPCTagNode reg = ProjectTests.AddTag(cn, "170", TagEnum.Analog);
            OPCTagNode text = ProjectTests.AddTag(cn, "36114", TagEnum.Analog);
            text.data = TagDataEnum.Text;
            text.variant_row = new java.lang.Integer(1);
            OPCTagNode real = ProjectTests.AddTag(cn, "36116", TagEnum.Analog);
            real.data = TagDataEnum.real;
            real.variant_col = new java.lang.Integer(1);
            // Three writes go through the node: a plain register, a text cell at row 1 of 36114
            // and a double at column 1 of 36116. Each must return true.
            Assert.IsTrue(reg.writeValue(-8) && text.writeValue("written") && real.writeValue(0.125));
            // get1 returns raw unsigned values, so -8 is compared as unchecked((uint)-8). The
            // published value is the signed -8, which shows that a write also updates the
            // published tag without a poll.
            Assert.AreEqual(new object[] { unchecked((uint)-8), "written", 0.125 }, new object[] { controller.get1(170),
                controller.get1v(36114, BinaryConnection.VARIANT_STRING, 1, 0), controller.get1v(36116, BinaryConnection.VARIANT_DOUBLE, 0, 1) });
            Assert.AreEqual(new object[] { -8, "written", 0.125 }, new object[] { Published(reg).Value, Published(text).Value, Published(real).Value });

            // Writing 5 to din11 stores 1, 0 to dout12 stores 0 and 99 to aout13 stores 99. The
            // getN below reads them from 1011, 13212 and 8013.
            Assert.IsTrue(ProjectTests.AddTag(cn, "din11", TagEnum.Discrete).writeValue(5));
            Assert.IsTrue(ProjectTests.AddTag(cn, "dout12", TagEnum.Discrete_Output).writeValue(0));
            Assert.IsTrue(ProjectTests.AddTag(cn, "aout13", TagEnum.Analog_Output).writeValue(99));
            controller.put1(12014, 3);
            // 12014 was set to 3 directly. Writing 1234 to ain14 still returns true, yet the
            // register keeps 3 and the tag publishes 3.
            OPCTagNode ain = ProjectTests.AddTag(cn, "ain14", TagEnum.Analog_Input);
            Assert.IsTrue(ain.writeValue(1234) && ProjectTests.AddTag(cn, "flag15", TagEnum.Flag).writeValue(1));
            Assert.AreEqual(new object[] { 1u, 0u, 99u, 3u, 0u }, controller.getN(new object[] { 1011, 13212, 8013, 12014, 2015 }));
            Assert.AreEqual(3, Published(ain).Value);
            // Digital tags take a boolean or floating value as well.
            Assert.IsTrue(ProjectTests.AddTag(cn, "din16", TagEnum.Discrete).writeValue(true));
            Assert.IsTrue(ProjectTests.AddTag(cn, "dout17", TagEnum.Discrete_Output).writeValue(2.0));
            // true on din16 and 2.0 on dout17 each store 1.
            Assert.AreEqual(new object[] { 1u, 1u }, controller.getN(new object[] { 1016, 13217 }));
        }

        /// <summary>One request to the SLIK-DA stand-in's client port, pumping this thread's messages meanwhile.</summary>
        static string Ask(string port, string request)
        {
            // Each request opens a new TCP connection to the server's client port.
            using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(port)))
            {
                NetworkStream s = client.GetStream();
                StreamWriter w = new StreamWriter(s);
                w.Write(request + "\n");
                w.Flush();
                // ReadLine starts only once data is available. Until then the loop pumps messages
                // with DoEvents, up to 500 × 10 ms, about 5 s, so work waiting on this thread can
                // run.
                for (int i = 0; i < 500 && !s.DataAvailable; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                return new StreamReader(s).ReadLine();
            }
        }

        [Test]
        public void OpcClientsReadScaledValuesAndWrite()
        {
            // Keeps any port already set in the environment, otherwise 51200. The value is written
            // back so the server started next and Ask use the same port.
            string port = Environment.GetEnvironmentVariable("SLIKDA_PORT") ?? "51200";
            Environment.SetEnvironmentVariable("SLIKDA_PORT", port);
            TagRuleTests.Form.slikda.StartServer();
            OPCControllerNode cn = Controller("R", "127.0.0.1");
            cn.clear_shouldRun();
            // Scaling is on with scale 2, so the stored 5 is published as 10. Status 20 and the
            // stamp are set directly so the READ reply can be matched exactly.
            OPCTagNode tn = ProjectTests.AddTag(cn, "190", TagEnum.Analog);
            tn.scaling = TagScalingEnum.Enabled;
            tn.scale = new java.lang.Double(2);
            tn.updateValue(5);
            tn.status = 20;
            tn.stamp = new DateTime(2026, 1, 2, 3, 4, 5);

            // READ answers with value, quality and stamp in round-trip "o" format, separated by
            // tabs.
            Assert.AreEqual("10\t20\t" + tn.stamp.ToString("o"), Ask(port, "READ Controllers.R.190"));
            // WRITE answers 0 and 0 and undoes the scale before writing: 7 / 2 = 3.5 reaches the
            // register as 3.
            Assert.AreEqual("0\t0", Ask(port, "WRITE Controllers.R.190 7"));
            Assert.AreEqual(3u, controller.get1(190));
            // Text that is not a number is refused with -2147467259 as the first field.
            Assert.AreEqual("-2147467259\t0", Ask(port, "WRITE Controllers.R.190 seven"));

            // A published tag with no node behind it is bad, on a write and on a read.
            ISLIKTag loose = TagRuleTests.Form.slikda.SLIKTags.Add("Controllers.R.loose", 3, 1, 192, DateTime.Now, null);
            Assert.AreEqual("-2147467259\t0", Ask(port, "WRITE Controllers.R.loose 1"));
            // The failed write drops the loose tag's quality to 0.
            Assert.AreEqual(0, loose.Quality);
            loose.SetVQT(1, 192, DateTime.Now);
            // After SetVQT sets 192, READ still reports value 1 with quality 0.
            StringAssert.StartsWith("1\t0\t", Ask(port, "READ Controllers.R.loose"));
            // The loose tag is removed here by hand, since it belongs to no node in the tree.
            TagRuleTests.Form.slikda.SLIKTags.Remove("Controllers.R.loose");
        }
    }
}
