namespace selletia.Signer.Models
{
    /// <summary>
    /// One text of a visible signature; it is shown when FlagShow is "1".
    /// </summary>
    public class SignDes
    {
        public string FlagShow { get; set; }
        public string Value { get; set; }
    }
}
