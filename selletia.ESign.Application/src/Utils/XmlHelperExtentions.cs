using System.Xml;

namespace selletia.Utils
{
    public static class XmlHelperExtentions
    {
        /// <summary>
        /// Loads the XML text into xmlDoc, replacing its content.
        /// </summary>
        public static void LoadString(this XmlDocument xmlDoc, string xml)
        {
            xmlDoc.LoadXml(xml);
        }
    }
}
