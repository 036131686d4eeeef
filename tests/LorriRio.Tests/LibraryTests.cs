/*
 * Exercises the LorriRio connection classes against the controller at IPTest.host. Each test gets
 * a connection from BinaryConnection.getConnection, writes registers, table cells or capture
 * settings, and reads them back through the same transport or another one. The first test shows
 * that one host string always maps to one shared connection object, so every test works on the
 * same controller state. For that reason the capture-settings test puts back what it changed. Two
 * tests go below the public calls: one reflects on a private socket field, and one runs a local
 * TCP listener that answers in pieces. Both pin down how the transports receive replies.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace LorriRio.Tests
{
    /// <summary>The library's calls against the controller at IPTest.host (the stand-in started by test.sh).</summary>
    [TestFixture]
    public class LibraryTests
    {
        static readonly string host = IPTest.host;

        /// <summary>
        /// This is a property rather than a field, so each use calls getConnection again. The first
        /// test shows that this call returns the same BinaryUDP object every time for this host
        /// string.
        /// </summary>
        BinaryConnection Udp { get { return BinaryConnection.getConnection(host); } }

        [Test]
        public void HostStringsPickTheTransportAndShareConnections()
        {
            // A bare host string gives UDP. Writing the prefix in capitals as CTUDP=, with a
            // trailing +, must still find the same cached connection, so AreSame fails if a second
            // object is created.
            BinaryConnection udp = Udp;
            Assert.IsInstanceOf<BinaryUDP>(udp);
            Assert.AreSame(udp, BinaryConnection.getConnection("CTUDP=" + host + "+"));
            // The cttcp= prefix selects TCP, and an empty host string yields null instead of a
            // connection or an exception.
            BinaryConnection tcp = BinaryConnection.getConnection("cttcp=" + host);
            Assert.IsInstanceOf<BinaryTCP>(tcp);
            Assert.IsNull(BinaryConnection.getConnection(""));

            // The value is written over TCP and read over both transports. The register lives in
            // the controller, so both see 77, returned as an unsigned value.
            tcp.put1(200, 77);
            Assert.AreEqual(77u, udp.get1(200));
            Assert.AreEqual(77u, tcp.get1(200));
            // Reads 20 doubles from object 36112. Element 19 holds 19.5, a value this test never
            // writes, so the controller must already carry it.
            object[] column = tcp.getvector(36112, BinaryConnection.VARIANT_DOUBLE, 0, 1, 1, 0, 20);
            Assert.AreEqual(19.5, column[19]);

            // A reply that reaches TCP in two segments is read whole.
            TcpListener peer = new TcpListener(IPAddress.Parse("127.0.0.4"), 6000);
            peer.Start();
            try
            {
                Thread answer = new Thread(() => {
                    using (TcpClient c = peer.AcceptTcpClient())
                    {
                        NetworkStream s = c.GetStream();
                        // Takes up to 15 bytes of the request. Only bytes 2 and 3 are used, and
                        // they are copied into the same positions of the reply.
                        byte[] request = new byte[15];
                        s.Read(request, 0, request.Length);
                        byte[] reply = { 4, 0, request[2], request[3], 21, 0, 6, 0, 1, 0, 42, 0, 0, 0 };
                        // The first 10 bytes go out, then the last 4 follow 200 ms later. A client
                        // that returned after its first read would hold a short reply and could
                        // not produce 42.
                        s.Write(reply, 0, 10);
                        Thread.Sleep(200);
                        s.Write(reply, 10, 4);
                        // Keeps the connection open a moment after the last segment, before the
                        // using block closes it.
                        Thread.Sleep(200);
                    }
                });
                answer.Start();
                // get1(1) must put both segments together to return 42. A refused connect would
                // already have failed inside getConnection, as the last test shows.
                Assert.AreEqual(42u, BinaryConnection.getConnection("cttcp=127.0.0.4").get1(1));
                // Waits for the answering thread to finish with its socket before the finally
                // block stops the listener.
                answer.Join();
            }
            finally { peer.Stop(); }
        }

        [Test]
        public void Put1ThenGet1()
        {
            Udp.put1(100, 1234);
            // The register can be given as a string and the value as a negative number. get1
            // returns a uint, so -1 reads back as uint.MaxValue.
            Udp.put1("101", -1);
            Assert.AreEqual(1234u, Udp.get1(100));
            Assert.AreEqual(uint.MaxValue, Udp.get1("101"));

            // A stray datagram drained after a failed call does not redirect later requests.
            BinaryUDP udp = new BinaryUDP(host);
            udp.put1(102, 7);
            // Reflection on the private field skt finds the local port of the client's UdpClient.
            // A datagram from another port can then be aimed straight at it.
            UdpClient skt = (UdpClient)typeof(BinaryUDP).GetField("skt", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(udp);
            using (UdpClient stray = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                stray.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)skt.Client.LocalEndPoint).Port));
            // The pause lets the one-byte datagram reach the socket's queue before the next call.
            Thread.Sleep(100);
            // A null register makes get1 throw DataError. The next call on the same object must
            // still reach the controller and return the 7 written above.
            Assert.Throws<DataError>(() => udp.get1(null));
            Assert.AreEqual(7u, udp.get1(102));
        }

        [Test]
        public void GetNAndGetNXReadSeveralRegisters()
        {
            Udp.put1(110, 10);
            Udp.put1(111, 11);
            Udp.put1(112, 12);
            // getN takes register numbers as objects and returns each value as a uint, in the
            // order the registers were asked for.
            Assert.AreEqual(new object[] { 10u, 11u, 12u }, Udp.getN(new object[] { 110, 111, 112 }));
            // getNX fills the requested count from a shorter list by repeating the last register.
            // So {110, 111} with 3 gives 10, 11, 11, and {112} with 3 gives 12 three times.
            Assert.AreEqual(new object[] { 10u, 11u, 11u }, Udp.getNX(new int[] { 110, 111 }, 3));
            Assert.AreEqual(new object[] { 12u, 12u, 12u }, Udp.getNX(new int[] { 112 }, 3));
        }

        [Test]
        public void Put1vThenGet1vForEachType()
        {
            BinaryConnection bc = Udp;
            // put1v and get1v address one cell of a table object by type and two cell coordinates.
            // Each type gets its own object, 36113 to 36116, and every value must read back in
            // that type.
            bc.put1v(36113, BinaryConnection.VARIANT_INTEGER, 1, 2, -42);
            bc.put1v(36115, BinaryConnection.VARIANT_FLOAT, 1, 0, 2.5f);
            bc.put1v(36116, BinaryConnection.VARIANT_DOUBLE, 0, 1, -1e300);
            bc.put1v(36114, BinaryConnection.VARIANT_STRING, 2, 1, "omega");
            Assert.AreEqual(-42, bc.get1v(36113, BinaryConnection.VARIANT_INTEGER, 1, 2));
            Assert.AreEqual(2.5f, bc.get1v(36115, BinaryConnection.VARIANT_FLOAT, 1, 0));
            Assert.AreEqual(-1e300, bc.get1v(36116, BinaryConnection.VARIANT_DOUBLE, 0, 1));
            Assert.AreEqual("omega", bc.get1v(36114, BinaryConnection.VARIANT_STRING, 2, 1));
            // VARIANT_ANY returns the cell in the object's own type. Cell 0,1 of 36115 comes back
            // as the float 0.5, which this test did not write.
            Assert.AreEqual(0.5f, bc.get1v(36115, BinaryConnection.VARIANT_ANY, 0, 1));
        }

        [Test]
        public void StringTableIsReadCellByCellWithProgress()
        {
            int xdim, ydim;
            // getvprops returns the object's two dimensions through out parameters: 3 and 2 for
            // the string table 36114.
            Udp.getvprops(36114, out xdim, out ydim);
            Assert.AreEqual(new[] { 3, 2 }, new[] { xdim, ydim });

            ProgressBar pbar = new ProgressBar();
            // Reading Handle forces the bar's native control to exist before getvarray updates it.
            IntPtr handle = pbar.Handle;
            // getvarray reads all 3 × 2 = 6 cells. It sets the bar's Maximum to that count and
            // advances Value as cells arrive, so Value ends at 6.
            object[,] table = Udp.getvarray(36114, BinaryConnection.VARIANT_STRING, pbar);
            // The array is indexed [first dimension, second dimension]: [2, 0] is valid because
            // xdim is 3 and ydim is 2.
            Assert.AreEqual("alpha", table[0, 0]);
            Assert.AreEqual("delta", table[1, 1]);
            Assert.AreEqual("epsilon", table[2, 0]);
            Assert.AreEqual(6, pbar.Maximum);
            Assert.AreEqual(6, pbar.Value);
        }

        [Test]
        public void PutvectorThenGetvector()
        {
            // Four integers are written starting at cell 2,1. The read starts one position earlier
            // and takes six values, so the four written values appear framed by 9 and 14, which
            // were already in the table.
            Udp.putvector(36113, BinaryConnection.VARIANT_INTEGER, 2, 1, new object[] { 100, 101, 102, 103 });
            object[] back = Udp.getvector(36113, BinaryConnection.VARIANT_INTEGER, 2, 0, 1, 1, 6);
            Assert.AreEqual(new object[] { 9, 100, 101, 102, 103, 14 }, back);
        }

        [Test]
        public void CaptureDataAndSettingsWrittenAndReadBack()
        {
            BinaryConnection bc = Udp;
            // Two separate reads give two objects, so editing changed leaves original as it was
            // for the restore in finally.
            CaptureSettings original = bc.getCaptureSettings();
            CaptureSettings changed = bc.getCaptureSettings();
            // Slot 7 gets an object number, a property number and a capture type. After the write
            // all three must read back, while slot 0 keeps its 36112.
            changed.RegisterOrObjectNumber[7] = 36116;
            changed.PropertyNumber[7] = 2;
            changed.CaptureType[7] = CaptureSettings.CAPTURE_AREG;
            try
            {
                bc.putCaptureSettings(changed);
                CaptureSettings back = bc.getCaptureSettings();
                Assert.AreEqual(new[] { 36116, 2, CaptureSettings.CAPTURE_AREG },
                    new[] { back.RegisterOrObjectNumber[7], back.PropertyNumber[7], back.CaptureType[7] });
                Assert.AreEqual(36112, back.RegisterOrObjectNumber[0]);
            }
            finally { bc.putCaptureSettings(original); }
        }

        [Test]
        public void SymbolTableCountSymbolsAndGuid()
        {
            BinaryConnection bc = Udp;
            // The table reports 3 entries. getSymbol(3), which equals the count, gives null
            // instead of throwing.
            Assert.AreEqual(3, bc.getSymbolTableCount());
            Assert.AreEqual("{6F1C2A4E-0B7D-4C3A-9E51-2D8F40A7B613}", bc.getSymbolTableGUID());
            // Symbol 1 is a string captured as CAPTURE_REG. Symbol 2 prints as its name, carries a
            // float type and is captured as CAPTURE_AREG.
            Symbol labels = bc.getSymbol(1);
            Assert.IsTrue(labels.IsString);
            Assert.AreEqual(CaptureSettings.CAPTURE_REG, labels.CaptureType);
            Symbol speed = bc.getSymbol(2);
            Assert.AreEqual("AxisSpeed", speed.ToString());
            Assert.AreEqual(CaptureSettings.CAPTURE_AREG, speed.CaptureType);
            Assert.AreEqual(BinaryConnection.VARIANT_FLOAT, speed.VariantType);
            Assert.IsNull(bc.getSymbol(3));
            // get1vWithError returns null for this cell where get1v would raise a DataError.
            Assert.IsNull(bc.get1vWithError(36820, BinaryConnection.VARIANT_INTEGER, 9, 0));
        }

        [Test]
        public void MsbInfoDecodesTheAxisBlock()
        {
            // getMSBInfo(n) decodes one axis block into fields. Axis 0 is checked for positions,
            // velocity, states and a line number; axis 1 for its fault fields.
            MSBINFO a0 = Udp.getMSBInfo(0);
            Assert.AreEqual(new double[] { 12.5, 12.75, -0.25, 3.5 }, new[] { a0.fpos, a0.tpos, a0.perr, a0.vel });
            Assert.AreEqual(new byte[] { 1, 4, 1, 2, 3, 5 }, new[] { a0.pstate, a0.QS2_Status, a0.state[0], a0.state[1], a0.state[2], a0.substate[1] });
            Assert.AreEqual(30, a0.currentLine[2]);
            MSBINFO a1 = Udp.getMSBInfo(1);
            Assert.AreEqual(new[] { 17, 1, 3, 9, 1, 42 }, new int[] { a1.fault1, a1.faulted, a1.faultFunction, a1.faultOpcode, a1.faultMSB, a1.faultMSBLine });
        }

        [Test]
        public void CachedConnectionTurnsFromNullToTheRegister()
        {
            // The value is written through the direct connection first, so the cache has something
            // to fetch later.
            Udp.put1(120, 5);
            int count = BinaryConnection.ConnectionCount;
            BinaryConnection cache = BinaryConnection.getCachedConnection(host, true);
            Assert.IsInstanceOf<BinaryCache>(cache);
            // The direct connection moves into the cache; it is not also kept in the direct table.
            Assert.AreEqual(count, BinaryConnection.ConnectionCount);
            // The cache answers from what it holds. The first get1 for a register it has not
            // fetched yet returns null instead of waiting.
            Assert.IsNull(cache.get1(120));
            object v = null;
            // Polls every 100 ms for up to 50 tries, about 5 s, until the cache's own fetch has
            // filled in the register.
            for (int i = 0; i < 50 && v == null; i++) { Thread.Sleep(100); v = cache.get1(120); }
            Assert.AreEqual(5u, v);
        }

        [Test]
        public void ShutdownStopsCachedConnections()
        {
            // A cached TCP connection starts with shouldRun set, and the static shutdown must
            // clear it.
            BinaryCache cache = (BinaryCache)BinaryConnection.getCachedConnection("cttcp=" + host, false);
            Assert.IsTrue(cache.shouldRun);
            BinaryConnection.shutdown();
            Assert.IsFalse(cache.shouldRun);
        }

        [Test]
        public void ControllerRefusalsAreDataErrors()
        {
            // Each refusal surfaces as a DataError. An unknown register carries the "Invalid
            // register number" message. A type that does not match the object gets INVALID_DATA:
            // an integer into the double table 36112, a float into the integer table 36113, or
            // integers read from the string table 36114.
            DataError e = Assert.Throws<DataError>(() => Udp.get1v(500, BinaryConnection.VARIANT_INTEGER, 0, 0));
            Assert.AreEqual("Invalid register number", e.Message);
            e = Assert.Throws<DataError>(() => Udp.put1v(36112, BinaryConnection.VARIANT_INTEGER, 0, 0, 1));
            Assert.AreEqual(DataError.INVALID_DATA, e.error);
            e = Assert.Throws<DataError>(() => Udp.putvector(36113, BinaryConnection.VARIANT_FLOAT, 0, 0, new object[] { 1f }));
            Assert.AreEqual(DataError.INVALID_DATA, e.error);
            e = Assert.Throws<DataError>(() => Udp.getvarray(36114, BinaryConnection.VARIANT_INTEGER));
            Assert.AreEqual(DataError.INVALID_DATA, e.error);
        }

        [Test]
        public void NoControllerListeningIsADataErrorWithinTheTimeout()
        {
            // Nothing listens on 127.0.0.2. UDP fails only at the first request because
            // getConnection itself succeeds, while TCP fails inside getConnection with
            // TCP_CONNECT_ERROR.
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Throws<DataError>(() => BinaryConnection.getConnection("127.0.0.2").get1(1));
            Assert.AreEqual(DataError.TCP_CONNECT_ERROR,
                Assert.Throws<DataError>(() => BinaryConnection.getConnection("cttcp=127.0.0.2")).error);
            // Both failures together must finish within three default timeouts plus one second, so
            // neither may hang.
            Assert.Less(watch.ElapsedMilliseconds, 3 * BinaryConnection.defaultTimeout + 1000);
        }
    }
}
