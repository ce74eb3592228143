/*
 * Client for the gateway's "SignGate" API controller, used by ApiControllerBase.SignGate to log
 * in. WA_SQ_Sys_User_Login hands the request, a new TidHeader and the caller's base address to
 * PostData.
 */
using selletia.Common.Models;
using selletia.Utils;
using selletia.Common;

namespace selletia.ESign.Application.Services
{
    public class SignGateService : ClientServiceBase
        {

            public static SignGateService Instance
            {
                get { return GetInstance<SignGateService>(); }
            }
            public override string ApiControllerName
            {
                get { return "SignGate"; }
            }

            /// <summary>
            /// ApiControllerBase passes the master server address here, and then reads the
            /// connection Remark from the returned c_K_DT_Sys.
            /// </summary>
            public RT_MstSv_Sys_User WA_SQ_Sys_User_Login(RQ_MstSv_Sys_User objRQ_MstSv_Sys_User,string addressAPIs)
            {
                return PostData<RT_MstSv_Sys_User, RQ_MstSv_Sys_User>(this.ApiControllerName, "WA_SQ_Sys_User_Login", new TidHeader(), objRQ_MstSv_Sys_User, addressAPIs);
            }
        }

}
