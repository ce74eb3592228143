/*
 * Response type that adds a list of Mst_NNT records to the WARTBase members.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class RT_Mst_NNT : WARTBase
    {
        public List<Mst_NNT> Lst_Mst_NNT { get; set; }
    }
}
