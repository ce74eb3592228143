/*
 * Client for the gateway's "MstNNT" API controller. Instance delegates to GetInstance, and
 * WA_Mst_NNT_Get hands RQ_Mst_NNT, a new TidHeader and the caller's base address to PostData, then
 * returns the RT_Mst_NNT result.
 */
using selletia.Common.Models;
using selletia.Utils;
using selletia.Common;

namespace selletia.ESign.Application.Services
{
    public class Mst_NNTService : ClientServiceBase
        {

            public static Mst_NNTService Instance
            {
                get { return GetInstance<Mst_NNTService>(); }
            }
            public override string ApiControllerName
            {
                get { return "MstNNT"; }
            }

            /// <summary>
            /// The base address comes from the caller on every call, so one instance can reach
            /// different gateways.
            /// </summary>
            public RT_Mst_NNT WA_Mst_NNT_Get(RQ_Mst_NNT objRQ_Mst_NNT,string addressAPIs)
            {
                return PostData<RT_Mst_NNT, RQ_Mst_NNT>(this.ApiControllerName, "WA_Mst_NNT_Get", new TidHeader(), objRQ_Mst_NNT, addressAPIs);
            }
        }
}
