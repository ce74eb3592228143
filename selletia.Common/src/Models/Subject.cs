/*
 * Holds five string fields with no behavior, and nothing here parses or validates them.
 */
namespace selletia.Common.Models
{
   public class Subject
    {
        public string C { get; set; }
        public string CN { get; set; }
        public string MST { get; set; }
        public string L { get; set; }
        public string E { get; set; }
    }
}
