namespace selletia.Common.Models
{
    /// <summary>
    /// A digital signature certificate registered for an organization. Members are typed as
    /// object, so values must be converted before use.
    /// </summary>
    public class Mst_OrgCKS
    {
        public object OrgID { get; set; }
        public object CANumber { get; set; }
    }
}
