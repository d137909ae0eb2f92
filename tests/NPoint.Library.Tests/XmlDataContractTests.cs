/*
 * Checks that an XmlDataContract written by ToXDCString, which is an XML declaration with an xdc
 * element, loads back with the same session, parties, transaction and flags. VersionsMatch is
 * false on a contract built in code and true after loading one whose version text equals the
 * code's own.
 */
using Solneno.Util;
using Xunit;

namespace NPoint.Library.Tests
{
    public class XmlDataContractTests
    {
        [Fact]
        public void ToXDCStringThenLoadKeepsTheFieldsAndTheVersion()
        {
            XmlDataContract sent = new XmlDataContract("session-1", "A", "B", "T-1", "Order", true) { CertificateUserName = "user" };
            Assert.False(sent.VersionsMatch);

            string text = sent.ToXDCString();
            XmlDataContract received = XmlDataContract.Load(text);

            Assert.StartsWith("<?xml", text);
            Assert.Contains("<xdc>", text);
            Assert.Equal("session-1", received.Session);
            Assert.Equal("A", received.SenderID);
            Assert.Equal("B", received.RecieverID);
            Assert.Equal("T-1", received.TransactionID);
            Assert.Equal("Order", received.TransactionType);
            Assert.True(received.ConfigurationUpdate);
            Assert.Equal("user", received.CertificateUserName);
            Assert.True(received.VersionsMatch);
        }

        [Fact]
        public void VersionsMatchIsFalseForAnotherVersionAndLoadOfNothingIsNull()
        {
            // Prefixing "0." to the version text is enough to make the loaded version differ; Load
            // of an empty string gives null instead of throwing.
            string text = new XmlDataContract("s").ToXDCString().Replace("<xdcVersion>", "<xdcVersion>0.");

            Assert.False(XmlDataContract.Load(text).VersionsMatch);
            Assert.Null(XmlDataContract.Load(string.Empty));
        }
    }
}
