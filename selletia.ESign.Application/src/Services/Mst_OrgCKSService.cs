/*
 * Client for the gateway's "MstOrgCKS" API controller. Instance delegates to GetInstance, and
 * WA_Mst_OrgCKS_Get hands RQ_Mst_OrgCKS, a new TidHeader and the caller's base address to
 * PostData, then returns RT_Mst_OrgCKS.
 */
using selletia.Common.Models;
using selletia.Utils;
using selletia.Common;

using selletia.ESign.Application;
using selletia.ESign.Application.Models;

namespace selletia.ESign.Application.Services
{
    public class Mst_OrgCKSService : ClientServiceBase
    {

        public static Mst_OrgCKSService Instance
        {
            get { return GetInstance<Mst_OrgCKSService>(); }
        }
        public override string ApiControllerName
        {
            get { return "MstOrgCKS"; }
        }

        /// <summary>
        /// The action name passed to PostData matches the method name, as in the other service
        /// clients.
        /// </summary>
        public RT_Mst_OrgCKS WA_Mst_OrgCKS_Get(RQ_Mst_OrgCKS objRQ_Mst_OrgCKS, string addressAPIs)
        {
            return PostData<RT_Mst_OrgCKS, RQ_Mst_OrgCKS>(this.ApiControllerName, "WA_Mst_OrgCKS_Get", new TidHeader(), objRQ_Mst_OrgCKS, addressAPIs);
        }
    }
}
