/*
 * Tests the ctdll= transport of BinaryConnection, first checking which host strings give a
 * connection. Values are then written through one connection and read back: 32-bit registers by
 * address, and typed cells by address and two indices. The last test checks that a cell index of
 * 64 gives a DataError, which carries both a code and a message.
 */
using NUnit.Framework;

namespace LorriRio.Tests
{
    /// <summary>The ctdll= transport, on the stand-in of the vendor's library (stubs/ctccom32v2).</summary>
    [TestFixture]
    public class DllTransportTests
    {
        /// <summary>
        /// Each use of this property calls getConnection again, so a test that reads through a
        /// second connection expects to see what the first one wrote.
        /// </summary>
        static BinaryConnection Dll { get { return BinaryConnection.getConnection("ctdll=U127.0.0.1"); } }

        [Test]
        public void HostStringsOpenALinkOrGiveNull()
        {
            // The letters S, N, U and T, with or without a number after a comma, each give a
            // connection of the same type.
            foreach (string host in new[] { "ctdll=S1,9600", "ctdll=S1", "ctdll=N5555", "ctdll=U127.0.0.1", "ctdll=T127.0.0.1" })
                Assert.AreEqual("BinaryDLL (CTCCOM32V2.DLL)", BinaryConnection.getConnection(host).ConnectionType, host);
            // An unknown letter, or text after the comma that is not a number, gives null instead
            // of throwing.
            Assert.IsNull(BinaryConnection.getConnection("ctdll=X1"));
            Assert.IsNull(BinaryConnection.getConnection("ctdll=S1,fast"));
        }

        [Test]
        public void RegistersWrittenAreReadBack()
        {
            BinaryConnection bc = Dll;
            bc.put1(300, 30);
            // Writing -1 stores its 32-bit pattern, so it reads back as uint.MaxValue
            // (0xFFFFFFFF).
            bc.put1(301, -1);
            Assert.AreEqual(30u, bc.get1(300));
            Assert.AreEqual(new object[] { 30u, uint.MaxValue }, bc.getN(new object[] { 300, 301 }));
            // Given three addresses and a count of 2, getNX returns only the first two values.
            Assert.AreEqual(new object[] { 30u, uint.MaxValue }, bc.getNX(new[] { 300, 301, 302 }, 2));
            // A connection opened with the T form sees the value written through the U form.
            Assert.AreEqual(30u, BinaryConnection.getConnection("ctdll=T127.0.0.1").get1(300));
        }

        [Test]
        public void CellsWrittenAreReadBackForEachType()
        {
            BinaryConnection bc = Dll;
            // Reading cell 36200 as a string before anything is written to it gives the empty
            // string.
            Assert.AreEqual("", bc.get1v(36200, BinaryConnection.VARIANT_STRING, 0, 0));
            bc.put1v(36200, BinaryConnection.VARIANT_INTEGER, 1, 2, -7);
            bc.put1v(36201, BinaryConnection.VARIANT_FLOAT, 0, 0, 1.25f);
            // Indices of 63 and 63 are accepted, while 64 in either position is out of range, as
            // the last test shows.
            bc.put1v(36202, BinaryConnection.VARIANT_DOUBLE, 63, 63, 2.5e-10);
            bc.put1v(36203, BinaryConnection.VARIANT_STRING, 2, 0, "hello");
            Assert.AreEqual(-7, bc.get1v(36200, BinaryConnection.VARIANT_INTEGER, 1, 2));
            Assert.AreEqual(1.25f, bc.get1v(36201, BinaryConnection.VARIANT_FLOAT, 0, 0));
            Assert.AreEqual(2.5e-10, bc.get1v(36202, BinaryConnection.VARIANT_DOUBLE, 63, 63));
            Assert.AreEqual("hello", bc.get1v(36203, BinaryConnection.VARIANT_STRING, 2, 0));
            bc.put1v(36204, BinaryConnection.VARIANT_UINTEGER, 0, 1, 7u);
            Assert.AreEqual(7u, bc.get1v(36204, BinaryConnection.VARIANT_UINTEGER, 0, 1));
            // Writing an integer as VARIANT_STRING is refused with BAD_DATA_RECEIVED, even though
            // the same call with a string succeeds.
            Assert.AreEqual(DataError.BAD_DATA_RECEIVED,
                Assert.Throws<DataError>(() => bc.put1v(36203, BinaryConnection.VARIANT_STRING, 0, 0, 5)).error);
        }

        [Test]
        public void AnIndexOutOfRangeIsADataError()
        {
            DataError e = Assert.Throws<DataError>(() => Dll.get1v(36200, BinaryConnection.VARIANT_INTEGER, 64, 0));
            Assert.AreEqual("Invalid data - value out of range", e.Message);
            // An index of 64 in the second position fails the same way as one in the first, with
            // the code INVALID_DATA_RANGE.
            e = Assert.Throws<DataError>(() => Dll.put1v(36200, BinaryConnection.VARIANT_INTEGER, 0, 64, 1));
            Assert.AreEqual(DataError.INVALID_DATA_RANGE, e.error);
        }
    }
}
