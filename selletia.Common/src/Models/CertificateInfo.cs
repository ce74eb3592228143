/*
 * Holds string identifiers and a numeric UTC offset for a certificate, with no behavior.
 */
namespace selletia.Common.Models
{
    public class CertificateInfo
    {
        public string NetworkID { get; set; }
        public string OrgID { get; set; }
        public string SolutionCode { get; set; }
        public string MST { get; set; }
        public double UtcOffset { get; set; }
    }
}
