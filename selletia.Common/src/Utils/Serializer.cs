/*
 * Converts between objects and XML text in memory with XmlSerializer, using a StringReader or a
 * StringWriter so that no file or stream is involved.
 */
using System.IO;
using System.Xml.Serialization;

namespace selletia.Common.Utils
{
    public class Serializer
    {
        /// <summary>
        /// The result is cast to T, so the XML root must match T's serializer mapping; otherwise
        /// Deserialize throws InvalidOperationException.
        /// </summary>
        public T Deserialize<T>(string input) where T : class
        {
            var ser = new XmlSerializer(typeof(T));
            using (StringReader sr = new StringReader(input))
            {
                return (T)ser.Deserialize(sr);
            }
        }

        public string Serialize<T>(T ObjectToSerialize)
        {
            // Uses the runtime type rather than T, so a derived instance serializes its own
            // members, and a null argument throws here. The StringWriter output declares UTF-16 in
            // its XML declaration.
            XmlSerializer xmlSerializer = new XmlSerializer(ObjectToSerialize.GetType());
            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, ObjectToSerialize);
                return textWriter.ToString();
            }
        }
    }
}
