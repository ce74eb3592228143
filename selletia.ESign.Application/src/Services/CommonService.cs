/*
 * Client for the gateway's "Common" API controller. Instance delegates to GetInstance, and
 * WA_Common_GetDTime hands RQ_Common, a new TidHeader and the caller's base address to PostData,
 * then returns the RT_Common result.
 */
using selletia.Common.Models;
using selletia.Utils;
using selletia.Common;

namespace selletia.ESign.Application.Services
{
    public class CommonService : ClientServiceBase
    {

        public static CommonService Instance
        {
            get { return GetInstance<CommonService>(); }
        }
        public override string ApiControllerName
            {
                get { return "Common"; }
            }

        public RT_Common WA_Common_GetDTime(RQ_Common objRQ_Common ,string addressAPIs)
            {
                return PostData<RT_Common, RQ_Common>(this.ApiControllerName, "WA_Common_GetDTime", new TidHeader(), objRQ_Common,addressAPIs);
            }
    }
}
