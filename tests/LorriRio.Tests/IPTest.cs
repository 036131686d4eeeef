/*
 * NUnit tests that each open a connection with BinaryConnection.getConnection(host) and check
 * known values. They cover register 36112 read as an array and as a vector, the capture time and
 * I/O data, capture slot settings, the first symbol-table entry, and controller discovery.
 */
using System;
using NUnit.Framework;

namespace LorriRio
{
    [TestFixture]
    public class IPTest
    {
        // The controller to talk to: LORRIRIO_HOST, or the stand-in on this machine when unset.
        internal static readonly string host = Environment.GetEnvironmentVariable("LORRIRIO_HOST") ?? "127.0.0.1";

        /// <summary>
        /// Network tests against the controller at host; they assert the values of its data file
        /// (stubs/Controller/controller.txt).
        /// </summary>
        [Test]
        public void testGetArray()
        {
            BinaryConnection bc = BinaryConnection.getConnection(host);
            DateTime t1 = DateTime.Now;
            object[,] array = bc.getvarray(36112, 16);
            DateTime t2 = DateTime.Now;
            TimeSpan t3 = t2 - t1;
            double ms = t3.TotalMilliseconds;
            double avg = array.GetLength(0) * array.GetLength(1);
            ms /= avg;
            // Expects 20 rows by 2 columns, with column 1 holding 0.5 in row 0 and 19.5 in row 19.
            Assert.AreEqual(new[] { 20, 2 }, new[] { array.GetLength(0), array.GetLength(1) });
            Assert.AreEqual(0.5, array[0, 1]);
            Assert.AreEqual(19.5, array[19, 1]);
        }

        [Test]
        public void testGetVector()
        {
            BinaryConnection bc = BinaryConnection.getConnection(host);
            DateTime t1 = DateTime.Now;
            // Reads 20 values from position 0,0, stepping the first index by 1 and the second by
            // 0. Entry k must equal k as a double.
            object[] vector = bc.getvector(36112, 16, 0, 0, 1, 0, 20);
            DateTime t2 = DateTime.Now;
            TimeSpan t3 = t2 - t1;
            double ms = t3.TotalMilliseconds;
            double avg = vector.GetLength(0);
            ms /= avg;
            for (int row = 0; row < 20; row++)
                Assert.AreEqual((double)row, vector[row]);
        }
        
        [Test]
        public void testCapture()
        {
            BinaryConnection bc = BinaryConnection.getConnection(host);
            double[] dt = bc.getCaptureDT();
            uint[] i0 = bc.getCaptureIO(0);
            uint[] i1 = bc.getCaptureIO(1);
            uint[] i2 = bc.getCaptureIO(2);
            uint[] i3 = bc.getCaptureIO(3);
            // Expects 500 time entries, and the first four must be 0.001, 0.001, 0.002 and 0.001.
            Assert.AreEqual(500, dt.Length);
            Assert.AreEqual(new double[] { 0.001, 0.001, 0.002, 0.001 }, new[] { dt[0], dt[1], dt[2], dt[3] });
            Assert.AreEqual(new uint[] { 1, 3, 7, 15 }, new[] { i0[0], i0[1], i0[2], i0[3] });
            Assert.AreEqual(new uint[] { 255, 0, 255 }, new[] { i3[0], i3[1], i3[2] });
        }

        [Test]
        public void testCaptureSettings()
        {
            BinaryConnection bc = BinaryConnection.getConnection(host);
            CaptureSettings cs = bc.getCaptureSettings();
            // Slots 0 and 1 hold registers 36112 and 36113 with type 1 (CAPTURE_REG). Slot 7 holds
            // -1, the CAPTURE_NONE value, in both arrays.
            Assert.AreEqual(new[] { 36112, 36113, -1 }, new[] { cs.RegisterOrObjectNumber[0], cs.RegisterOrObjectNumber[1], cs.RegisterOrObjectNumber[7] });
            Assert.AreEqual(new[] { 1, 1, -1 }, new[] { cs.CaptureType[0], cs.CaptureType[1], cs.CaptureType[7] });
        }

        [Test]
        public void testSymbolTableAccess()
        {
            BinaryConnection bc = BinaryConnection.getConnection(host);
            // With i fixed at 1 the loop runs once, for symbol 0.
            for (int i = 1, n = 0; n < i; n++)
            {
                 Symbol sym = bc.getSymbol(n);
                 Assert.AreEqual("Positions", sym.Name);
                 Assert.AreEqual(36112, sym.RegisterOrObjectNumber);
                 Assert.IsTrue(sym.IsRegister);
                 Assert.AreEqual(BinaryConnection.VARIANT_DOUBLE, sym.VariantType);
            }
        }

        [Test]
        public void testDiscovery()
        {
            // Discovery is pointed at host, so the only controller expected back is that same
            // address.
            BinaryConnection.discoveryAddress = host;
            Assert.AreEqual(new[] { host }, BinaryConnection.discoverControllers());
        }
    }
}
