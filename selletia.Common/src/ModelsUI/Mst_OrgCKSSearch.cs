/*
 * Search model that extends Mst_OrgCKS with an MST property typed as object.
 */
using selletia.Common.Models;

namespace selletia.Common.ModelsUI
{
   public  class Mst_OrgCKSSearch: selletia.Common.Models.Mst_OrgCKS
    {
        public object MST { get; set; }
    }
}
