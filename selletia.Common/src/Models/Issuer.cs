namespace selletia.Common.Models
{
   /// <summary>
   /// Holds issuer fields read from a certificate.
   /// </summary>
   public class Issuer
    {
        public string CN { get; set; }
        public string O { get; set; }
        public string C { get; set; }
    }
}
