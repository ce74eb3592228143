namespace selletia.Common.Models
{
    /// <summary>
    /// A taxpayer, identified by its tax code (MST).
    /// </summary>
    public class Mst_NNT
    {
        public object MST { get; set; }
    }
}
