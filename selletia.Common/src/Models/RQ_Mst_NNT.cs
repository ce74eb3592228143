/*
 * Request type that adds an Mst_NNT record and a Rt_Cols_Mst_NNT string to WARQBase.
 */
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class RQ_Mst_NNT : WARQBase
    {
        public string Rt_Cols_Mst_NNT { get; set; }
        public Mst_NNT Mst_NNT { get; set; }
    }
}
