/*
 * Pairs the parsed Versions with FlagVersion, which is the VersionCompare result as the string
 * "1", "0" or "-1".
 */
namespace selletia.Common.Models
{
    public class VersionsResult
    {
        public string FlagVersion { get; set; }
        public Versions Versions { get; set; }
    }
}
