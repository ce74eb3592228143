/*
 * Response type that adds a list of MstSv_Sys_User records to the WARTBase members.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class RT_MstSv_Sys_User : WARTBase
    {
        public List<MstSv_Sys_User> Lst_MstSv_Sys_User { get; set; }
    }
}
