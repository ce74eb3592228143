/*
 * Request type that adds an Mst_OrgCKS record and a Rt_Cols_Mst_OrgCKS string to WARQBase.
 */
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class RQ_Mst_OrgCKS: WARQBase
    {
        public string Rt_Cols_Mst_OrgCKS { get; set; }
        public Mst_OrgCKS Mst_OrgCKS { get; set; }
    }
}
