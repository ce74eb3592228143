/*
 * Request type that adds an MstSv_Sys_User record and a Rt_Cols_MstSv_Sys_User string to WARQBase.
 */
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class RQ_MstSv_Sys_User : WARQBase
    {
        public string Rt_Cols_MstSv_Sys_User { get; set; }
        public MstSv_Sys_User MstSv_Sys_User { get; set; }
    }
}
