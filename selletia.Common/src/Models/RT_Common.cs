/*
 * Response type that adds nothing to WARTBase, so it carries only the base members.
 */
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class RT_Common : WARTBase
    {

    }
}
