/*
 * Posts signing requests to the running agent's service and verifies the XML it sends back.
 * Request wraps a sample file as base64 with fixed network and organisation fields. CheckSigned
 * decodes the answer, finds the signature at an XPath and verifies it against the current user's
 * certificate with serial Stubs.Serial. The cases cover tax declarations, tax authority messages,
 * invoice messages per TDiep code, interactive certificate choice and two error answers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace selletia.Tests
{
    [Collection("Agent")]
    public class XmlSigningTests
    {
        private readonly AgentRun agent;

        public XmlSigningTests(AgentFixture fixture)
        {
            agent = fixture.Agent;
        }

        /// <summary>
        /// CertSerial defaults to the installed test certificate, and the UtcOffset of 7 is what
        /// the invoice test expects in SigningTime.
        /// </summary>
        private static object Request(string solutionCode, string sample, string certSerial = Stubs.Serial, string tDiepCode = null)
        {
            string data = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Stubs.Bin, "Samples", sample)));
            return new { NetworkID = "NET01", OrgID = "ORG01", SolutionCode = solutionCode, TDiepCode = tDiepCode, UtcOffset = "7", CertSerial = certSerial, Type = "0", Data = data, FileName = sample };
        }

        /// <summary>
        /// The signed document, after checking that the answer succeeded and that the signature at
        /// signaturePath is valid for the test certificate.
        /// </summary>
        private static XmlDocument CheckSigned(JObject answer, string signaturePath, XmlNamespaceManager names = null)
        {
            Assert.True((bool)answer["Success"], answer.ToString());
            // Whitespace is kept because reformatting the document would change the digested
            // content and fail the check.
            XmlDocument signed = new XmlDocument { PreserveWhitespace = true };
            signed.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)answer["Data"]["Data"])));
            // Without a manager an empty one is used, which suits paths that use local-name() or
            // no prefixes.
            XmlElement signature = (XmlElement)signed.SelectSingleNode(signaturePath, names ?? new XmlNamespaceManager(signed.NameTable));
            Assert.NotNull(signature);
            SignedXml signedXml = new SignedXml(signed);
            signedXml.LoadXml(signature);
            // True checks only the signature value against the certificate's key, not its chain.
            Assert.True(signedXml.CheckSignature(TestCertificate(), true));
            return signed;
        }

        public static X509Certificate2 TestCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // found[0] throws when the certificate is not installed for the current user, so every
            // signing test fails early.
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySerialNumber, Stubs.Serial, false);
            store.Close();
            return found[0];
        }

        [Fact]
        public void TaxDeclarationIsSignedInCKyDTu()
        {
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", Request("KKT", "kkt.xml"));

            XmlDocument signed = new XmlDocument();
            XmlNamespaceManager names = new XmlNamespaceManager(signed.NameTable);
            names.AddNamespace("t", "http://kekhaithue.gdt.gov.vn/TKhaiThue");
            names.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            CheckSigned(answer, "/t:HSoThueDTu/t:CKyDTu/ds:Signature", names);
            Assert.Equal(Stubs.Serial, (string)answer["Data"]["CertSerial"]);
        }

        [Fact]
        public void TaxAuthorityMessageIsSignedUnderSecurity()
        {
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData_SignHDDT", Request("KKT_TCT", "kkt_tct.xml"));

            CheckSigned(answer, "/DATA/SECURITY/*[local-name()='Signature']");
        }

        /// <summary>
        /// Each TDiep code pairs a sample with the element whose DSCKS child should hold the
        /// signature, for example code 200 signs as NBan under HDon.
        /// </summary>
        [Theory]
        [InlineData("100", "tdiep100.xml", "/TDiep/DLieu/TKhai/DSCKS/NNT")]
        [InlineData("200", "tdiep200.xml", "/TDiep/DLieu/HDon/DSCKS/NBan")]
        [InlineData("300_C", "tdiep300.xml", "/TDiep/DLieu/TBao/DSCKS/NNT")]
        [InlineData("400", "tdiep400.xml", "/TDiep/DLieu/BTHDLieu/DSCKS/NNT")]
        public void InvoiceMessagesAreSignedAtTheGatewaysTime(string tDiepCode, string sample, string signerPath)
        {
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", Request("HDDT", sample, tDiepCode: tDiepCode));

            XmlDocument signed = CheckSigned(answer, signerPath + "/*[local-name()='Signature']");
            string signingTime = signed.SelectSingleNode("//*[local-name()='SigningTime']").InnerText;
            // SigningTime must be the gateway's local time, UTC plus 7; with UtcNow at 03:00 the
            // accepted range is 09:58 to 10:02.
            DateTime expected = DateTime.UtcNow.AddHours(7);
            Assert.InRange(DateTime.ParseExact(signingTime, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), expected.AddMinutes(-2), expected.AddMinutes(2));
        }

        [Fact]
        public void WithoutCertSerialTheUserPicksTheCertificate()
        {
            // An empty CertSerial makes the agent ask for a certificate, and
            // PostPickingCertificate picks Stubs.CertName.
            JObject answer = agent.PostPickingCertificate("SignData_SignHDDT", Request("HDDT", "tdiep200.xml", certSerial: "", tDiepCode: "200"), Stubs.CertName);

            CheckSigned(answer, "/TDiep/DLieu/HDon/DSCKS/NBan/*[local-name()='Signature']");
        }

        [Fact]
        public void AnUnknownCertSerialIsRefused()
        {
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", Request("KKT", "kkt.xml", certSerial: "0BADC0FFEE"));

            Assert.False((bool)answer["Success"]);
            // The exact message text is compared, so rewording it in the agent breaks this test.
            Assert.Equal("Agent - Chữ ký số không tồn tại.", (string)answer["Exception"]["ErrorMessage"]);
        }

        [Fact]
        public void ADocumentWithoutThePartToSignAnswersTheError()
        {
            // A TDiep 100 message whose data is not in TDiep/DLieu/TKhai/DLTKhai.
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", Request("HDDT", "tdiep300.xml", tDiepCode: "100"));

            Assert.False((bool)answer["Success"]);
            // Only the start of the runtime's NullReferenceException text is checked, which
            // assumes an English runtime culture.
            Assert.Contains("Object reference not set", (string)answer["Exception"]["ErrorMessage"]);
        }
    }
}
