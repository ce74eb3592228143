/*
 * Base of the RT_ response types, holding a system info, error and warning block and a summary
 * count.
 */
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class WARTBase
    {
        public c_K_DT_Sys c_K_DT_Sys { get; set; }
        public MySummaryTable MySummaryTable { get; set; }
    }
}
