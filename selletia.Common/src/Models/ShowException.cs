/*
 * Plain record of an error code, a message and a detail string, with no behavior.
 */
namespace selletia.Common.Models
{
    public class ShowException
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorDetail { get; set; }
    }
}
