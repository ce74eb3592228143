/*
 * Signs XML tax and e-invoice documents with XML-DSig, and signs document files through
 * DocumentSigner, using a certificate found by serial or picked through CertUtil. The XML entry
 * points check Type against listType, choose the certificate, parse the text and pass the
 * XmlDocument to a Do_Sign helper. That helper builds a SignedXml, appends the Signature element
 * to a container node and returns OuterXml, which the entry point Base64-encodes and stamps with
 * serial and time. SignFile instead hands file paths to DocumentSigner, chaining one visible PDF
 * signature per signing rectangle through temporary files. Most catch blocks set ErrorCode from
 * marker words in the exception text.
 */
using selletia.Common.Models;
using selletia.ESign.Application.Models;
using selletia.ESign.Application.Services;
using selletia.Signer;
using selletia.Signer.Models;
using selletia.Utils;
using Newtonsoft.Json;
using System;
using Xml = System.Xml;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xml_Signer = System.Security.Cryptography.Xml;
using System.Security.Cryptography.Pkcs;
using iTextSharp.text.pdf;
using System.Drawing.Imaging;
using iTextSharp.text;

namespace selletia.ESign.Application.Signature {
    /// <summary>
    /// Every member is static, and no state is kept between calls apart from the public listType
    /// array and the temporary files SignFile writes. Each call builds its own SignedXml or output
    /// files from the arguments it is given.
    /// </summary>
    public class ElectronicSignature {

        /// <summary>
        /// Lets an XPath match elements that live in a default namespace. Each step is prefixed
        /// with HoSo, the prefix bound to the given namespace, because an unprefixed XPath 1.0 step
        /// only matches elements with no namespace. For example, "HSoThueDTu/HSoKhaiThue" becomes
        /// "HoSo:HSoThueDTu/HoSo:HSoKhaiThue", and "/a/b" becomes "/HoSo:a/HoSo:b". A relative path
        /// is evaluated from the document node, so its first step must name the root element.
        /// </summary>
        private static XmlNode GetXmlNode(XmlDocument xmlDoc, string name, string path) {
            XmlNamespaceManager xmlns = new XmlNamespaceManager(xmlDoc.NameTable);
            xmlns.AddNamespace("HoSo", name);
            // A relative path has no leading slash for the Replace below to rewrite, so its first
            // step gets the prefix here.
            if (!path.StartsWith("/")) path = "HoSo:" + path;
            // Returns null when nothing matches; callers must check the result before touching its
            // attributes.
            return xmlDoc.SelectSingleNode(path.Replace("/", "/HoSo:"), xmlns);
        }

        /// <summary>
        /// The Type codes accepted by every entry point. The XML entry points go on only for "0",
        /// while SignFile goes on for any listed code except "0".
        /// </summary>
        public static string[] listType = { "0", "1", "2", "3" };

        /// <summary>
        /// A rectangle of SignType DIGITAL or SHORT puts a signature on its page; others sign nothing.
        /// </summary>
        private static bool IsSigning(SignatureRectangle rectangle) {
            // SignType is upper-cased before the comparison, so "digital" or "Short" also counts
            // as signing.
            var SignType = CUtils.StrValue(rectangle.SignType).ToUpper();
            return SignType.Equals("DIGITAL") || SignType.Equals("SHORT");
        }

