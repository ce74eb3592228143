/*
 * Logs the configured agent account into the gateway's master server through SignGateService and
 * turns the Remark of the first info entry in the reply into connection settings for a further
 * gateway. The instance fields hold the gateway credentials and paging values copied into the
 * login request. Transaction ids come from the local clock plus a counter kept per controller
 * instance. SignGate needs a model carrying NetworkID and SolutionCode, which it copies into both
 * the request and the result.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

using selletia.Common.Models;
using System.Web.Script;
using selletia.Utils;
using selletia.ESign.Application.Services;
using selletia.ESign.Application.Filters;

namespace selletia.ESign.Application.Controllers
{
    [CustomErrorHandler]
    public class ApiControllerBase : ApiController
    {
        /// <summary>
        /// The agent's web-access account at the gateway, from the exe's config (appSettings).
        /// </summary>
        private static readonly string WAUserCode = ConfigurationManager.AppSettings["WAUserCode"];
        private static readonly string WAUserPassword = ConfigurationManager.AppSettings["WAUserPassword"];

        /// <summary>
        /// Builds an id as the local time in yyyyMMdd.HHmmss.ffffff form, a dot, then the counter.
        /// The counter starts at 0 for each new controller instance, so it only separates calls
        /// made within one instance; ids from different instances differ only by their timestamp.
        /// </summary>
        public string GetNextTId()
        {
            string tDate = System.DateTime.Now.ToString("yyyyMMdd.HHmmss.ffffff").Trim();
            return string.Format("{0}.{1}", tDate, inext++);
        }

        /// <summary>
        /// Thuoc tinh GwUserCode
        /// </summary>
        public String GwUserCode = "lanlaRex.selleTia.SignGate.Sv";

        /// <summary>
        /// Thuoc tinh GwPassword
        /// </summary>
        public String GwPassword = "GW_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Thuoc tinh FuncType
        /// </summary>
        public String FuncType = "";

        /// <summary>
        /// Thuoc tinh Ft_RecordStart
        /// </summary>
        public String Ft_RecordStart = "0";

        /// <summary>
        /// Thuoc tinh Ft_RecordCount
        /// </summary>
        public String Ft_RecordCount = "123456000";

        /// <summary>
        /// Thuoc tinh Ft_WhereClause
        /// </summary>
        public String Ft_WhereClause = "";

        /// <summary>
        /// Xac dinh IP Address of iSignGate Master Server; the exe's config (appSettings) can point it elsewhere
        /// </summary>
        public string AddressMasterServerAPIsBase = ConfigurationManager.AppSettings["AddressMasterServerAPIsBase"] ?? "https://signgate.example/Real.SignGate.V10.WA/";

        /// <summary>
        /// Read before it is incremented, so the first id of an instance ends in ".0", the next in
        /// ".1".
        /// </summary>
        private int inext = 0;

        /// <summary>
        /// Contructor
        /// </summary>
        public ApiControllerBase()
        {

        }

        /// <summary>
        /// Returns a SignGate with default fields when the reply has no c_K_DT_Sys, no info entries
        /// or an empty Remark. A null model throws when NetworkID is read for the request.
        /// </summary>
        public SignGate SignGate(SignGate model)
        {
            SignGate objSignGate = new SignGate();

            RQ_MstSv_Sys_User objRQ_MstSv_Sys_User = new RQ_MstSv_Sys_User();
            objRQ_MstSv_Sys_User.Tid = GetNextTId();
            objRQ_MstSv_Sys_User.GwUserCode = GwUserCode;
            objRQ_MstSv_Sys_User.GwPassword = GwPassword;
            objRQ_MstSv_Sys_User.WAUserCode = WAUserCode;
            objRQ_MstSv_Sys_User.WAUserPassword = WAUserPassword;
            objRQ_MstSv_Sys_User.TokenID = "TOKENID.LANLAREX";
            objRQ_MstSv_Sys_User.NetworkID = CUtils.StrValue(model.NetworkID);
            objRQ_MstSv_Sys_User.SolutionCode = CUtils.StrValue(model.SolutionCode);
       
            objRQ_MstSv_Sys_User.Ft_RecordStart = Ft_RecordStart;
            objRQ_MstSv_Sys_User.Ft_RecordCount = Ft_RecordCount;
            // The filter clause and function type are fixed for the login request rather than
            // taken from the FuncType and Ft_WhereClause fields.
            objRQ_MstSv_Sys_User.Ft_WhereClause = "";
            objRQ_MstSv_Sys_User.FuncType = null;

            // The login always goes to AddressMasterServerAPIsBase; the gateway address read from
            // Remark below is only returned, not called here.
            RT_MstSv_Sys_User objRT_MstSv_Sys_User = SignGateService.Instance.WA_SQ_Sys_User_Login(objRQ_MstSv_Sys_User, AddressMasterServerAPIsBase);

            if (objRT_MstSv_Sys_User.c_K_DT_Sys != null)
            {
                if (objRT_MstSv_Sys_User.c_K_DT_Sys.Lst_c_K_DT_SysInfo != null && objRT_MstSv_Sys_User.c_K_DT_Sys.Lst_c_K_DT_SysInfo.Count > 0)
                {
                    c_K_DT_SysInfo objRemark = objRT_MstSv_Sys_User.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0];

                    //Bo sung Remark luu chuoi Ket noi WA
                    if (!CUtils.IsNullOrEmpty(objRemark.Remark))
                    {
                        string sConnString = CUtils.StrValue(objRemark.Remark);
                        if (!CUtils.IsNullOrEmpty(sConnString))
                        {
                            // Remark is read as pipe-separated parts in a fixed order: address,
                            // gateway user, gateway password, WA user, WA password. For "a|b|c",
                            // AddressAPIs is a, GwUserCode b, GwPassword c, and the two WA values
                            // come from the padded slots. Parts after the fifth are ignored.
                            string[] aryConn = CUtils.StrSplit(sConnString, new string[] { "|" });
                            if (aryConn != null && aryConn.Length > 0)
                            {
                                // Parts that the Remark leaves out stay empty.
                                Array.Resize(ref aryConn, Math.Max(aryConn.Length, 5));
                                objSignGate.AddressAPIs = CUtils.StrValue(aryConn[0]);

                                objSignGate.GwUserCode = CUtils.StrValue(aryConn[1]);
                                objSignGate.GwPassword = CUtils.StrValue(aryConn[2]);
                                objSignGate.WAUserCode = CUtils.StrValue(aryConn[3]);
                                objSignGate.WAUserPassword = CUtils.StrValue(aryConn[4]);

                                // NetworkID and SolutionCode are only set on the result when a
                                // Remark was parsed, so the empty-result cases leave them unset
                                // too.
                                objSignGate.NetworkID = CUtils.StrValue(model.NetworkID);
                                objSignGate.SolutionCode = CUtils.StrValue(model.SolutionCode);
                            }
                        }
                    }

                }
            }

            return objSignGate;
        }
    }
}
