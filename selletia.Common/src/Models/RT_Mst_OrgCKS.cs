/*
 * Response type that adds a list of Mst_OrgCKS records to the WARTBase members.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class RT_Mst_OrgCKS : WARTBase
    {
        public List<Mst_OrgCKS> Lst_Mst_OrgCKS { get; set; }
    }
}