        #region signdata
        /// <summary>
        /// Signs a tax declaration or registration XML passed as text in signData.Data. It checks
        /// Type, resolves the certificate, parses the XML and calls Do_SignXML_TVAN, then fills a
        /// fresh SignData with file name, type, Base64 of the signed XML, serial and time. Success
        /// mirrors the helper's result.
        /// </summary>
        public static JsonResultEntry<SignData> Sign_TVAN(SignData signData) {
            // The result starts as a failure with empty error fields, so each early return below
            // only has to fill ErrorMessage.
            var jsonResult = new JsonResultEntry<SignData>() {
                Success = false,
                Data = new SignData(),
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = "",
                }
            };
            string ErrMsg = "";
            // An empty serial means no certificate is named, and the user is asked to choose one
            // further down.
            var CertSerial = CUtils.StrValue(signData.CertSerial);
            var type = CUtils.StrValue(signData.Type);
            try {
                //0. Kiểm tra tham số đầu vào.
                if (!listType.Contains(type)) {
                    // Any Type outside listType is rejected here. The message lists only code 0
                    // because this method signs XML alone.
                    ErrMsg = "Dữ liệu đầu vào không hợp lệ. Dữ liệu đầu vào phải thuộc:\r\n";
                    ErrMsg += " + 0: Ký chứng từ XML.\r\n";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
                //1. Chọn chứng thư số.
                var cert = new X509Certificate2();
                if (CertSerial.Length > 0) {
                    // A given serial is looked up without prompting. A null result means no
                    // certificate matched, and the call ends with the not-found message.
                    cert = CertUtil.FindCertificate(CertSerial);
                    if (cert == null) {
                        ErrMsg = "Agent - Chữ ký số không tồn tại.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                } else {
                    //1. Chọn chứng thư số.
                    cert = CertUtil.GetCertificate();
                    // With no serial given, CertUtil.GetCertificate supplies the certificate; a
                    // null from it ends the call with an error.
                    if (cert == null) {
                        ErrMsg = "Agent - Người dùng không chọn chữ ký số.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                }
                // The serial is read back from the chosen certificate, so the answer reports the
                // certificate actually used even when the caller sent none.
                CertSerial = cert.SerialNumber;
                //2.Xử lý.
                if (type.Equals("0")) {
                    // Only Type 0 reaches XML signing. Types 1 to 3 pass the listType check but
                    // fall to the else branch and fail.
                    string xmlData = signData.Data;
                    // The input passes through the CUtils encode helper and then the decode
                    // helper, and the decoded text is what gets parsed.
                    string StringDecodeHtml = CUtils.XML_HttpUtility_HtmlEncode(xmlData);
                    string StringDecode = CUtils.XML_HttpUtility_HtmlDecode(StringDecodeHtml);
                    //Convert
                    XmlDocument XmlDoc = new XmlDocument();
                    // With XmlResolver cleared, LoadXml does not fetch external DTDs or entities
                    // named in the input.
                    XmlDoc.XmlResolver = null;
                    XmlDoc.LoadXml(StringDecode);
                    // The helper adds the Signature element to XmlDoc in place and also returns
                    // the signed document as text.
                    JsonResultEntry<string> result = Do_SignXML_TVAN(XmlDoc, cert);
                    jsonResult.Success = result.Success;
                    jsonResult.Data.FileName = signData.FileName;
                    jsonResult.Data.Type = signData.Type;
                    // The signed XML text goes back Base64-encoded in Data, not as raw XML.
                    jsonResult.Data.Data = CUtils.Base64_Encode(result.Data);
                    jsonResult.Data.CertSerial = CertSerial;
                    // SignedDate is the local clock when the answer is built, in 24-hour
                    // "yyyy-MM-dd HH:mm:ss" form, not a time read from the signature.
                    jsonResult.Data.SignedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // The helper's Exception replaces the one built above, so an ErrorCode such as
                    // TOKENFAILED set by the helper reaches the caller.
                    jsonResult.Exception = result.Exception;
                } else {
                    ErrMsg = "Agent - Dữ liệu cần kí không đúng định dạng XML.";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
            } catch (Exception ex) {
                // Parse errors and other exceptions thrown outside the helper land here. Unlike
                // SignXML_Documents and SignFile, this catch derives no ErrorCode from the
                // message.
                jsonResult.Exception = new ShowException {
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Same flow as Sign_TVAN, but the parsed document goes to Do_SignXML_TVAN_TCT. That helper
        /// signs the whole document and stores the signature under a SECURITY element rather than
        /// CKyDTu.
        /// </summary>
        public static JsonResultEntry<SignData> Sign_TVAN_TCT(SignData signData) {
            var jsonResult = new JsonResultEntry<SignData>() {
                Success = false,
                Data = new SignData(),
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = "",
                }
            };
            string ErrMsg = "";
            var CertSerial = CUtils.StrValue(signData.CertSerial);
            var type = CUtils.StrValue(signData.Type);
            try {
                //0. Kiểm tra tham số đầu vào.
                if (!listType.Contains(type)) {
                    ErrMsg = "Dữ liệu đầu vào không hợp lệ. Dữ liệu đầu vào phải thuộc:\r\n";
                    ErrMsg += " + 0: Ký chứng từ XML.\r\n";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
                //1. Chọn chứng thư số.
                var cert = new X509Certificate2();
                // A non-empty serial is resolved without prompting; an empty one falls through to
                // the certificate picker.
                if (CertSerial.Length > 0) {
                    cert = CertUtil.FindCertificate(CertSerial);
                    if (cert == null) {
                        ErrMsg = "Agent - Chữ ký số không tồn tại.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                } else {
                    //1. Chọn chứng thư số.
                    cert = CertUtil.GetCertificate();
                    if (cert == null) {
                        ErrMsg = "Agent - Người dùng không chọn chữ ký số.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                }
                // The answer reports the serial of the certificate that signed, which may differ
                // from the empty value the caller sent.
                CertSerial = cert.SerialNumber;
                //2.Xử lý.
                if (type.Equals("0")) {
                    string xmlData = signData.Data;
                    string StringDecodeHtml = CUtils.XML_HttpUtility_HtmlEncode(xmlData);
                    string StringDecode = CUtils.XML_HttpUtility_HtmlDecode(StringDecodeHtml);
                    //Convert
                    XmlDocument XmlDoc = new XmlDocument();
                    XmlDoc.XmlResolver = null;
                    XmlDoc.LoadXml(StringDecode);
                    // The whole parsed document is signed, so any later change to any node breaks
                    // the signature.
                    JsonResultEntry<string> result = Do_SignXML_TVAN_TCT(XmlDoc, cert);
                    jsonResult.Success = result.Success;
                    jsonResult.Data.FileName = signData.FileName;
                    jsonResult.Data.Type = signData.Type;
                    // The answer carries the signed XML as Base64, as in Sign_TVAN.
                    jsonResult.Data.Data = CUtils.Base64_Encode(result.Data);
                    jsonResult.Data.CertSerial = CertSerial;
                    jsonResult.Data.SignedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    jsonResult.Exception = result.Exception;
                } else {
                    ErrMsg = "Agent - Dữ liệu cần kí không đúng định dạng XML.";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
            } catch (Exception ex) {
                // As in Sign_TVAN, no ErrorCode is derived here; only the message and stack trace
                // are returned.
                jsonResult.Exception = new ShowException {
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Same checks and certificate choice as Sign_TVAN, but signing goes through
        /// Do_SignXML_Documents on an Invoice document. Its catch classifies the failure into
        /// ErrorCode.
        /// </summary>
        public static JsonResultEntry<SignData> SignXML_Documents_Old(SignData signData) {
            var jsonResult = new JsonResultEntry<SignData>() {
                Success = false,
                Data = new SignData(),
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = "",
                }
            };
            string ErrMsg = "";
            var CertSerial = CUtils.StrValue(signData.CertSerial);
            var type = CUtils.StrValue(signData.Type);
            try {
                //0. Kiểm tra tham số đầu vào.
                if (!listType.Contains(type)) {
                    ErrMsg = "Dữ liệu đầu vào không hợp lệ. Dữ liệu đầu vào phải thuộc:\r\n";
                    ErrMsg += " + 0: Ký chứng từ XML.\r\n";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
                //1. Chọn chứng thư số.
                var cert = new X509Certificate2();
                if (CertSerial.Length > 0) {
                    cert = CertUtil.FindCertificate(CertSerial);
                    if (cert == null) {
                        ErrMsg = "Agent - Chữ ký số không tồn tại.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                } else {
                    //1. Chọn chứng thư số.
                    cert = CertUtil.GetCertificate();
                    if (cert == null) {
                        ErrMsg = "Agent - Người dùng không chọn chữ ký số.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                }
                CertSerial = cert.SerialNumber;
                //2.Xử lý.
                if (type.Equals("0")) {
                    string xmlData = signData.Data;
                    string StringDecodeHtml = CUtils.XML_HttpUtility_HtmlEncode(xmlData);
                    string StringDecode = CUtils.XML_HttpUtility_HtmlDecode(StringDecodeHtml);
                    //Convert
                    XmlDocument XmlDoc = new XmlDocument();
                    XmlDoc.XmlResolver = null;
                    try {
                        // The raw input is first loaded through XmlHelperExtentions.LoadString,
                        // and any exception from that load is caught and dropped.
                        XmlHelperExtentions.LoadString(XmlDoc, xmlData);
                    } catch (Exception ex) {
                        string _ErrMsg = ex.Message + "\r\n" + ex.StackTrace;

                    }

                    // LoadXml replaces whatever the first load produced with the parse of the
                    // encode-decode round trip. A parse error here does reach the outer catch.
                    XmlDoc.LoadXml(StringDecode);
                    // Do_SignXML_Documents signs the InvoiceTemplate node and places the signature
                    // in CKyDTu.
                    JsonResultEntry<string> result = Do_SignXML_Documents(XmlDoc, cert);
                    jsonResult.Success = result.Success;
                    jsonResult.Data.FileName = signData.FileName;
                    jsonResult.Data.Type = signData.Type;
                    jsonResult.Data.Data = CUtils.Base64_Encode(result.Data);
                    jsonResult.Data.CertSerial = CertSerial;
                    jsonResult.Data.SignedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    jsonResult.Exception = result.Exception;
                } else {
                    ErrMsg = "Agent - Dữ liệu cần kí không đúng định dạng XML.";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
            } catch (Exception ex) {
                // ErrorCode is picked by searching the message and stack trace text together.
                // SerialNumberNotFound is tested first, so it wins when both markers appear, and
                // neither marker leaves the code empty.
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        jsonResult.Exception.ErrorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            jsonResult.Exception.ErrorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                // The initializer reads ErrorCode from the old Exception before the property is
                // replaced, so the classified code survives into the new error alongside the
                // message and stack trace.
                jsonResult.Exception = new ShowException {
                    ErrorCode = jsonResult.Exception != null ? jsonResult.Exception.ErrorCode : "",
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Signs e-invoice message XML. After the same Type and certificate checks, it parses
        /// signData.Data directly, with no encode-decode step, and picks a TDiep helper from
        /// signData.TDiepCode. The helpers read signData.SigningTime as given; this method does not
        /// fill it in.
        /// </summary>
        public static JsonResultEntry<SignData> SignXML_Documents(SignData signData) {
            var jsonResult = new JsonResultEntry<SignData>() {
                Success = false,
                Data = new SignData(),
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = "",
                }
            };
            string ErrMsg = "";
            var CertSerial = CUtils.StrValue(signData.CertSerial);
            var type = CUtils.StrValue(signData.Type);
            try {
                //0. Kiểm tra tham số đầu vào.
                if (!listType.Contains(type)) {
                    ErrMsg = "Dữ liệu đầu vào không hợp lệ. Dữ liệu đầu vào phải thuộc:\r\n";
                    ErrMsg += " + 0: Ký chứng từ XML.\r\n";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
                //1. Chọn chứng thư số.
                var cert = new X509Certificate2();
                if (CertSerial.Length > 0) {
                    cert = CertUtil.FindCertificate(CertSerial);
                    if (cert == null) {
                        ErrMsg = "Agent - Chữ ký số không tồn tại.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                } else {
                    //1. Chọn chứng thư số.
                    cert = CertUtil.GetCertificate();
                    if (cert == null) {
                        ErrMsg = "Agent - Người dùng không chọn chữ ký số.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                }
                CertSerial = cert.SerialNumber;
                //2.Xử lý.
                if (type.Equals("0")) {
                    //Convert
                    XmlDocument XmlDoc = new XmlDocument();
                    XmlDoc.XmlResolver = null;
                    // Unlike the other XML entry points, the text is parsed exactly as received.
                    XmlDoc.LoadXml(signData.Data);
                    //1.Biến và khởi tạo.
                    var jsonResultSign = new JsonResultEntry<string>();
                    // Each base code and its _C variant reach the same helper. Any unrecognised
                    // code, including an empty one, falls to the TDiep400 helper. A null TDiepCode
                    // throws here and is reported by the catch.
                    if (signData.TDiepCode.Equals("100")) {
                        //TDiep 100.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep100(XmlDoc, cert, signData);
                    } else if (signData.TDiepCode.Equals("100_C")) {
                        //TDiep 100 ký nội dung.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep100(XmlDoc, cert, signData);
                    } else if (signData.TDiepCode.Equals("200") || signData.TDiepCode.Equals("203")) {
                        //TDiep 200 và 203.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep200(XmlDoc, cert, signData);
                    } else if (signData.TDiepCode.Equals("200_C") || signData.TDiepCode.Equals("203_C")) {
                        //TDiep 200 và 203 ký nội dung.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep200(XmlDoc, cert, signData);
                    } else if (signData.TDiepCode.Equals("300")) {
                        //TDiep 300.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep300(XmlDoc, cert, signData);
                    } else if (signData.TDiepCode.Equals("300_C")) {
                        //TDiep 300 ký nội dung.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep300(XmlDoc, cert, signData);
                    } else if (signData.TDiepCode.Equals("400")) {
                        //TDiep 400.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep400(XmlDoc, cert, signData);
                    } else if (signData.TDiepCode.Equals("400_C")) {
                        //TDiep 400 Ký nội dung.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep400(XmlDoc, cert, signData);
                    } else {
                        //Default TDiep 400.
                        jsonResultSign = Do_SignXML_TVAN_TCT_HDDT_TDiep400(XmlDoc, cert, signData);
                    }
                    // Success and Exception come from whichever helper ran. File name, type and
                    // serial come from the request and the certificate.
                    jsonResult.Success = jsonResultSign.Success;
                    jsonResult.Data.FileName = signData.FileName;
                    jsonResult.Data.Type = signData.Type;
                    // The helper's signed OuterXml is Base64-encoded for the answer.
                    jsonResult.Data.Data = CUtils.Base64_Encode(jsonResultSign.Data);
                    jsonResult.Data.CertSerial = CertSerial;
                    jsonResult.Data.SignedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    jsonResult.Exception = jsonResultSign.Exception;
                } else {
                    ErrMsg = "Agent - Dữ liệu cần kí không đúng định dạng XML.";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
            } catch (Exception ex) {
                // SerialNumberNotFound is checked before TOKENFAILED. A code already set by a
                // helper is not used here, because this catch only runs for exceptions thrown in
                // this method.
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        jsonResult.Exception.ErrorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            jsonResult.Exception.ErrorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                // The new error keeps the ErrorCode that was just written onto the previous
                // Exception object.
                jsonResult.Exception = new ShowException {
                    ErrorCode = jsonResult.Exception != null ? jsonResult.Exception.ErrorCode : "",
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }
        #endregion

        #region SignFile
        /// <summary>
        /// Signs a document file on disk for Types 1 to 3. The signer writes the signed file to
        /// FilePathOutput, and that file is read back as Base64 into the answer. Type 0 is refused
        /// because XML is signed through the other entry points.
        /// </summary>
        public static JsonResultEntry<SignData> SignFile(SignData signData) {
            var jsonResult = new JsonResultEntry<SignData>() {
                Success = false,
                Data = new SignData(),
                Exception = new ShowException()
            };
            string ErrMsg = "";
            var CertSerial = CUtils.StrValue(signData.CertSerial);
            var type = CUtils.StrValue(signData.Type);
            try {
                //0. Kiểm tra tham số đầu vào.
                if (!listType.Contains(type)) {
                    // This message lists all four codes, because file signing accepts every Type
                    // except 0.
                    ErrMsg = "Dữ liệu đầu vào không hợp lệ. Dữ liệu đầu vào phải thuộc:\r\n";
                    ErrMsg += " + 0: Ký chứng từ XML.\r\n";
                    ErrMsg += " + 1: Ký chứng từ DOCX.\r\n";
                    ErrMsg += " + 2: Ký chứng từ XLSX.\r\n";
                    ErrMsg += " + 3: Ký chứng từ PDF.\r\n";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
                //1. Chọn chứng thư số.
                var cert = new X509Certificate2();
                if (CertSerial.Length > 0) {
                    cert = CertUtil.FindCertificate(CertSerial);
                    if (cert == null) {
                        ErrMsg = "Agent - Chữ ký số không tồn tại.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                } else {
                    //1. Chọn chứng thư số.
                    cert = CertUtil.GetCertificate();
                    if (cert == null) {
                        ErrMsg = "Agent - Người dùng không chọn chữ ký số.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                }
                CertSerial = cert.SerialNumber;
                //2.Xử lý.
                if (!type.Equals("0")) {
                    //1.Ký file selletia.
                    RSACryptoServiceProvider RSAalg = (RSACryptoServiceProvider)cert.PrivateKey;
                    //Check Chữ ký hợp lệ.
                    SHA1Managed sha1 = new SHA1Managed();
                    // The private key signs a SHA-1 hash of fixed bytes before any file is read.
                    // If the key is not an RSACryptoServiceProvider or cannot sign, the exception
                    // goes to the catch, where its text can yield a TOKENFAILED code.
                    byte[] data = Encoding.ASCII.GetBytes("123");
                    byte[] HashData = sha1.ComputeHash(data);
                    byte[] rgbSignature = RSAalg.SignHash(HashData, CryptoConfig.MapNameToOID("SHA1"));
                    // Both paths come from the caller as given. The answer returns the output
                    // file, not the input.
                    string _FilePathInput = CUtils.StrValue(signData.FilePathInput);
                    string _FilePathOutput = CUtils.StrValue(signData.FilePathOutput);
                    // DocumentSigner.For chooses a signer from the input path. A null result means
                    // no signer applies, and the call ends with an error.
                    DocumentSigner documentSigner = DocumentSigner.For(_FilePathInput);
                    if (documentSigner != null) {
                        // Signing goes on only when CertUtil reports a certificate in the current
                        // user's personal store. The two flags are passed to CheckHasCertificate
                        // as they are.
                        bool checkCertificateInstallCurentUser = CertUtil.CheckHasCertificate(StoreName.My, StoreLocation.CurrentUser, false, true);
                        if (checkCertificateInstallCurentUser) {
                            try {
                                //0.Kí chứng cứng tài liệu.
                                documentSigner.Sign(_FilePathInput, _FilePathOutput, cert);
                                // A 100 ms pause separates writing the signed file from reading it
                                // back.
                                System.Threading.Thread.Sleep(100);
                                jsonResult.Success = true;
                                jsonResult.Data.FileName = signData.FileName;
                                jsonResult.Data.Type = signData.Type;
                                // The output file, as written by the signer, is read whole and
                                // Base64-encoded.
                                jsonResult.Data.Data = CUtils.ConvertFileToBase64String(_FilePathOutput);
                                jsonResult.Data.CertSerial = CertSerial;
                                // SignedDate is the local time after signing, not a time embedded
                                // by the signer.
                                jsonResult.Data.SignedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            } finally {
                            }
                        } else {
                            ErrMsg = "Chứng chỉ sai.";
                            jsonResult.Exception.ErrorMessage = ErrMsg;
                            return jsonResult;
                        }
                    } else {
                        ErrMsg = "Ký tài liệu lỗi.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                } else {
                    ErrMsg = "Agent - Dữ liệu cần kí không đúng định dạng XML.";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
            } catch (Exception ex) {
                // ErrorCode comes from the message and stack trace text, with SerialNumberNotFound
                // tested before TOKENFAILED.
                int position = 0;
                string exceptionMessage = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(exceptionMessage)) {
                    position = exceptionMessage.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        jsonResult.Exception.ErrorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = exceptionMessage.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            jsonResult.Exception.ErrorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                // The previously set ErrorCode is read before the Exception is replaced, so it
                // carries into the final error.
                jsonResult.Exception = new ShowException {
                    ErrorCode = jsonResult.Exception != null ? jsonResult.Exception.ErrorCode : "",
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Signs a file and, when rectangles are given, adds one visible signature per rectangle
        /// whose SignType is DIGITAL or SHORT, feeding each signed file into the next signature.
        /// Rectangle positions arrive in the caller's page units with a top-left origin and are
        /// converted to the PDF page's size and bottom-left origin before each signature. The
        /// rectangles are returned as JSON with signing time and TokenInfo filled in.
        /// </summary>
        public static JsonResultEntry<SignData> SignFile(SignData signData, List<SignatureRectangle> listSignatureRectangle) {
            var jsonResult = new JsonResultEntry<SignData>() {
                Success = false,
                Data = new SignData(),
                Exception = new ShowException()
            };
            string ErrMsg = "";
            var CertSerial = CUtils.StrValue(signData.CertSerial);
            var type = CUtils.StrValue(signData.Type);
            try {
                //0. Kiểm tra tham số đầu vào.
                if (!listType.Contains(type)) {
                    ErrMsg = "Dữ liệu đầu vào không hợp lệ. Dữ liệu đầu vào phải thuộc:\r\n";
                    ErrMsg += " + 0: Ký chứng từ XML.\r\n";
                    ErrMsg += " + 1: Ký chứng từ DOCX.\r\n";
                    ErrMsg += " + 2: Ký chứng từ XLSX.\r\n";
                    ErrMsg += " + 3: Ký chứng từ PDF.\r\n";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
                //1. Chọn chứng thư số.
                var cert = new X509Certificate2();
                if (CertSerial.Length > 0) {
                    cert = CertUtil.FindCertificate(CertSerial);
                    if (cert == null) {
                        ErrMsg = "Agent - Chữ ký số không tồn tại.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                } else {
                    //1. Chọn chứng thư số.
                    cert = CertUtil.GetCertificate();
                    if (cert == null) {
                        ErrMsg = "Agent - Người dùng không chọn chữ ký số.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                }
                CertSerial = cert.SerialNumber;
                //2.Xử lý.
                if (!type.Equals("0")) {
                    //1.Ký file .
                    RSACryptoServiceProvider RSAalg = (RSACryptoServiceProvider)cert.PrivateKey;
                    //Check Chữ ký hợp lệ.
                    SHA1Managed sha1 = new SHA1Managed();
                    // As in the single-argument SignFile, a throwaway SHA-1 signature with the
                    // private key runs first, so a key that cannot sign fails before any file is
                    // opened.
                    byte[] data = Encoding.ASCII.GetBytes("123");
                    byte[] HashData = sha1.ComputeHash(data);
                    byte[] rgbSignature = RSAalg.SignHash(HashData, CryptoConfig.MapNameToOID("SHA1"));
                    string _FilePathInput = CUtils.StrValue(signData.FilePathInput);
                    string _FilePathOutput = CUtils.StrValue(signData.FilePathOutput);
                    DocumentSigner documentSigner = DocumentSigner.For(_FilePathInput);
                    if (documentSigner != null) {
                        bool checkCertificateInstallCurentUser = CertUtil.CheckHasCertificate(StoreName.My, StoreLocation.CurrentUser, false, true);
                        if (checkCertificateInstallCurentUser) {
                            try {
                                //0.5. Lấy thời gian ký
                                if (CUtils.IsNullOrEmpty(signData.SigningTime)) {
                                    // A missing SigningTime is set to the local time on the
                                    // caller's own SignData. The same text then goes to every
                                    // rectangle and comes back as SignedDate.
                                    signData.SigningTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                }
                                var _SigningTime = signData.SigningTime;
                                // A null or empty list skips rectangle handling and falls to a
                                // single plain signature in the else branch.
                                if (listSignatureRectangle != null && listSignatureRectangle.Count > 0) {
                                    PdfReader readerPdf = null;
                                    // current_position counts every rectangle, signing or not, so
                                    // it lines up with the index returned by FindLastIndex.
                                    int current_position = 0;
                                    // After the last rectangle that signs, the output path stays on the file it wrote, which the answer reads.
                                    int lastSigning = listSignatureRectangle.FindLastIndex(IsSigning);
                                    foreach (var ect in listSignatureRectangle) {
                                        // Rectangles whose SignType is neither DIGITAL nor SHORT
                                        // are skipped, but they still advance current_position.
                                        if (IsSigning(ect)) {
                                            //1.. Lấy giờ ký.
                                            if (ect.TimeOfSigning == null) {
                                                // A rectangle without TimeOfSigning gets one with
                                                // FlagShow "1". An existing one keeps its own
                                                // FlagShow, and only its Value is overwritten.
                                                ect.TimeOfSigning = new SignDes() {
                                                    FlagShow = "1"
                                                };
                                            }
                                            ect.TimeOfSigning.Value = _SigningTime;
                                            // The current input is opened only to read the target
                                            // page's size, then closed right away. After the first
                                            // signature, this input is the previously signed file.
                                            readerPdf = new PdfReader(_FilePathInput);
                                            int numberOfPages = readerPdf.NumberOfPages;
                                            // DigitalSignaturePage counts from zero while
                                            // PdfReader numbers pages from one, so page index 0
                                            // reads page 1. An index past the last page makes
                                            // GetPageSize fail.
                                            int curentPage = ect.DigitalSignaturePage + 1;
                                            iTextSharp.text.Rectangle rectangle = readerPdf.GetPageSize(curentPage);
                                            readerPdf.Close();
                                            //2.1.
                                            if (ect.PageWidth == 0) {
                                                // A zero PageWidth or PageHeight is replaced with a
                                                // fixed reference size. This also keeps the scaling
                                                // divisions below from dividing by zero.
                                                ect.PageWidth = 595;
                                            }
                                            if (ect.PageHeight == 0) {
                                                ect.PageHeight = 842;
                                            }
                                            // Sizes are scaled from the caller's page to the real
                                            // page. With Width 150, PageWidth 595 and a page 612
                                            // wide, width = 150 × 612 / 595 ≈ 154.29. With Height
                                            // 60, PageHeight 842 and a page 792 high, height = 60
                                            // × 792 / 842 ≈ 56.44.
                                            float width = (ect.Width * rectangle.Width / ect.PageWidth);
                                            float height = (ect.Height * rectangle.Height / ect.PageHeight);
                                            // Convert.ToInt32 rounds to the nearest integer, so
                                            // 154.29 by 56.44 gives a 154 by 56 pixel canvas. A
                                            // size that rounds to 0 makes the Bitmap constructor
                                            // throw.
                                            var img = new Bitmap(Convert.ToInt32(width), Convert.ToInt32(height), System.Drawing.Imaging.PixelFormat.Format32bppArgb); //Tạo hình.
                                            using (Graphics gfx = Graphics.FromImage(img)) {
                                                gfx.Clear(System.Drawing.Color.Transparent);
                                                // SourceCopy writes source pixels including their
                                                // alpha instead of blending, so transparent parts of
                                                // the background stay transparent on the cleared
                                                // canvas.
                                                gfx.CompositingMode = CompositingMode.SourceCopy;
                                                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;

                                                // The rectangle's Base64 background image is decoded
                                                // and drawn scaled into the canvas.
                                                System.Drawing.Image currentImage = CUtils.Base64ToImage(ect.ImageBase64BG);

                                                // The (int) cast truncates where Convert.ToInt32
                                                // rounds. For a height of 56.6, the scaled image is
                                                // 56 pixels while the canvas is 57, and DrawImage
                                                // stretches it to fill the canvas.
                                                using (System.Drawing.Image imgTemp = CUtils.ScaleImage(currentImage, (int)width, (int)height)) {
                                                    gfx.DrawImage(imgTemp, new System.Drawing.Rectangle(0, 0, Convert.ToInt32(width), Convert.ToInt32(height)));
                                                }
                                                // The decoded background is disposed after drawing.
                                                // The canvas img stays alive until its PNG copy is
                                                // taken.
                                                currentImage.Dispose();
                                            }
                                            //phần ký image
                                            var tempRectangle = new SignatureRectangle() {
                                                DigitalSignaturePage = ect.DigitalSignaturePage,
                                                XLocation = ect.XLocation,
                                                YLocation = ect.YLocation,
                                                Width = ect.Width,
                                                Height = ect.Height,
                                                WidthActual = ect.WidthActual,
                                                HeightActual = ect.HeightActual,
                                                PageWidth = ect.PageWidth,
                                                PageHeight = ect.PageHeight,
                                                Rotation = ect.Rotation,
                                                FontSize1 = ect.FontSize1,
                                                FontSize2 = ect.FontSize2,
                                                ImageBase64BG = ect.ImageBase64BG,
                                                TokenInfo = ect.TokenInfo,
                                                SignType = ect.SignType,
                                                FileName = ect.FileName,
                                                FlagTokenInfo = ect.FlagTokenInfo,
                                                FullName = ect.FullName,
                                                Position = ect.Position,
                                                WorkUnit = ect.WorkUnit,
                                                Email = ect.Email,
                                                TimeOfSigning = ect.TimeOfSigning
                                            };
                                            // The caller's Y is measured from the top and PDF's
                                            // from the bottom, so the lower edge is flipped. With
                                            // PageHeight 842, YLocation 100 and Height 60,
                                            // convertY = 842 − 100 − 60 = 682, truncated to an
                                            // int.
                                            int convertY = Convert.ToInt32(ect.PageHeight - ect.YLocation - ect.Height);
                                            // The copy gets the one-based page number, while ect
                                            // keeps the zero-based one that is sent back to the
                                            // caller.
                                            tempRectangle.DigitalSignaturePage = curentPage;
                                            // The lower-left X is scaled like the width. XLocation
                                            // 300 on a 595-wide reference and a 612-wide page
                                            // gives 300 × 612 / 595 ≈ 308.57.
                                            tempRectangle.XLocation = ect.XLocation * rectangle.Width / ect.PageWidth;
                                            // The flipped Y is scaled like the height. 682 × 792 /
                                            // 842 ≈ 641.50 on the example page.
                                            tempRectangle.YLocation = convertY * rectangle.Height / ect.PageHeight;
                                            tempRectangle.WidthActual = width;
                                            // Width on the copy holds the right edge, not the
                                            // size: 154.29 + 308.57 ≈ 462.86 in the example.
                                            // WidthActual keeps the size.
                                            tempRectangle.Width = width + ect.XLocation * rectangle.Width / ect.PageWidth;
                                            tempRectangle.HeightActual = height;
                                            // Height likewise holds the top edge, 56.44 + 641.50 ≈
                                            // 697.94 in the example, while HeightActual keeps the
                                            // size.
                                            tempRectangle.Height = height + convertY * rectangle.Height / ect.PageHeight;
                                            // The composed canvas replaces the background on the
                                            // copy as PNG, which keeps its transparency. The
                                            // caller's rectangle keeps its original background.
                                            tempRectangle.ImageBase64BG = CUtils.ImageToBase64(img, System.Drawing.Imaging.ImageFormat.Png);
                                            img.Dispose();
                                            tempRectangle.FileName = signData.FileName;
                                            //2.Ký.
                                            documentSigner.Sign(_FilePathInput, _FilePathOutput, cert, ref tempRectangle);
                                            ect.TokenInfo = tempRectangle.TokenInfo;
                                            // The file just written becomes the input of the next
                                            // signing rectangle, so signatures pile up in one
                                            // file.
                                            _FilePathInput = _FilePathOutput;
                                            // The temporary folders sit under the system temp path
                                            // and are created on each signing pass if missing.
                                            string tempPathFolder = Path.GetTempPath();
                                            string nsPathFolder = tempPathFolder + "Signature" + "\\";
                                            string tempPathFile = nsPathFolder + "temp" + "\\";
                                            string tempPathFileCA = nsPathFolder + "tempCA" + "\\";
                                            if (!Directory.Exists(tempPathFile)) {
                                                Directory.CreateDirectory(tempPathFile);
                                            }
                                            if (!Directory.Exists(tempPathFileCA)) {
                                                Directory.CreateDirectory(tempPathFileCA);
                                            }
                                            // Before the last signing rectangle, the next output
                                            // moves to tempCA and is named by position plus the
                                            // file name. With two signing rectangles at positions
                                            // 0 and 1, the first writes FilePathOutput, then the
                                            // second reads that file and writes tempCA\1name. The
                                            // answer reads that tempCA file, while FilePathOutput
                                            // keeps the one-signature version.
                                            if (current_position != lastSigning) {
                                                _FilePathOutput = tempPathFileCA + CUtils.StrValue(current_position + 1) + Path.GetFileName(CUtils.StrValue(signData.FileName));
                                            }

                                            // A 100 ms pause follows each signing pass before the
                                            // next one reads the file.
                                            System.Threading.Thread.Sleep(100);
                                        }
                                        current_position++;
                                    }
                                } else {
                                    //Ký nhưng không có object. Ký nhanh PDF.
                                    documentSigner.Sign(_FilePathInput, _FilePathOutput, cert);
                                }
                                // After either branch, the output path names the last file
                                // written, and that file is read below. If no rectangle was
                                // signing, nothing was signed and the caller's own output path is
                                // read.
                                System.Threading.Thread.Sleep(100);
                                jsonResult.Success = true;
                                jsonResult.Data.FileName = signData.FileName;
                                jsonResult.Data.Type = signData.Type;
                                jsonResult.Data.Data = CUtils.ConvertFileToBase64String(_FilePathOutput);
                                jsonResult.Data.CertSerial = CertSerial;
                                // SignedDate reports the same SigningTime written into every
                                // rectangle, not the time of return.
                                jsonResult.Data.SignedDate = _SigningTime;
                                // The caller's rectangles, now carrying TimeOfSigning and
                                // TokenInfo, are returned as JSON. With no list, this serializes
                                // null.
                                jsonResult.Data.SignatureRectangle = JsonConvert.SerializeObject(listSignatureRectangle);
                            } finally {
                            }
                        } else {
                            ErrMsg = "Chứng chỉ sai.";
                            jsonResult.Exception.ErrorMessage = ErrMsg;
                            return jsonResult;
                        }
                    } else {
                        ErrMsg = "Ký tài liệu lỗi.";
                        jsonResult.Exception.ErrorMessage = ErrMsg;
                        return jsonResult;
                    }
                } else {
                    ErrMsg = "Agent - Dữ liệu cần kí không đúng định dạng XML.";
                    jsonResult.Exception.ErrorMessage = ErrMsg;
                    return jsonResult;
                }
            } catch (Exception ex) {
                // Success is set false again here, although it is only set true after every
                // signing step has finished.
                jsonResult.Success = false;
                int position = 0;
                string exceptionMessage = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(exceptionMessage)) {
                    position = exceptionMessage.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        jsonResult.Exception.ErrorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = exceptionMessage.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            jsonResult.Exception.ErrorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                // The code set from the message survives because the old Exception is read before
                // being replaced.
                jsonResult.Exception = new ShowException {
                    ErrorCode = jsonResult.Exception != null ? jsonResult.Exception.ErrorCode : "",
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }
        #endregion

        #region Do_Sign
        /// <summary>
        /// Signs the whole XML document with an enveloped XML-DSig signature using the
        /// certificate's RSA key. The Signature element is appended to the first SECURITY element,
        /// which is created under the first DATA element if missing. Returns the signed document's
        /// OuterXml.
        /// </summary>
        public static JsonResultEntry<string> Do_SignXML_TVAN_TCT(XmlDocument xmlDoc, X509Certificate2 cert) {
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                // A certificate without an accessible private key cannot sign, so the call stops
                // with an error and Success false.
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }

                // The private key must be an RSACryptoServiceProvider. Any other type throws
                // InvalidCastException, which the catch reports without a code unless its text
                // holds a marker.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;

                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);

                // SigningKey must be set before ComputeSignature, which uses it to sign the
                // SignedInfo digest.
                signedXml.SigningKey = key;

                Xml_Signer.Signature signature = signedXml.Signature;

                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // An empty Uri makes the reference cover the whole document. Because of the
                // enveloped transform, the digest leaves out the Signature element, so appending
                // it after signing does not change what a verifier digests.
                reference.Uri = "";
                // The true argument keeps comments in this transform's output. Canonicalization
                // then follows as the second transform.
                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                // The reference must be added to SignedInfo before ComputeSignature, or its digest
                // is not part of the signature.
                signature.SignedInfo.AddReference(reference);

                // KeyInfo carries both the RSA public key value and the certificate with its
                // subject name, so a verifier can check the signature without looking up the key
                // elsewhere.
                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                // Computes every reference digest and then the signature over SignedInfo. All
                // references and KeyInfo have to be in place by now, since later changes are not
                // covered.
                signedXml.ComputeSignature();

                // GetXml returns the finished Signature element, owned by xmlDoc, ready to be
                // appended.
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                // GetElementsByTagName matches by qualified name in any namespace. When no
                // SECURITY exists, one is created in the first DATA element's namespace and
                // appended there, so the document must contain a DATA element.
                XmlNodeList SECURITYList = xmlDoc.GetElementsByTagName("SECURITY");
                if (SECURITYList.Count == 0) {
                    XmlNode node = xmlDoc.GetElementsByTagName("DATA")[0];
                    XmlNode newSECURITYNode = xmlDoc.CreateElement("SECURITY", node.NamespaceURI);
                    newSECURITYNode.InnerXml = "";
                    xmlDoc.GetElementsByTagName("DATA")[0].AppendChild(newSECURITYNode);
                    SECURITYList = xmlDoc.GetElementsByTagName("SECURITY");
                }
                // Only the first SECURITY element receives the signature when several exist.
                SECURITYList[0].AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                // OuterXml includes the appended Signature, and the caller Base64-encodes it.
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // errorCode stays empty unless the exception text contains SerialNumberNotFound or
                // TOKENFAILED, tested in that order.
                string errorCode = "";
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Signs the HSoKhaiThue part of a tax declaration or, when that is absent, the DKyThue
        /// part of a registration form. It forces the target's id to ID1, references it by that id
        /// and appends the Signature to CKyDTu, which is created under the document root if
        /// missing.
        /// </summary>
        public static JsonResultEntry<string> Do_SignXML_TVAN(XmlDocument xmlDoc, X509Certificate2 cert) {
            bool isOdchungtu = false;
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }

                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;

                // The declaration path is tried first in its namespace, and the registration path
                // is tried in its own namespace only when that lookup returns null.
                XmlNode XmlID_ND = GetXmlNode(xmlDoc, "http://kekhaithue.gdt.gov.vn/TKhaiThue", "HSoThueDTu/HSoKhaiThue");
                if (XmlID_ND == null) {
                    //ODCTu
                    XmlID_ND = GetXmlNode(xmlDoc, "http://kekhaithue.gdt.gov.vn/HSoDKy", "DKyThueDTu/DKyThue");
                    // isOdchungtu records that the registration form was found. It picks the root
                    // element under which CKyDTu is created.
                    isOdchungtu = true;
                }

                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                // The key comes from the certificate's private key, cast as in the other helpers.
                signedXml.SigningKey = key;
                Xml_Signer.Signature signature = signedXml.Signature;

                Xml_Signer.Reference reference = new Xml_Signer.Reference();

                // The signed element's id attribute is created with value ID1 or overwritten to
                // ID1, so any earlier id value is lost. If neither lookup found a node, this line
                // throws and the catch reports it.
                if (XmlID_ND.Attributes["id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "id", "");
                    NewAtrributeNode.Value = "ID1";
                    XmlID_ND.Attributes.SetNamedItem(NewAtrributeNode);
                } else {
                    if (XmlID_ND.Attributes["id"].Value != "ID1")
                        XmlID_ND.Attributes["id"].Value = "ID1";
                }

                // The reference points at #ID1. SignedXml resolves such a fragment by looking for
                // an Id, id or ID attribute with that value, so a second element carrying id ID1
                // would make the target ambiguous.
                reference.Uri = "#" + XmlID_ND.Attributes["id"].Value;
                // Enveloped and C14N transforms run in that order, as in the whole-document
                // helper.
                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                signature.SignedInfo.AddReference(reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                // ComputeSignature runs after the id attribute is set, so the digest covers the
                // element with id ID1.
                signedXml.ComputeSignature();
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                XmlNamespaceManager xmlns = new XmlNamespaceManager(xmlDoc.NameTable);
                if (!isOdchungtu)
                    xmlns.AddNamespace("HoSo", "http://kekhaithue.gdt.gov.vn/TKhaiThue");
                else
                    xmlns.AddNamespace("HoSo", "http://kekhaithue.gdt.gov.vn/HSoDKy");
                // CKyDTu is looked up by name anywhere in the document. When it is missing, it is
                // created under HSoThueDTu or DKyThueDTu in that element's namespace.
                XmlNodeList DKTNList = xmlDoc.GetElementsByTagName("CKyDTu");
                if (DKTNList.Count == 0) {
                    if (!isOdchungtu) {
                        XmlNode node = xmlDoc.GetElementsByTagName("HSoThueDTu")[0];
                        XmlNode newDKTNNode = xmlDoc.CreateElement("CKyDTu", node.NamespaceURI);
                        newDKTNNode.InnerXml = "";
                        xmlDoc.GetElementsByTagName("HSoThueDTu")[0].AppendChild(newDKTNNode);

                        DKTNList = xmlDoc.GetElementsByTagName("CKyDTu");
                    } else {
                        XmlNode node = xmlDoc.GetElementsByTagName("DKyThueDTu")[0];
                        XmlNode newDKTNNode = xmlDoc.CreateElement("CKyDTu", node.NamespaceURI);
                        newDKTNNode.InnerXml = "";
                        xmlDoc.GetElementsByTagName("DKyThueDTu")[0].AppendChild(newDKTNNode);

                        DKTNList = xmlDoc.GetElementsByTagName("CKyDTu");
                    }
                }
                // The signature goes into the first CKyDTu, outside the signed element, so the
                // signed content is unchanged by the append.
                DKTNList[0].AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // Only the two marker words in the exception text set errorCode; other failures
                // return an empty code.
                string errorCode = "";
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Signs the InvoiceTemplate element of an Invoice document, forcing its id to ID1. The
        /// Signature is stored in a CKyDTu element, created under the first Invoice if missing.
        /// StepWork marks the ComputeSignature call so a failure there is reported as TOKENFAILED.
        /// </summary>
        public static JsonResultEntry<string> Do_SignXML_Documents(XmlDocument xmlDoc, X509Certificate2 cert) {
            string StepWork = "";
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                // A missing private key ends the call with a plain error message and no ErrorCode.
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }
                //1. Lấy chữ ký.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;


                //2. Tìm node để ký.
                XmlNode node = GetXmlNode(xmlDoc, "http://kekhaithue.gdt.gov.vn/HSoDKy", "Invoice/InvoiceTemplate");

                //3. Thực hiện ký.
                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                signedXml.SigningKey = key;
                Xml_Signer.Signature signature = signedXml.Signature;
                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // The node comes from GetXmlNode with path Invoice/InvoiceTemplate in the
                // registration namespace. If it is missing, this access throws and the catch
                // reports it with no code. An existing id is rewritten to ID1.
                if (node.Attributes["id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "id", "");
                    NewAtrributeNode.Value = "ID1";
                    node.Attributes.SetNamedItem(NewAtrributeNode);
                } else {
                    if (node.Attributes["id"].Value != "ID1")
                        node.Attributes["id"].Value = "ID1";

                }

                // The reference targets #ID1, resolved by SignedXml through the node's id
                // attribute.
                reference.Uri = "#" + node.Attributes["id"].Value;
                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                signature.SignedInfo.AddReference(reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                // StepWork is "open" only while ComputeSignature runs, so the catch can tell a
                // failure of the key operation from any other step.
                StepWork = "open";

                signedXml.ComputeSignature();
                // Reset right after signing, so later failures such as a missing Invoice are not
                // tagged as TOKENFAILED.
                StepWork = "";
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                //4. Add chữ ký.
                XmlNamespaceManager xmlns = new XmlNamespaceManager(xmlDoc.NameTable);
                xmlns.AddNamespace("HoSo", "http://kekhaithue.gdt.gov.vn/HSoDKy");
                // CKyDTu is found by name in any namespace. When absent, it is created in the
                // first Invoice element's namespace and appended to that Invoice.
                XmlNodeList DKTNList = xmlDoc.GetElementsByTagName("CKyDTu");

                if (DKTNList.Count == 0) {
                    XmlNode dncGeneral = xmlDoc.GetElementsByTagName("Invoice")[0];
                    XmlNode newDKTNNode = xmlDoc.CreateElement("CKyDTu", dncGeneral.NamespaceURI);
                    newDKTNNode.InnerXml = "";
                    xmlDoc.GetElementsByTagName("Invoice")[0].AppendChild(newDKTNNode);
                    DKTNList = xmlDoc.GetElementsByTagName("CKyDTu");
                }
                // The signature is appended after signing, outside the referenced InvoiceTemplate.
                DKTNList[0].AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;

            } catch (Exception ex) {
                string errorCode = "";
                // A failure during ComputeSignature starts as TOKENFAILED, but a
                // SerialNumberNotFound marker in the text overrides it.
                if (StepWork.ToLower().Trim().Equals("open")) {
                    errorCode = "TOKENFAILED";
                }
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }
        #endregion Do Sign



        /// <summary>
        /// Builds the text of an Object element holding a SigningTime property for a signature. The
        /// two ids and the local time, in "yyyy-MM-ddTHH:mm:ss" form, are concatenated unescaped,
        /// so the ids must not contain quotes or other characters that need XML escaping.
        /// </summary>
        public static string CreateObject(string signatureId, string signingTimeId) {
            return "<Object Id=\"" + signingTimeId + "\">"
                            + "<SignatureProperties Id=\"SigProps\" xmlns=\"\">"
                            + "<SignatureProperty Target=\"" + signatureId + "\">"
                            + "<SigningTime xmlns=\"http://example.org/#signatureProperties\">" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</SigningTime>"
                            + "</SignatureProperty>"
                            + "</SignatureProperties>"
                            + "</Object>";
        }


        public static DateTime DateTimeByUtcOffset(SignData objSignData, RQ_Common objRQ_Common, string addressAPIs) {
            string _SigningTime = "";
            // The request and API address are passed through to WA_Common_GetDTime unchanged.
            var _objRT_Common = CommonService.Instance.WA_Common_GetDTime(objRQ_Common, addressAPIs);
            if (_objRT_Common != null
                && _objRT_Common.c_K_DT_Sys != null
                && _objRT_Common.c_K_DT_Sys.Lst_c_K_DT_SysInfo != null
                && _objRT_Common.c_K_DT_Sys.Lst_c_K_DT_SysInfo.Count > 0) {
                // Only the first entry of Lst_c_K_DT_SysInfo is read; any further entries are
                // ignored.
                var objc_K_DT_SysInfo = _objRT_Common.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0];
                if (!CUtils.IsNullOrEmpty(objc_K_DT_SysInfo.Remark)) {
                    _SigningTime = objc_K_DT_SysInfo.Remark.Trim();
                }
            }
            double _time_offset = 7;
            if (!CUtils.IsNullOrEmpty(objSignData.UtcOffset)) {
                _time_offset = Convert.ToDouble(CUtils.StrValue(objSignData.UtcOffset));
            }
            // CUtils.ConvertingUTCToLocalTime receives both the time text and the offset; its
            // handling of an empty time text is its own.
            return CUtils.ConvertingUTCToLocalTime(_SigningTime, _time_offset);
        }




        /// <summary>
        /// Ký nội dung THUE
        /// Kí <SIGNATURE> cấp ND đối với TDiep 100
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="cert"></param>
        /// <returns>string.</returns>
        public static JsonResultEntry<string> Do_SignXML_TVAN_TCT_HDDT_TDiep100(XmlDocument xmlDoc, X509Certificate2 cert, SignData objSignData) {
            // Each call gets a fresh SigningTime-guid id for the DataObject, so the second
            // reference below points at that object alone.
            string SigningTime = "SigningTime-" + Guid.NewGuid().ToString();
            string signatureId = "proid";
            string StepWork = "";
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            // Signs the DLTKhai element of a TDiep message, plus a signed SigningTime property,
            // and stores the Signature under TKhai/DSCKS/NNT.
            try {
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }                
                //1. Lấy chữ ký.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;


                //2. Tìm node để ký.
                string findXPathString = string.Format("{0}", "TDiep/DLieu/TKhai/DLTKhai");
                // The XPath has no namespace prefixes, so it only matches when TDiep and its
                // descendants have no namespace. If DLTKhai is missing, the null node makes the
                // attribute check below throw and the catch reports it.
                XmlNode xmlNode_DLTKhai = xmlDoc.SelectSingleNode(findXPathString);


                //3.0 Thực hiện ký.
                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                // The RSA key from the certificate signs SignedInfo, which covers both references
                // added below.
                signedXml.SigningKey = key;

                // These nodes are created in xmlDoc but not attached to the document tree. Only
                // the SignatureProperties subtree ends up in the signature, through the
                // DataObject.
                XmlElement objXmlElement = xmlDoc.CreateElement("Object", @"http://www.w3.org/2000/09/xmldsig#");
                var _signatureProperties = xmlDoc.CreateElement("SignatureProperties");
                _signatureProperties.SetAttribute("Id", "SigProps");
                objXmlElement.AppendChild(_signatureProperties);
                var _signatureProperty = xmlDoc.CreateElement("SignatureProperty");
                // Target "#proid" names the Signature's own Id, which is set to the same fixed
                // signatureId further down.
                _signatureProperty.SetAttribute("Target", string.Format("#{0}", signatureId));
                _signatureProperties.AppendChild(_signatureProperty);
                var _SigningTime = xmlDoc.CreateElement("SigningTime");
                _SigningTime.SetAttribute("xmlns", "http://example.org/#signatureProperties");
                // The SigningTime text is objSignData.SigningTime exactly as the caller sent it.
                // Nothing in this method defaults or reformats it.
                _SigningTime.InnerText = string.Format("{0}", objSignData.SigningTime);
                _signatureProperty.AppendChild(_SigningTime);
                // The DataObject becomes an Object element inside the Signature with Id
                // SigningTime-guid. That Id is what the second reference points to.
                Xml_Signer.DataObject objData = new Xml_Signer.DataObject();
                // SelectNodes(".") yields a list holding just the SignatureProperties element,
                // which is the XmlNodeList form DataObject.Data takes.
                objData.Data = _signatureProperties.SelectNodes(".");
                objData.Id = SigningTime;
                signedXml.AddObject(objData);

                Xml_Signer.Signature signature = signedXml.Signature;
                signature.Id = signatureId;
                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // The attribute looked up here is Id with a capital I. A missing one is created as
                // ID-guid, while an existing Id is kept as it is, unlike the ID1 rewrite in the
                // older helpers.
                if (xmlNode_DLTKhai.Attributes["Id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "Id", "");
                    NewAtrributeNode.Value = "ID-" + Guid.NewGuid().ToString();
                    xmlNode_DLTKhai.Attributes.SetNamedItem(NewAtrributeNode);
                }

                // The first reference digests the DLTKhai element through its Id.
                reference.Uri = string.Format("#{0}", xmlNode_DLTKhai.Attributes["Id"].Value);//Hệ thống ký vào vị trí này.

                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                signature.SignedInfo.AddReference(reference);

                // The second reference digests the SigningTime object, so changing the time
                // afterwards invalidates the signature.
                var _reference = new Xml_Signer.Reference();
                _reference.Uri = string.Format("#{0}", SigningTime);
                var _xmlDsigEnvelopedSignatureTransform = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                _reference.AddTransform(_xmlDsigEnvelopedSignatureTransform);
                var _xmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                _reference.AddTransform(_xmlDsigC14NTransform);
                signature.SignedInfo.AddReference(_reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                // StepWork brackets ComputeSignature so that a failure of the key operation is
                // tagged TOKENFAILED in the catch.
                StepWork = "open";

                signedXml.ComputeSignature();
                StepWork = "";
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                //3.1. Tìm node cần add chữ kí
                XmlNodeList DSKSTList = xmlDoc.GetElementsByTagName("DSCKS");
                XmlNode NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/TKhai/DSCKS/NNT");
                if (DSKSTList != null && DSKSTList.Count > 0) {
                    if (NSThueNode == null) {
                        XmlNode newNSThueNode = xmlDoc.CreateElement("NNT", DSKSTList[0].NamespaceURI);
                        newNSThueNode.InnerXml = "";
                        DSKSTList[0].AppendChild(newNSThueNode);
                        // The path is queried again after the append, so NSThueNode refers to the
                        // node now in the tree.
                        NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/TKhai/DSCKS/NNT");
                    }
                }

                //3.2. Add chữ ký.
                NSThueNode.AppendChild(xmlDigitalSignature);
                // OuterXml now holds the Signature inside NNT, after the signed DLTKhai.
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // A failure while StepWork was "open" starts as TOKENFAILED; marker words in the
                // exception text can still override it.
                string errorCode = "";
                if (StepWork.ToLower().Trim().Equals("open")) {
                    errorCode = "TOKENFAILED";
                }
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Same signing as the TDiep100 helper, but for a document whose root is TKhai rather than
        /// a TDiep wrapper. The signing time is the local time at the call rather than a caller
        /// value.
        /// </summary>
        public static JsonResultEntry<string> Do_SignXML_TVAN_TCT_HDDT_TDiep100_Sign_Content(XmlDocument xmlDoc, X509Certificate2 cert) {
            string SigningTime = "SigningTime-" + Guid.NewGuid().ToString();
            string signatureId = "proid";
            string StepWork = "";
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }
                //1. Lấy chữ ký.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;


                //2. Tìm node để ký.
                string findXPathString = string.Format("{0}", "TKhai/DLTKhai");
                // The path starts at TKhai, so the document root must be an unqualified TKhai
                // element holding DLTKhai.
                XmlNode xmlNode_DLTKhai = xmlDoc.SelectSingleNode(findXPathString);


                //3.0 Thực hiện ký.
                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                signedXml.SigningKey = key;
                XmlElement objXmlElement = xmlDoc.CreateElement("Object", @"http://www.w3.org/2000/09/xmldsig#");
                var _signatureProperties = xmlDoc.CreateElement("SignatureProperties");
                _signatureProperties.SetAttribute("Id", "SigProps");
                objXmlElement.AppendChild(_signatureProperties);
                var _signatureProperty = xmlDoc.CreateElement("SignatureProperty");
                _signatureProperty.SetAttribute("Target", string.Format("#{0}", signatureId));
                _signatureProperties.AppendChild(_signatureProperty);
                var _SigningTime = xmlDoc.CreateElement("SigningTime");
                _SigningTime.SetAttribute("xmlns", "http://example.org/#signatureProperties");
                // DateTime.Now is read once, so the date and time parts come from the same
                // instant, joined as "yyyy-MM-ddTHH:mm:ss".
                var _nowdatetime = DateTime.Now;
                _SigningTime.InnerText = string.Format("{0}T{1}", _nowdatetime.ToString("yyyy-MM-dd"), _nowdatetime.ToString("HH:mm:ss"));
                _signatureProperty.AppendChild(_SigningTime);
                Xml_Signer.DataObject objData = new Xml_Signer.DataObject();
                // The property list passed to DataObject is just the SignatureProperties element,
                // found as the context node.
                objData.Data = _signatureProperties.SelectNodes(".");
                objData.Id = SigningTime;
                signedXml.AddObject(objData);

                Xml_Signer.Signature signature = signedXml.Signature;
                signature.Id = signatureId;
                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // An Id of the form ID-guid is added only when DLTKhai has none.
                if (xmlNode_DLTKhai.Attributes["Id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "Id", "");
                    NewAtrributeNode.Value = "ID-" + Guid.NewGuid().ToString();
                    xmlNode_DLTKhai.Attributes.SetNamedItem(NewAtrributeNode);
                }

                // The first reference covers DLTKhai; the second covers the signing time object.
                reference.Uri = string.Format("#{0}", xmlNode_DLTKhai.Attributes["Id"].Value);//Hệ thống ký vào vị trí này.

                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                signature.SignedInfo.AddReference(reference);

                var _reference = new Xml_Signer.Reference();
                // The second reference's fragment is the fresh SigningTime-guid Id given to the
                // DataObject.
                _reference.Uri = string.Format("#{0}", SigningTime);
                var _xmlDsigEnvelopedSignatureTransform = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                _reference.AddTransform(_xmlDsigEnvelopedSignatureTransform);
                var _xmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                _reference.AddTransform(_xmlDsigC14NTransform);
                signature.SignedInfo.AddReference(_reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                // Only a failure in ComputeSignature counts as a token failure here.
                StepWork = "open";

                signedXml.ComputeSignature();
                StepWork = "";
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                //3.1. Tìm node cần add chữ kí
                XmlNodeList DSKSTList = xmlDoc.GetElementsByTagName("DSCKS");
                // The NNT container sits under TKhai/DSCKS and is created under the first DSCKS
                // when missing. A document without DSCKS makes the append below throw.
                XmlNode NSThueNode = xmlDoc.SelectSingleNode("TKhai/DSCKS/NNT");
                if (DSKSTList != null && DSKSTList.Count > 0) {
                    if (NSThueNode == null) {
                        XmlNode newNSThueNode = xmlDoc.CreateElement("NNT", DSKSTList[0].NamespaceURI);
                        newNSThueNode.InnerXml = "";
                        DSKSTList[0].AppendChild(newNSThueNode);
                        NSThueNode = xmlDoc.SelectSingleNode("TKhai/DSCKS/NNT");
                    }
                }

                //3.2. Add chữ ký.
                NSThueNode.AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // Error classification follows the TDiep100 helper: StepWork first, then
                // SerialNumberNotFound, then TOKENFAILED in the text.
                string errorCode = "";
                if (StepWork.ToLower().Trim().Equals("open")) {
                    errorCode = "TOKENFAILED";
                }
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Signs DLTKhai under TDiep/DLieu/TKhai with a single reference and no SigningTime object,
        /// and stores the Signature under TKhai/DSCKS/NNT. The Signature still carries Id proid.
        /// </summary>
        public static JsonResultEntry<string> Do_SignXML_TVAN_TCT_HDDT_BK(XmlDocument xmlDoc, X509Certificate2 cert) {
            string StepWork = "";
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }
                //1. Lấy chữ ký.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;


                //2. Tìm node để ký.
                string findXPathString = string.Format("{0}", "TDiep/DLieu/TKhai/DLTKhai");
                // Unprefixed XPath: DLTKhai must be reachable from an unqualified TDiep root, or
                // the attribute access below throws.
                XmlNode xmlNode_DLTKhai = xmlDoc.SelectSingleNode(findXPathString);


                //3.0 Thực hiện ký.
                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                signedXml.SigningKey = key;
                Xml_Signer.Signature signature = signedXml.Signature;
                string signatureId = "proid";
                // The Signature gets Id proid even though no property in this variant targets it.
                signature.Id = signatureId;
                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // A missing Id becomes ID-guid; an existing one is reused as the reference target.
                if (xmlNode_DLTKhai.Attributes["Id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "Id", "");
                    NewAtrributeNode.Value = "ID-" + Guid.NewGuid().ToString();
                    xmlNode_DLTKhai.Attributes.SetNamedItem(NewAtrributeNode);
                }

                reference.Uri = "#" + xmlNode_DLTKhai.Attributes["Id"].Value;//Hệ thống ký vào vị trí này.
                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                // This is the only reference, so the signature covers DLTKhai and nothing else.
                signature.SignedInfo.AddReference(reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                StepWork = "open";

                // With StepWork set to "open", a failure of the key operation is classified as
                // TOKENFAILED.
                signedXml.ComputeSignature();
                StepWork = "";
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                //3.1. Tìm node cần add chữ kí
                XmlNodeList DSKSTList = xmlDoc.GetElementsByTagName("DSCKS");
                // NNT is created under the first DSCKS when missing; a document without DSCKS
                // fails at the append below.
                XmlNode NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/TKhai/DSCKS/NNT");
                if (DSKSTList != null && DSKSTList.Count > 0) {
                    if (NSThueNode == null) {
                        XmlNode newNSThueNode = xmlDoc.CreateElement("NNT", DSKSTList[0].NamespaceURI);
                        newNSThueNode.InnerXml = "";
                        DSKSTList[0].AppendChild(newNSThueNode);
                        NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/TKhai/DSCKS/NNT");
                    }
                }

                //3.2. Add chữ ký.
                NSThueNode.AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // errorCode is set from StepWork first, then possibly replaced by a marker found
                // in the exception text.
                string errorCode = "";
                if (StepWork.ToLower().Trim().Equals("open")) {
                    errorCode = "TOKENFAILED";
                }
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }







        /// <summary>
        /// Ký nội dung THUE
        /// Kí <SIGNATURE> cấp ND đối với TDiep 200
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="cert"></param>
        /// <returns>string.</returns>
        public static JsonResultEntry<string> Do_SignXML_TVAN_TCT_HDDT_TDiep200(XmlDocument xmlDoc, X509Certificate2 cert, SignData objSignData) {
            // Signs the DLHDon element of an invoice TDiep message with the caller's signing time
            // and stores the Signature under HDon/DSCKS/NBan. It is reached from SignXML_Documents
            // for codes 200, 203 and their _C variants.
            string SigningTime = "SigningTime-" + Guid.NewGuid().ToString();
            string signatureId = "proid";
            string StepWork = "";
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }                
                //1. Lấy chữ ký.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;


                //2. Tìm node để ký.
                string findXPathString = string.Format("{0}", "TDiep/DLieu/HDon/DLHDon");
                // The target is TDiep/DLieu/HDon/DLHDon, matched without namespaces. If it is
                // missing, the Id check below throws.
                XmlNode xmlNode_DLTKhai = xmlDoc.SelectSingleNode(findXPathString);


                //3.0 Thực hiện ký.
                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                signedXml.SigningKey = key;

                XmlElement objXmlElement = xmlDoc.CreateElement("Object", @"http://www.w3.org/2000/09/xmldsig#");
                var _signatureProperties = xmlDoc.CreateElement("SignatureProperties");
                _signatureProperties.SetAttribute("Id", "SigProps");
                objXmlElement.AppendChild(_signatureProperties);
                var _signatureProperty = xmlDoc.CreateElement("SignatureProperty");
                _signatureProperty.SetAttribute("Target", string.Format("#{0}", signatureId));
                _signatureProperties.AppendChild(_signatureProperty);
                var _SigningTime = xmlDoc.CreateElement("SigningTime");
                _SigningTime.SetAttribute("xmlns", "http://example.org/#signatureProperties");
                // The signing time text is copied from objSignData.SigningTime unchanged, as in
                // the TDiep100 helper.
                _SigningTime.InnerText = string.Format("{0}", objSignData.SigningTime);
                _signatureProperty.AppendChild(_SigningTime);
                Xml_Signer.DataObject objData = new Xml_Signer.DataObject();
                objData.Data = _signatureProperties.SelectNodes(".");
                objData.Id = SigningTime;
                // The SigningTime object is added to the Signature before the references, and its
                // Id is the fresh SigningTime-guid value.
                signedXml.AddObject(objData);

                Xml_Signer.Signature signature = signedXml.Signature;
                signature.Id = signatureId;
                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // An existing Id on DLHDon is kept as the reference target; otherwise ID-guid is
                // added.
                if (xmlNode_DLTKhai.Attributes["Id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "Id", "");
                    NewAtrributeNode.Value = "ID-" + Guid.NewGuid().ToString();
                    xmlNode_DLTKhai.Attributes.SetNamedItem(NewAtrributeNode);
                }

                reference.Uri = string.Format("#{0}", xmlNode_DLTKhai.Attributes["Id"].Value);//Hệ thống ký vào vị trí này.

                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                signature.SignedInfo.AddReference(reference);

                var _reference = new Xml_Signer.Reference();
                // The second reference ties the SigningTime object into the signature, so the time
                // cannot be changed without breaking it.
                _reference.Uri = string.Format("#{0}", SigningTime);
                var _xmlDsigEnvelopedSignatureTransform = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                _reference.AddTransform(_xmlDsigEnvelopedSignatureTransform);
                var _xmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                _reference.AddTransform(_xmlDsigC14NTransform);
                signature.SignedInfo.AddReference(_reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                StepWork = "open";

                signedXml.ComputeSignature();
                StepWork = "";
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                //3.1. Tìm node cần add chữ kí
                XmlNodeList DSKSTList = xmlDoc.GetElementsByTagName("DSCKS");
                // For invoices the container is NBan under HDon/DSCKS, not NNT. It is created
                // under the first DSCKS when missing.
                XmlNode NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/HDon/DSCKS/NBan");
                if (DSKSTList != null && DSKSTList.Count > 0) {
                    if (NSThueNode == null) {
                        XmlNode newNSThueNode = xmlDoc.CreateElement("NBan", DSKSTList[0].NamespaceURI);
                        newNSThueNode.InnerXml = "";
                        DSKSTList[0].AppendChild(newNSThueNode);
                        NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/HDon/DSCKS/NBan");
                    }
                }

                //3.2. Add chữ ký.
                NSThueNode.AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // Same classification as the other TDiep helpers: StepWork, then
                // SerialNumberNotFound, then TOKENFAILED.
                string errorCode = "";
                if (StepWork.ToLower().Trim().Equals("open")) {
                    errorCode = "TOKENFAILED";
                }
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }

        /// <summary>
        /// Builds the same signature as the TDiep100 content helper, targeting TKhai/DLTKhai with
        /// the local time as SigningTime, and stores it under TKhai/DSCKS/NNT. SignXML_Documents
        /// sends 200_C and 203_C to the TDiep200 helper, not here.
        /// </summary>
        public static JsonResultEntry<string> Do_SignXML_TVAN_TCT_HDDT_TDiep200_Sign_Content(XmlDocument xmlDoc, X509Certificate2 cert) {
            string SigningTime = "SigningTime-" + Guid.NewGuid().ToString();
            string signatureId = "proid";
            string StepWork = "";
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }                
                //1. Lấy chữ ký.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;


                //2. Tìm node để ký.
                string findXPathString = string.Format("{0}", "TKhai/DLTKhai");
                // The path is TKhai/DLTKhai, so this method expects a TKhai root, not an HDon
                // invoice.
                XmlNode xmlNode_DLTKhai = xmlDoc.SelectSingleNode(findXPathString);


                //3.0 Thực hiện ký.
                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                signedXml.SigningKey = key;
                XmlElement objXmlElement = xmlDoc.CreateElement("Object", @"http://www.w3.org/2000/09/xmldsig#");
                var _signatureProperties = xmlDoc.CreateElement("SignatureProperties");
                _signatureProperties.SetAttribute("Id", "SigProps");
                objXmlElement.AppendChild(_signatureProperties);
                var _signatureProperty = xmlDoc.CreateElement("SignatureProperty");
                _signatureProperty.SetAttribute("Target", string.Format("#{0}", signatureId));
                _signatureProperties.AppendChild(_signatureProperty);
                var _SigningTime = xmlDoc.CreateElement("SigningTime");
                _SigningTime.SetAttribute("xmlns", "http://example.org/#signatureProperties");
                // One DateTime.Now read supplies both halves of the "yyyy-MM-ddTHH:mm:ss" signing
                // time.
                var _nowdatetime = DateTime.Now;
                _SigningTime.InnerText = string.Format("{0}T{1}", _nowdatetime.ToString("yyyy-MM-dd"), _nowdatetime.ToString("HH:mm:ss"));
                _signatureProperty.AppendChild(_SigningTime);
                Xml_Signer.DataObject objData = new Xml_Signer.DataObject();
                objData.Data = _signatureProperties.SelectNodes(".");
                objData.Id = SigningTime;
                signedXml.AddObject(objData);

                Xml_Signer.Signature signature = signedXml.Signature;
                signature.Id = signatureId;
                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // The Id is added as ID-guid only when DLTKhai lacks one.
                if (xmlNode_DLTKhai.Attributes["Id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "Id", "");
                    NewAtrributeNode.Value = "ID-" + Guid.NewGuid().ToString();
                    xmlNode_DLTKhai.Attributes.SetNamedItem(NewAtrributeNode);
                }

                reference.Uri = string.Format("#{0}", xmlNode_DLTKhai.Attributes["Id"].Value);//Hệ thống ký vào vị trí này.

                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                signature.SignedInfo.AddReference(reference);

                var _reference = new Xml_Signer.Reference();
                _reference.Uri = string.Format("#{0}", SigningTime);
                var _xmlDsigEnvelopedSignatureTransform = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                _reference.AddTransform(_xmlDsigEnvelopedSignatureTransform);
                var _xmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                _reference.AddTransform(_xmlDsigC14NTransform);
                signature.SignedInfo.AddReference(_reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                StepWork = "open";

                // ComputeSignature covers both references, DLTKhai and the SigningTime object.
                signedXml.ComputeSignature();
                StepWork = "";
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                //3.1. Tìm node cần add chữ kí
                XmlNodeList DSKSTList = xmlDoc.GetElementsByTagName("DSCKS");
                // The signature lands in TKhai/DSCKS/NNT, created under the first DSCKS if
                // missing.
                XmlNode NSThueNode = xmlDoc.SelectSingleNode("TKhai/DSCKS/NNT");
                if (DSKSTList != null && DSKSTList.Count > 0) {
                    if (NSThueNode == null) {
                        XmlNode newNSThueNode = xmlDoc.CreateElement("NNT", DSKSTList[0].NamespaceURI);
                        newNSThueNode.InnerXml = "";
                        DSKSTList[0].AppendChild(newNSThueNode);
                        NSThueNode = xmlDoc.SelectSingleNode("TKhai/DSCKS/NNT");
                    }
                }

                //3.2. Add chữ ký.
                NSThueNode.AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // StepWork "open" at the time of failure starts errorCode as TOKENFAILED.
                string errorCode = "";
                if (StepWork.ToLower().Trim().Equals("open")) {
                    errorCode = "TOKENFAILED";
                }
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }






        /// <summary>
        /// Ký nội dung THUE
        /// Kí <SIGNATURE> cấp ND đối với TDiep 300
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="cert"></param>
        /// <returns>string.</returns>
        public static JsonResultEntry<string> Do_SignXML_TVAN_TCT_HDDT_TDiep300(XmlDocument xmlDoc, X509Certificate2 cert, SignData objSignData) {
            // Signs the DLTBao element of a notice TDiep message with the caller's signing time
            // and stores the Signature under TBao/DSCKS/NNT. It is reached from SignXML_Documents
            // for codes 300 and 300_C.
            string SigningTime = "SigningTime-" + Guid.NewGuid().ToString();
            string signatureId = "proid";
            string StepWork = "";
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }                
                //1. Lấy chữ ký.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;


                //2. Tìm node để ký.
                string findXPathString = string.Format("{0}", "TDiep/DLieu/TBao/DLTBao");
                // The target is TDiep/DLieu/TBao/DLTBao without namespaces; a missing node makes
                // the Id access below throw.
                XmlNode xmlNode_DLTKhai = xmlDoc.SelectSingleNode(findXPathString);


                //3.0 Thực hiện ký.
                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                signedXml.SigningKey = key;

                XmlElement objXmlElement = xmlDoc.CreateElement("Object", @"http://www.w3.org/2000/09/xmldsig#");
                var _signatureProperties = xmlDoc.CreateElement("SignatureProperties");
                _signatureProperties.SetAttribute("Id", "SigProps");
                objXmlElement.AppendChild(_signatureProperties);
                var _signatureProperty = xmlDoc.CreateElement("SignatureProperty");
                _signatureProperty.SetAttribute("Target", string.Format("#{0}", signatureId));
                _signatureProperties.AppendChild(_signatureProperty);
                var _SigningTime = xmlDoc.CreateElement("SigningTime");
                _SigningTime.SetAttribute("xmlns", "http://example.org/#signatureProperties");
                // objSignData.SigningTime is written as given into the signed SigningTime
                // property.
                _SigningTime.InnerText = string.Format("{0}", objSignData.SigningTime);
                _signatureProperty.AppendChild(_SigningTime);
                Xml_Signer.DataObject objData = new Xml_Signer.DataObject();
                objData.Data = _signatureProperties.SelectNodes(".");
                objData.Id = SigningTime;
                signedXml.AddObject(objData);

                Xml_Signer.Signature signature = signedXml.Signature;
                signature.Id = signatureId;
                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // DLTBao keeps an existing Id; otherwise it gets ID-guid.
                if (xmlNode_DLTKhai.Attributes["Id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "Id", "");
                    NewAtrributeNode.Value = "ID-" + Guid.NewGuid().ToString();
                    xmlNode_DLTKhai.Attributes.SetNamedItem(NewAtrributeNode);
                }

                reference.Uri = string.Format("#{0}", xmlNode_DLTKhai.Attributes["Id"].Value);//Hệ thống ký vào vị trí này.

                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                signature.SignedInfo.AddReference(reference);

                var _reference = new Xml_Signer.Reference();
                // The second reference points at the SigningTime object's fresh Id, binding the
                // time into the signature.
                _reference.Uri = string.Format("#{0}", SigningTime);
                var _xmlDsigEnvelopedSignatureTransform = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                _reference.AddTransform(_xmlDsigEnvelopedSignatureTransform);
                var _xmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                _reference.AddTransform(_xmlDsigC14NTransform);
                signature.SignedInfo.AddReference(_reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                StepWork = "open";

                signedXml.ComputeSignature();
                StepWork = "";
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                //3.1. Tìm node cần add chữ kí
                XmlNodeList DSKSTList = xmlDoc.GetElementsByTagName("DSCKS");
                // NNT is looked up under TBao/DSCKS and created under the first DSCKS when
                // missing.
                XmlNode NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/TBao/DSCKS/NNT");
                if (DSKSTList != null && DSKSTList.Count > 0) {
                    if (NSThueNode == null) {
                        XmlNode newNSThueNode = xmlDoc.CreateElement("NNT", DSKSTList[0].NamespaceURI);
                        newNSThueNode.InnerXml = "";
                        DSKSTList[0].AppendChild(newNSThueNode);
                        NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/TBao/DSCKS/NNT");
                    }
                }

                //3.2. Add chữ ký.
                NSThueNode.AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // errorCode is TOKENFAILED when ComputeSignature was running, unless a marker word
                // in the text overrides it.
                string errorCode = "";
                if (StepWork.ToLower().Trim().Equals("open")) {
                    errorCode = "TOKENFAILED";
                }
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }






        /// <summary>
        /// Ký nội dung THUE
        /// Kí <SIGNATURE> cấp ND đối với TDiep 400
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="cert"></param>
        /// <returns>string.</returns>
        public static JsonResultEntry<string> Do_SignXML_TVAN_TCT_HDDT_TDiep400(XmlDocument xmlDoc, X509Certificate2 cert, SignData objSignData) {
            // Signs the DLBTHop element of a summary TDiep message with the caller's signing time
            // and stores the Signature under BTHDLieu/DSCKS/NNT. SignXML_Documents sends codes 400
            // and 400_C here, as well as any code it does not recognise.
            string SigningTime = "SigningTime-" + Guid.NewGuid().ToString();
            string signatureId = "proid";
            string StepWork = "";
            JsonResultEntry<string> jsonResult = new JsonResultEntry<string>() {
                Success = false,
                Data = "",
                Exception = new ShowException {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };

            try {
                if (cert.PrivateKey == null) {
                    jsonResult.Exception = new ShowException { ErrorMessage = "Người dùng chọn CKS không đúng." };
                    return jsonResult;
                }
                //1. Lấy chữ ký.
                RSA key = (RSACryptoServiceProvider)cert.PrivateKey;


                //2. Tìm node để ký.
                string findXPathString = string.Format("{0}", "TDiep/DLieu/BTHDLieu/DLBTHop");
                // The target is TDiep/DLieu/BTHDLieu/DLBTHop, matched without namespaces, so an
                // unknown message that falls through to this helper fails here unless it has that
                // shape.
                XmlNode xmlNode_DLTKhai = xmlDoc.SelectSingleNode(findXPathString);


                //3.0 Thực hiện ký.
                //Init
                xmlDoc.PreserveWhitespace = true;

                //Sign
                Xml_Signer.SignedXml signedXml = new Xml_Signer.SignedXml(xmlDoc);
                signedXml.SigningKey = key;

                XmlElement objXmlElement = xmlDoc.CreateElement("Object", @"http://www.w3.org/2000/09/xmldsig#");
                var _signatureProperties = xmlDoc.CreateElement("SignatureProperties");
                _signatureProperties.SetAttribute("Id", "SigProps");
                objXmlElement.AppendChild(_signatureProperties);
                var _signatureProperty = xmlDoc.CreateElement("SignatureProperty");
                _signatureProperty.SetAttribute("Target", string.Format("#{0}", signatureId));
                _signatureProperties.AppendChild(_signatureProperty);
                var _SigningTime = xmlDoc.CreateElement("SigningTime");
                _SigningTime.SetAttribute("xmlns", "http://example.org/#signatureProperties");
                // The signing time comes from objSignData.SigningTime unchanged.
                _SigningTime.InnerText = string.Format("{0}", objSignData.SigningTime);
                _signatureProperty.AppendChild(_SigningTime);
                Xml_Signer.DataObject objData = new Xml_Signer.DataObject();
                objData.Data = _signatureProperties.SelectNodes(".");
                objData.Id = SigningTime;
                signedXml.AddObject(objData);

                Xml_Signer.Signature signature = signedXml.Signature;
                signature.Id = signatureId;
                Xml_Signer.Reference reference = new Xml_Signer.Reference();
                // An existing Id on DLBTHop is reused as the reference target; otherwise ID-guid
                // is added.
                if (xmlNode_DLTKhai.Attributes["Id"] == null) {
                    XmlNode NewAtrributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, "Id", "");
                    NewAtrributeNode.Value = "ID-" + Guid.NewGuid().ToString();
                    xmlNode_DLTKhai.Attributes.SetNamedItem(NewAtrributeNode);
                }

                reference.Uri = string.Format("#{0}", xmlNode_DLTKhai.Attributes["Id"].Value);//Hệ thống ký vào vị trí này.

                Xml_Signer.XmlDsigEnvelopedSignatureTransform env = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                Xml_Signer.XmlDsigC14NTransform _XmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                reference.AddTransform(_XmlDsigC14NTransform);
                signature.SignedInfo.AddReference(reference);

                var _reference = new Xml_Signer.Reference();
                // The SigningTime object is the second signed reference, so both the data and the
                // time are covered.
                _reference.Uri = string.Format("#{0}", SigningTime);
                var _xmlDsigEnvelopedSignatureTransform = new Xml_Signer.XmlDsigEnvelopedSignatureTransform(true);
                _reference.AddTransform(_xmlDsigEnvelopedSignatureTransform);
                var _xmlDsigC14NTransform = new Xml_Signer.XmlDsigC14NTransform();
                _reference.AddTransform(_xmlDsigC14NTransform);
                signature.SignedInfo.AddReference(_reference);

                Xml_Signer.KeyInfo keyInfo = new Xml_Signer.KeyInfo();
                Xml_Signer.RSAKeyValue rsaKey = new Xml_Signer.RSAKeyValue(key);
                keyInfo.AddClause(rsaKey);
                Xml_Signer.KeyInfoX509Data keyInfoData = new Xml_Signer.KeyInfoX509Data(cert);
                keyInfoData.AddSubjectName(cert.Subject);
                keyInfo.AddClause(keyInfoData);
                signature.KeyInfo = keyInfo;
                StepWork = "open";

                signedXml.ComputeSignature();
                StepWork = "";
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                //3.1. Tìm node cần add chữ kí
                XmlNodeList DSKSTList = xmlDoc.GetElementsByTagName("DSCKS");
                // NNT under BTHDLieu/DSCKS receives the signature and is created under the first
                // DSCKS when absent.
                XmlNode NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/BTHDLieu/DSCKS/NNT");
                if (DSKSTList != null && DSKSTList.Count > 0) {
                    if (NSThueNode == null) {
                        XmlNode newNSThueNode = xmlDoc.CreateElement("NNT", DSKSTList[0].NamespaceURI);
                        newNSThueNode.InnerXml = "";
                        DSKSTList[0].AppendChild(newNSThueNode);
                        NSThueNode = xmlDoc.SelectSingleNode("TDiep/DLieu/BTHDLieu/DSCKS/NNT");
                    }
                }

                //3.2. Add chữ ký.
                NSThueNode.AppendChild(xmlDigitalSignature);
                jsonResult.Success = true;
                jsonResult.Data = xmlDoc.OuterXml;
            } catch (Exception ex) {
                // errorCode follows the same order as the other helpers: StepWork first, then
                // SerialNumberNotFound, then TOKENFAILED in the exception text.
                string errorCode = "";
                if (StepWork.ToLower().Trim().Equals("open")) {
                    errorCode = "TOKENFAILED";
                }
                int position = 0;
                string _Msg = ex.Message + "\r\n" + ex.StackTrace;
                if (!CUtils.IsNullOrEmpty(_Msg)) {
                    position = _Msg.IndexOf("SerialNumberNotFound");
                    if (position >= 0) {
                        errorCode = "SerialNumberNotFound".ToUpper().Trim();
                    } else {
                        position = _Msg.IndexOf("TOKENFAILED");
                        if (position >= 0) {
                            errorCode = "TOKENFAILED".ToUpper().Trim();
                        } else {

                        }
                    }
                }
                jsonResult.Exception = new ShowException {
                    ErrorCode = errorCode,
                    ErrorMessage = CUtils.StrValue(ex.Message),
                    ErrorDetail = CUtils.StrValue(ex.StackTrace)
                };
            }
            return jsonResult;
        }
    }
}
