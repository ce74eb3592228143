using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace selletia.Utils
{
    /// <summary>
    /// Shared helpers for values, text, dates, base64 and images.
    /// </summary>
    public static class CUtils
    {
        /// <summary>
        /// The value as trimmed text; null gives "".
        /// </summary>
        public static string StrValue(object value)
        {
            return value == null ? "" : value.ToString().Trim();
        }

        /// <summary>
        /// True for null and for values whose text is empty or blank.
        /// </summary>
        public static bool IsNullOrEmpty(object value)
        {
            return StrValue(value).Length == 0;
        }

        public static string[] StrSplit(string value, string separator)
        {
            return StrSplit(value, new string[] { separator });
        }

        /// <summary>
        /// Empty entries are kept, so positions stay as they are in the text.
        /// </summary>
        public static string[] StrSplit(string value, string[] separators)
        {
            return value.Split(separators, StringSplitOptions.None);
        }

        /// <summary>
        /// The value of the attribute name (such as "CN") among the "name=value" parts of a
        /// distinguished name, or "" when no part has that name.
        /// </summary>
        public static string DNValue(string[] parts, string name)
        {
            foreach (string part in parts)
            {
                string[] pair = StrSplit(part, "=");
                if (pair.Length > 1 && pair[0].Trim() == name)
                {
                    return pair[1].Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Reads a UTC time such as the gateway's "yyyy-MM-dd HH:mm:ss" and adds offsetHours. An
        /// empty text takes the current UTC time.
        /// </summary>
        public static DateTime ConvertingUTCToLocalTime(string utcTime, double offsetHours)
        {
            DateTime utc = IsNullOrEmpty(utcTime)
                ? DateTime.UtcNow
                : DateTime.Parse(utcTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return DateTime.SpecifyKind(utc.AddHours(offsetHours), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// a minus b.
        /// </summary>
        public static TimeSpan TimeSpan(DateTime a, DateTime b)
        {
            return a - b;
        }

        public static string Base64_Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Base64_Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        public static string XML_HttpUtility_HtmlEncode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        public static string XML_HttpUtility_HtmlDecode(string text)
        {
            return WebUtility.HtmlDecode(text);
        }

        public static string ConvertFileToBase64String(string filePath)
        {
            return Convert.ToBase64String(File.ReadAllBytes(filePath));
        }

        public static Image Base64ToImage(string base64)
        {
            return Image.FromStream(new MemoryStream(Convert.FromBase64String(base64)));
        }

        /// <summary>
        /// A copy of image that fits in maxWidth x maxHeight and keeps its proportions.
        /// </summary>
        public static Image ScaleImage(Image image, int maxWidth, int maxHeight)
        {
            double ratio = Math.Min((double)maxWidth / image.Width, (double)maxHeight / image.Height);
            int width = Math.Max(1, (int)(image.Width * ratio));
            int height = Math.Max(1, (int)(image.Height * ratio));
            Bitmap scaled = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(scaled))
            {
                graphics.DrawImage(image, 0, 0, width, height);
            }
            return scaled;
        }

        public static string ImageToBase64(Image image, ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, format);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
