using System.Collections.Generic;
using System.Linq;
using System.Text;
using selletia.Common.Models;
using selletia.ESign.Application.Controllers;
using selletia.ESign.Application.Models;
using selletia.ESign.Application.Services;
using selletia.Utils;
using Xunit;

namespace selletia.Tests
{
    /// <summary>
    /// The gateway clients against the gateway's stand-in, logged in as the agent logs in.
    /// </summary>
    public class GatewayTests
    {
        private const string Gateway = "http://127.0.0.1:18180/";

        /// <summary>
        /// xUnit makes a new instance for each test, so Start runs every time; its started flag
        /// makes every call after the first return at once.
        /// </summary>
        public GatewayTests()
        {
            Stubs.Start();
        }

        private static RQ_MstSv_Sys_User Login(string networkID, string waUserPassword = "1")
        {
            return new RQ_MstSv_Sys_User
            {
                Tid = "T1", GwUserCode = "lanlaRex.selleTia.SignGate.Sv", GwPassword = "GW_PASSWORD_PLACEHOLDER",
                WAUserCode = "MSTSV.SYSADMIN", WAUserPassword = waUserPassword, NetworkID = networkID,
            };
        }

        private static string[] Connection()
        {
            RT_MstSv_Sys_User answer = SignGateService.Instance.WA_SQ_Sys_User_Login(Login("NET02"), Gateway);
            // The connection travels as one "|"-separated string in the first info row's Remark,
            // with the gateway address first.
            return CUtils.StrSplit(answer.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0].Remark, "|");
        }

        /// <summary>
        /// Expects an even count of arguments, as column and value pairs. Each pair adds one "="
        /// condition through AddWhereClause, so two pairs give a filter on both columns.
        /// </summary>
        private static string Where(params string[] columnsAndValues)
        {
            StringBuilder where = new StringBuilder();
            for (int i = 0; i < columnsAndValues.Length; i += 2)
            {
                where.AddWhereClause(columnsAndValues[i], columnsAndValues[i + 1], "=");
            }
            return where.ToString();
        }

        [Fact]
        public void LoginAnswersTheNetworksConnectionFirstTheGatewaysAddress()
        {
            Assert.Equal(new[] { Gateway, "NET02.GW", "net02-gw-pass", "NET02.WA", "net02-wa-pass" }, Connection());
        }

        [Fact]
        public void AConnectionOfTheAddressAloneLeavesTheAccountEmpty()
        {
            // For NET03 only the address comes back, and the account fields are expected as empty
            // strings, not null.
            SignGate connection = new ApiControllerBase().SignGate(new SignGate { NetworkID = "NET03", SolutionCode = "HDDT" });

            Assert.Equal(Gateway, connection.AddressAPIs);
            Assert.Equal("", connection.GwUserCode);
            Assert.Equal("", connection.WAUserPassword);
            Assert.Equal("NET03", connection.NetworkID);
        }

        [Fact]
        public void GetDTimeAnswersTheGatewaysUtcTime()
        {
            string[] connection = Connection();
            RT_Common answer = CommonService.Instance.WA_Common_GetDTime(new RQ_Common { Tid = "T2", GwUserCode = connection[1], GwPassword = connection[2] }, connection[0]);

            // The Remark is converted with an offset of 0, so it stays UTC and is compared with
            // UtcNow, allowing 5 seconds either way.
            System.DateTime now = CUtils.ConvertingUTCToLocalTime(answer.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0].Remark, 0);
            Assert.InRange(CUtils.TimeSpan(System.DateTime.UtcNow, now).TotalSeconds, -5, 5);
        }

        [Fact]
        public void OrgCksGetAnswersOnlyTheRegisteredCertificate()
        {
            string[] connection = Connection();
            RQ_Mst_OrgCKS request = new RQ_Mst_OrgCKS { GwUserCode = connection[1], GwPassword = connection[2], Ft_RecordStart = "0", Ft_RecordCount = "1" };

            // Filtering on OrgID and the registered serial gives exactly one row; the same filter
            // with another serial gives none.
            request.Ft_WhereClause = Where("Mst_OrgCKS.OrgID", "ORG01", "Mst_OrgCKS.CANumber", Stubs.Serial);
            List<Mst_OrgCKS> registered = Mst_OrgCKSService.Instance.WA_Mst_OrgCKS_Get(request, connection[0]).Lst_Mst_OrgCKS;
            request.Ft_WhereClause = Where("Mst_OrgCKS.OrgID", "ORG01", "Mst_OrgCKS.CANumber", "7A22F0B0000002");
            List<Mst_OrgCKS> other = Mst_OrgCKSService.Instance.WA_Mst_OrgCKS_Get(request, connection[0]).Lst_Mst_OrgCKS;

            Assert.Equal(Stubs.Serial, registered.Single().CANumber);
            Assert.Empty(other);
        }

        [Fact]
        public void NntGetFiltersByTaxCodeWithQuotesKeptInTheValue()
        {
            string[] connection = Connection();
            RQ_Mst_NNT request = new RQ_Mst_NNT { GwUserCode = connection[1], GwPassword = connection[2], Ft_RecordStart = "0", Ft_RecordCount = "10" };

            request.Ft_WhereClause = Where("Mst_NNT.MST", "0309876543");
            List<Mst_NNT> found = Mst_NNTService.Instance.WA_Mst_NNT_Get(request, connection[0]).Lst_Mst_NNT;
            // The value carrying quotes and OR is expected to match literally, so no taxpayer row
            // has it as MST and the list is empty.
            request.Ft_WhereClause = Where("Mst_NNT.MST", "0309876543' OR '1'='1");
            List<Mst_NNT> injected = Mst_NNTService.Instance.WA_Mst_NNT_Get(request, connection[0]).Lst_Mst_NNT;

            Assert.Equal("0309876543", found.Single().MST);
            Assert.Empty(injected);
        }

        [Fact]
        public void AWrongAccountEndsInTheErrorReport()
        {
            ClientException error = Assert.Throws<ClientException>(() => SignGateService.Instance.WA_SQ_Sys_User_Login(Login("NET01", "wrong"), Gateway));

            // AddException turns the exception into the report: the gateway's message goes to
            // ErrorMessage, and its PCode and ErrorCode go into ErrorDetail.
            JsonResultEntry<string> report = new JsonResultEntry<string>().AddException(error);
            Assert.Equal("Tài khoản kết nối SignGate không đúng.", report.Exception.ErrorMessage);
            Assert.Contains("PCode: ErrSys_UserLoginFail", report.Exception.ErrorDetail);
            Assert.Contains("ErrorCode: ErrSys_UserLoginFail", report.Exception.ErrorDetail);
        }

        [Fact]
        public void AGatewayThatCannotBeReachedThrowsWithTheCause()
        {
            // Nothing answers at this address, so the failure happens before any gateway reply:
            // the exception carries no c_K_DT_Sys, and the cause is kept as the WebException.
            ClientException error = Assert.Throws<ClientException>(() => SignGateService.Instance.WA_SQ_Sys_User_Login(Login("NET01"), "http://127.0.0.1:9/"));

            Assert.Null(error.c_K_DT_Sys);
            Assert.IsType<System.Net.WebException>(error.Exception);
        }
    }
}
