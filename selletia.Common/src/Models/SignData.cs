/*
 * Carries the inputs for one signing request: identifiers, a certificate serial, the data or file
 * paths to sign, timing values and a signature rectangle. Every field is a string, including the
 * offset and the dates, so callers must parse them.
 */
using System;

namespace selletia.Common.Models
{
    /// <summary>
    /// tham số đẩu vào cần ký
    /// </summary>
    public class SignData
    {
        public string NetworkID { get; set; }
        public string OrgID { get; set; }
        /// <summary>
        /// Unlike CertificateInfo.UtcOffset, which is a double, this is a string, so it must be
        /// converted when a value is copied between the two.
        /// </summary>
        public string UtcOffset { get; set; }
        public string SolutionCode { get; set; }
        public string TDiepCode { get; set; }// có thể không có nếu là hóa đơn
        public string FileName { get; set; }
        public string CertSerial { get; set; }
        public string Data { get; set; }
        public string Type { get; set; }
        public string SignedDate { get; set; }
        public string SigningTime { get; set; }
        public string UrlFile { get; set; }
        public string FilePathInput { get; set; }
        public string FilePathOutput { get; set; }
        public string SignatureRectangle { get; set; }
    }
}
