using System;
using NUnit.Framework;

namespace LorriRio
{
    [TestFixture]
    public class IPTest
    {

        /// <summary>
        /// Network tests that need a live controller at a fixed address. The timing values are
        /// computed but never asserted.
        /// </summary>
        [Test]
        public void testGetArray()
        {
            BinaryConnection bc = BinaryConnection.getConnection("192.168.1.81");
            DateTime t1 = DateTime.Now;
            object[,] array = bc.getvarray(36112, 16);
            DateTime t2 = DateTime.Now;
            TimeSpan t3 = t2 - t1;
            double ms = t3.TotalMilliseconds;
            // avg is the number of elements read, so ms ends up as the time per element.
            double avg = array.GetLength(0) * array.GetLength(1);
            ms /= avg;
        }

        [Test]
        public void testGetVector()
        {
            BinaryConnection bc = BinaryConnection.getConnection("192.168.1.81");
            DateTime t1 = DateTime.Now;
            // Reads 20 elements starting at index (0,0) and stepping x by 1.
            object[] vector = bc.getvector(36112, 16, 0, 0, 1, 0, 20);
            DateTime t2 = DateTime.Now;
            TimeSpan t3 = t2 - t1;
            double ms = t3.TotalMilliseconds;
            double avg = vector.GetLength(0);
            ms /= avg;
        }
        
        [Test]
        public void testCapture()
        {
            BinaryConnection bc = BinaryConnection.getConnection("192.168.1.81");
            double[] dt = bc.getCaptureDT();
            uint[] i0 = bc.getCaptureIO(0);
            uint[] i1 = bc.getCaptureIO(1);
            uint[] i2 = bc.getCaptureIO(2);
            uint[] i3 = bc.getCaptureIO(3);
        }

        [Test]
        public void testCaptureSettings()
        {
            BinaryConnection bc = BinaryConnection.getConnection("192.168.1.81");
            CaptureSettings cs = bc.getCaptureSettings();
        }

        [Test]
        public void testSymbolTableAccess()
        {
            BinaryConnection bc = BinaryConnection.getConnection("192.168.1.81");
            // With i fixed at 1, this loop only fetches symbol 0.
            for (int i = 1, n = 0; n < i; n++)
            {
                 Symbol sym = bc.getSymbol(n);
            }
        }

        [Test]
        public void testDiscovery()
        {
            BinaryConnection.discoverControllers();
        }
    }
}
