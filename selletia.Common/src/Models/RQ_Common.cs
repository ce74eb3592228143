/*
 * Request type that adds nothing to WARQBase, so it carries only the base members.
 */
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class RQ_Common : WARQBase
    {

    }

}
