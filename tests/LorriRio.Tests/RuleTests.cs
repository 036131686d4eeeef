/*
 * Checks two rules that need no controller. DataError builds its Message from its error code and
 * falls back to "Unknown error (n)". BinaryConnection's conversion helpers throw DataError with
 * INVALID_REG or INVALID_DATA for null, non-numeric or out-of-range input.
 */
using LorriRio;
using NUnit.Framework;

namespace LorriRio.Tests
{
    [TestFixture]
    public class RuleTests
    {
        [Test]
        public void DataErrorMessageFollowsItsCode()
        {
            Assert.AreEqual("Invalid register number", new DataError(DataError.INVALID_REG).Message);
            Assert.AreEqual("Controller reported file not found", new DataError(DataError.FILE_NOT_FOUND).Message);
            Assert.AreEqual("Timed out on socket receive data", new DataError(DataError.SOCKET_RX_TIMEOUT).Message);
            Assert.AreEqual("Unknown error (8)", new DataError(8).Message);
            // The parameterless constructor behaves like code 0, which has no message of its own.
            Assert.AreEqual("Unknown error (0)", new DataError().Message);
        }

        [Test]
        public void RegisterNumbersAndValuesOutsideTheirRangeAreDataErrors()
        {
            Assert.AreEqual(36112, BinaryConnection._ConvertToRegisterNumber("36112"));
            // Both 70000 and -1 are rejected as register numbers, while the string "36112"
            // converts.
            foreach (object bad in new object[] { null, 70000, -1, "ten" })
                Assert.AreEqual(DataError.INVALID_REG,
                    Assert.Throws<DataError>(() => BinaryConnection._ConvertToRegisterNumber(bad)).error);

            // A whole-valued double such as -5.0 converts to -5, but 5000000000 is rejected.
            Assert.AreEqual(-5, BinaryConnection._ConvertToValue(-5.0));
            foreach (object bad in new object[] { null, 5000000000L, "ten" })
                Assert.AreEqual(DataError.INVALID_DATA,
                    Assert.Throws<DataError>(() => BinaryConnection._ConvertToValue(bad)).error);
        }
    }
}
