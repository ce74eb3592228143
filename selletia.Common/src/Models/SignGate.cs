/*
 * Groups addresses, credentials, network and solution values, all typed as object, so readers must
 * cast each one before use.
 */
namespace selletia.Common.Models
{
    public class SignGate
    {
        public object AddressAPIs { get; set; }
        public object GwUserCode { get; set; }
        public object GwPassword { get; set; }
        public object WAUserCode { get; set; }
        public object WAUserPassword { get; set; }
        public object NetworkID { get; set; }
        public object SolutionCode { get; set; }
    }
}
