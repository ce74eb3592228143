using selletia.Common.Models;

namespace selletia.Signer.Models
{
    /// <summary>
    /// What the agent reads from the chosen certificate: dates as "yyyy-MM-dd HH:mm:ss", the
    /// issuer and subject both parsed and as the certificate writes them.
    /// </summary>
    public class Certificate
    {
        public string SerialNumber { get; set; }
        public string NotBefore { get; set; }
        public string NotAfter { get; set; }
        public Issuer Issuer { get; set; }
        public Subject Subject { get; set; }
        public string StrIssuer { get; set; }
        public string StrSubject { get; set; }
        public string MST { get; set; }
    }
}
