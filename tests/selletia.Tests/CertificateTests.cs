using Newtonsoft.Json.Linq;
using Xunit;

namespace selletia.Tests
{
    [Collection("Agent")]
    public class CertificateTests
    {
        private readonly AgentRun agent;

        public CertificateTests(AgentFixture fixture)
        {
            agent = fixture.Agent;
        }

        /// <summary>
        /// Builds the request as an anonymous object that is serialized to JSON. The defaults are
        /// the certificate's own tax code, organization ORG01, network NET01 and a UTC offset of 7
        /// hours, so a default call is expected to pass every check, and the named arguments let a
        /// test vary a single field.
        /// </summary>
        private static object Info(string mst = Stubs.Mst, string orgID = "ORG01", double utcOffset = 7)
        {
            return new { NetworkID = "NET01", OrgID = orgID, SolutionCode = "HDDT", MST = mst, UtcOffset = utcOffset };
        }

        [Fact]
        public void GetCertificateInfoReadsThePickedCertificate()
        {
            JObject answer = agent.PostPickingCertificate("GetCertificateInfo", Info(), Stubs.CertName);

            Assert.True((bool)answer["Success"], answer.ToString());
            JToken data = answer["Data"];
            Assert.Equal(Stubs.Serial, (string)data["SerialNumber"]);
            // NotAfter comes back as text in the form yyyy-MM-dd HH:mm:ss and is checked by its
            // shape alone, not by its value.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)data["NotAfter"]);
            // Issuer and Subject are each compared with a whole expected object, so an attribute
            // the agent adds or drops fails the test.
            Assert.Equal(new JObject { ["CN"] = "Selletia Test CA", ["O"] = "Selletia Test CA Org", ["C"] = "VN" }, data["Issuer"]);
            Assert.Equal(new JObject { ["C"] = "VN", ["CN"] = Stubs.CertName, ["MST"] = Stubs.Mst, ["L"] = "Ha Noi" }, data["Subject"]);
        }

        [Fact]
        public void CheckCertificateInfoAcceptsACertificateRegisteredForTheOrganization()
        {
            JObject answer = agent.PostPickingCertificate("CheckCertificateInfo", Info(), Stubs.CertName);

            Assert.True((bool)answer["Success"], answer.ToString());
            Assert.Equal(Stubs.Serial, (string)answer["Data"]["SerialNumber"]);
            Assert.Equal("VN", (string)answer["Data"]["Subject"]["C"]);
            Assert.Equal(Stubs.CertName, (string)answer["Data"]["Subject"]["CN"]);
        }

        [Fact]
        public void CheckCertificateInfoSearchAnswersTheCertificatesTaxCode()
        {
            // The search variant sends no OrgID or MST and is expected to answer the tax code read
            // from the picked certificate.
            JObject answer = agent.PostPickingCertificate("CheckCertificateInfoSearch", new { NetworkID = "NET01", SolutionCode = "HDDT" }, Stubs.CertName);

            Assert.True((bool)answer["Success"], answer.ToString());
            Assert.Equal(Stubs.Mst, (string)answer["Data"]["MST"]);
        }

        [Fact]
        public void ACertificateOfAnotherTaxCodeIsRefused()
        {
            // The request's MST differs from the tax code in the certificate's subject, so the
            // agent answers failure with its tax-code mismatch message instead of certificate
            // data.
            JObject answer = agent.PostPickingCertificate("GetCertificateInfo", Info(mst: "0309876543"), Stubs.CertName);

            Assert.False((bool)answer["Success"]);
            Assert.Equal("Agent - MST trong chứng thư số không trùng với MST của đơn vị.", (string)answer["Exception"]["ErrorMessage"]);
        }

        [Fact]
        public void ACertificateNotRegisteredForTheOrganizationIsRefused()
        {
            // ORG02 has no registration for this certificate's serial, so the registration check
            // fails.
            JObject answer = agent.PostPickingCertificate("CheckCertificateInfo", Info(orgID: "ORG02"), Stubs.CertName);

            Assert.False((bool)answer["Success"]);
            Assert.Equal("Agent - Chữ ký số chưa được đăng ký.", (string)answer["Exception"]["ErrorMessage"]);
        }

        [Fact]
        public void ACertificatePastItsEndAtTheGatewaysTimeIsRefused()
        {
            // 400 days ahead of the gateway's UTC time, past the test certificate's year.
            JObject answer = agent.PostPickingCertificate("GetCertificateInfo", Info(utcOffset: 24 * 400), Stubs.CertName);

            Assert.False((bool)answer["Success"]);
            Assert.Equal("Agent - Chữ ký số hết hiệu lực.", (string)answer["Exception"]["ErrorMessage"]);
        }

        [Fact]
        public void CancelInTheDialogAnswersThatNoCertificateWasPicked()
        {
            // A null name cancels the picker instead of choosing a certificate, which the agent
            // reports as no certificate picked.
            JObject answer = agent.PostPickingCertificate("CheckCertificateInfo", Info(), null);

            Assert.False((bool)answer["Success"]);
            Assert.Equal("Agent - Người dùng chưa chọn chữ ký số (cert is null).", (string)answer["Exception"]["ErrorMessage"]);
        }

        [Fact]
        public void ARequiredFieldLeftEmptyIsRefusedBeforeTheGatewayIsAsked()
        {
            // Posted directly because no picker is expected to open: the empty OrgID fails the
            // agent's own field check, which answers with the generic processing-error message.
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "CheckCertificateInfo", Info(orgID: ""));

            Assert.False((bool)answer["Success"]);
            Assert.Equal("Agent - Có lỗi xảy ra trong quá trình xử lý.", (string)answer["Exception"]["ErrorMessage"]);
        }

        [Fact]
        public void AGatewayErrorIsReportedWithItsCodes()
        {
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "GetCertificateInfo", new { NetworkID = "NET99", OrgID = "ORG01", SolutionCode = "HDDT", MST = Stubs.Mst });

            Assert.False((bool)answer["Success"]);
            Assert.Equal("Không tìm thấy mạng (NetworkID) trên SignGate.", (string)answer["Exception"]["ErrorMessage"]);
            Assert.Contains("PCode: ErrSys_NetworkNotFound", (string)answer["Exception"]["ErrorDetail"]);
        }
    }
}
