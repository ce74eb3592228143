/*
 * Exposes HTTP POST endpoints that inspect the signing certificate chosen on the local machine and
 * that sign either posted data or a downloaded file. Each certificate endpoint first loads gateway
 * settings through SignGate and reads the certificate from CertUtil. It then splits the
 * certificate's Issuer and Subject names into parts, asks a remote common service for the current
 * time, and accepts the certificate only if that time falls inside its validity window. The
 * signing endpoints branch on Type: "0" means base64 data routed by solution code to an
 * ElectronicSignature method, and any other value means a file fetched into fixed temp folders,
 * signed, then cleared. Every endpoint answers HTTP 200 and reports failure through Success and
 * Exception in the body.
 */
using selletia.Common;
using selletia.Common.Models;
using selletia.Common.ModelsUI;
using selletia.ESign.Application.Models;
using selletia.ESign.Application.Services;
using selletia.ESign.Application.Signature;            
using selletia.Signer;
using selletia.Signer.Models;
using selletia.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http;
using selletia.Common.Utils;
using System.IO;
using System.Threading;

namespace selletia.ESign.Application.Controllers
{
    /// <summary>
    /// Web API controller whose actions take their model from the request body and return a
    /// JsonResultEntry wrapping either certificate details or signing output. It calls SignGate to
    /// get gateway credentials and the API address for remote calls, and GetNextTId to stamp each
    /// remote request with a transaction id.
    /// </summary>
    public class SignatureController : ApiControllerBase
    {
        #region Certificate
        /// <summary>
        /// Returns details of the selected certificate only if the MST parsed from its subject
        /// equals the request's MST and the remote server time lies inside the certificate's
        /// validity period. SolutionCode, NetworkID, OrgID and MST must all be present; OrgID is
        /// only checked for presence here. The result starts as a failure holding an empty
        /// Certificate and an empty ShowException, so each failing branch only has to set a
        /// message.
        /// </summary>
        [AcceptVerbs("POST")]
        public HttpResponseMessage GetCertificateInfo([FromBody] CertificateInfo model)
        {
            CertificateInfo data = model;
            var result = new JsonResultEntry<Certificate>
            {
                Success = false
               ,
                Data = new Certificate()
                ,
                Exception = new ShowException()
            };
            try
            {
                // A null model or any blank required field falls through to the generic
                // processing-error message in the final else, not to a field-specific message.
                if (data != null && !CUtils.IsNullOrEmpty(data.SolutionCode)
                    && !CUtils.IsNullOrEmpty(data.NetworkID)
                    && !CUtils.IsNullOrEmpty(data.OrgID)
                    && !CUtils.IsNullOrEmpty(data.MST)
                    )
                {
                    // The three values that are passed on are re-read through StrValue and tested
                    // again. If any of them comes out empty at this point, the else branch further
                    // down reports the MST-empty message rather than the generic one.
                    String mst = CUtils.StrValue(data.MST);
                    String networkID = CUtils.StrValue(data.NetworkID);
                    String solutionCode = CUtils.StrValue(data.SolutionCode);
                    if (!CUtils.IsNullOrEmpty(mst) && !CUtils.IsNullOrEmpty(networkID) && !CUtils.IsNullOrEmpty(solutionCode))
                    {
                        // The lookup key is NetworkID plus SolutionCode. The SignGate returned
                        // here supplies GwUserCode, GwPassword and AddressAPIs for the time
                        // request further down.
                        SignGate SG = new SignGate();
                        SG.NetworkID = networkID;
                        SG.SolutionCode = solutionCode;
                        SignGate signgate = SignGate(SG);

                        // A null certificate from CertUtil is reported as the user not having
                        // chosen a certificate, with a "(cert is null)" suffix.
                        X509Certificate2 cert = CertUtil.GetCertificate();
                        if (cert != null)
                        {
                            String serialNumber = "";
                            String NotBefore = "";
                            String NotAfter = "";
                            String strIssuer = cert.Issuer;
                            String strSubject = cert.Subject;

                            Issuer issuer = new Issuer();
                            Subject subject = new Subject();
                            if (cert != null)
                            {
                                // A blank serial number is handled like a missing certificate, but
                                // with a "(SerialNumber is null)" suffix so the two cases can be
                                // told apart in the message.
                                if (!CUtils.IsNullOrEmpty(cert.SerialNumber))
                                {
                                    serialNumber = cert.SerialNumber.Trim();
                                    DateTime notBefore = cert.NotBefore;
                                    DateTime notAfter = cert.NotAfter;
                                    // The validity bounds are formatted as "yyyy-MM-dd HH:mm:ss"
                                    // for display, while the raw DateTime values are kept for the
                                    // time comparison. X509Certificate2 reports NotBefore and
                                    // NotAfter in the local time of the machine running this code.
                                    NotBefore = notBefore.ToString("yyyy-MM-dd HH:mm:ss");
                                    NotAfter = notAfter.ToString("yyyy-MM-dd HH:mm:ss");

                                    if (!CUtils.IsNullOrEmpty(strIssuer))
                                    {
                                        // The issuer name is split on commas, and CUtils.DNValue
                                        // picks the CN, O and C pieces out of the array. If the
                                        // issuer string is empty, the Issuer object stays with its
                                        // default values.
                                        string[] lst_Issuer = CUtils.StrSplit(strIssuer, ",");
                                        if (lst_Issuer.Length > 0)
                                        {
                                            issuer.CN = CUtils.DNValue(lst_Issuer, "CN");
                                            issuer.O = CUtils.DNValue(lst_Issuer, "O");
                                            issuer.C = CUtils.DNValue(lst_Issuer, "C");
                                        }
                                    }
                                    if (!CUtils.IsNullOrEmpty(strSubject))
                                    {
                                        // Each comma-separated subject piece is matched by
                                        // substring in a fixed order: C=, CN=, L=, E=, then the
                                        // =MST: marker. Only the first test that matches assigns
                                        // the value, and a later piece for the same field
                                        // overwrites an earlier one. The value is the second
                                        // element after splitting on "=", so a piece "L=City" sets
                                        // L to "City". A piece that carries none of these markers
                                        // is ignored.
                                        string[] lst_Subject = CUtils.StrSplit(strSubject, ",");
                                        if (lst_Subject.Length > 0)
                                        {
                                            for (int i = 0; i < lst_Subject.Length; i++)
                                            {
                                                String item = CUtils.StrValue(lst_Subject[i]);
                                                if (!CUtils.IsNullOrEmpty(item))
                                                {
                                                    if (item.IndexOf("C=") >= 0)
                                                    {
                                                        subject.C = CUtils.StrValue(CUtils.StrSplit(item, "=")[1]);
                                                    }
                                                    else if (item.IndexOf("CN=") >= 0)
                                                    {
                                                        subject.CN = CUtils.StrValue(CUtils.StrSplit(item, "=")[1]);
                                                    }
                                                    else if (item.IndexOf("L=") >= 0)
                                                    {
                                                        subject.L = CUtils.StrValue(CUtils.StrSplit(item, "=")[1]);
                                                    }
                                                    else if (item.IndexOf("E=") >= 0)
                                                    {
                                                        subject.E = CUtils.StrValue(CUtils.StrSplit(item, "=")[1]);
                                                    }
                                                    else
                                                    {
                                                        // Pieces that match none of the four attribute tests
                                                        // are checked for the "=MST:" marker, and the text
                                                        // after it becomes Subject.MST. For example, a piece
                                                        // "UID=MST:123" yields "123".
                                                        if (item.IndexOf("=MST:") >= 0)
                                                        {
                                                            subject.MST = CUtils.StrValue(CUtils.StrSplit(item, "=MST:")[1]);
                                                        }
                                                    }
                                                }
                                            }
                                            // Without an MST piece in the subject, the request
                                            // fails with its own not-found message and no time
                                            // request is made.
                                            if (!CUtils.IsNullOrEmpty(subject.MST))
                                            {
                                                // The comparison is an exact, case-sensitive
                                                // string.Equals against the request MST taken
                                                // through StrValue. A mismatch stops here without
                                                // calling the time service.
                                                if (!subject.MST.Equals(mst))
                                                {
                                                    result.Success = false;
                                                    result.Exception.ErrorMessage = "Agent - MST trong chứng thư số không trùng với MST của đơn vị.";
                                                }
                                                else
                                                {
                                                    String utcTime = "";
                                                    // The time request carries only the transaction id
                                                    // and the gateway credentials, and it is sent to the
                                                    // AddressAPIs taken from SignGate.
                                                    RQ_Common request = new RQ_Common
                                                    {
                                                        Tid = GetNextTId(),
                                                        GwUserCode = CUtils.StrValue(signgate.GwUserCode),
                                                        GwPassword = CUtils.StrValue(signgate.GwPassword)
                                                    };
                                                    RT_Common rs = CommonService.Instance.WA_Common_GetDTime(request, CUtils.StrValue(signgate.AddressAPIs));
                                                    // Only the first entry's Remark is used as the time
                                                    // text, trimmed. If the reply, its nested object,
                                                    // its list or the Remark is missing, utcTime keeps
                                                    // its initial value and is still passed to
                                                    // ConvertingUTCToLocalTime.
                                                    if (rs != null && rs.c_K_DT_Sys != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo.Count > 0)
                                                    {
                                                        c_K_DT_SysInfo info = rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0];
                                                        if (!CUtils.IsNullOrEmpty(info.Remark))
                                                        {
                                                            utcTime = info.Remark.Trim();
                                                        }
                                                    }
                                                    double utcOffset = 7;
                                                    if (!CUtils.IsNullOrEmpty(data.UtcOffset))
                                                    {
                                                        utcOffset = Convert.ToDouble(CUtils.StrValue(data.UtcOffset));
                                                    }
                                                    DateTime currTime = CUtils.ConvertingUTCToLocalTime(utcTime, utcOffset);
                                                    // Both spans are measured between currTime and a
                                                    // certificate bound by CUtils.TimeSpan. The
                                                    // certificate is accepted only when the NotBefore
                                                    // span is strictly positive and the NotAfter span
                                                    // strictly negative. A current time exactly on
                                                    // either bound gives zero and is therefore rejected.
                                                    double notBefore_TotalMilliseconds = CUtils.TimeSpan(currTime, notBefore).TotalMilliseconds;
                                                    double notAfter_TotalMilliseconds = CUtils.TimeSpan(currTime, notAfter).TotalMilliseconds;
                                                    // On success the serial number, both formatted
                                                    // dates, the parsed Issuer and Subject, and the raw
                                                    // issuer and subject strings are all copied into the
                                                    // result. Outside the window the result carries the
                                                    // expired message instead.
                                                    if (notBefore_TotalMilliseconds > 0 && notAfter_TotalMilliseconds < 0)
                                                    {
                                                        result.Success = true;
                                                        result.Data.SerialNumber = serialNumber;
                                                        result.Data.NotBefore = NotBefore;
                                                        result.Data.NotAfter = NotAfter;
                                                        result.Data.Issuer = issuer;
                                                        result.Data.Subject = subject;
                                                        result.Data.StrIssuer = strIssuer;
                                                        result.Data.StrSubject = strSubject;
                                                    }
                                                    else
                                                    {
                                                        result.Success = false;
                                                        result.Exception.ErrorMessage = "Agent - Chữ ký số hết hiệu lực.";
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                result.Success = false;
                                                result.Exception.ErrorMessage = "Agent - Không tìm thấy mã số thuế.";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        result.Success = false;
                                        result.Exception.ErrorMessage = "Agent - Không đọc được dữ liệu từ Token.";
                                    }
                                }
                                else
                                {
                                    result.Success = false;
                                    result.Exception.ErrorMessage = "Agent - Người dùng chưa chọn chữ ký số (SerialNumber is null).";
                                }
                            }
                        }
                        else
                        {
                            result.Success = false;
                            result.Exception.ErrorMessage = "Agent - Người dùng chưa chọn chữ ký số (cert is null).";
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.Exception.ErrorMessage = "Agent - Mã số thuế không được trống.";
                    }
                }
                else
                {
                    result.Success = false;
                    result.Exception.ErrorMessage = "Agent - Có lỗi xảy ra trong quá trình xử lý.";
                }
            }
            catch (Exception ex)
            {
                // AddException records the exception, and the method name is then put in front of
                // ErrorDetail so the caller can tell which endpoint raised it.
                result.AddException(ex);
                result.Exception.ErrorDetail = " GetCertificateInfo " + result.Exception.ErrorDetail;
            }
            finally
            {

            }

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Confirms that the selected certificate is registered under the request's OrgID before
        /// checking its validity. It looks up Mst_OrgCKS by the certificate serial number and OrgID
        /// through the remote service, and only a non-empty result goes on to the time test. Unlike
        /// GetCertificateInfo it does not compare any MST from the subject, and it fills only the C
        /// and CN parts of the subject.
        /// </summary>
        [AcceptVerbs("POST")]
        public HttpResponseMessage CheckCertificateInfo([FromBody] CertificateInfo model)
        {
            CertificateInfo data = model;
            var result = new JsonResultEntry<Certificate>
            {
                Success = false
               ,
                Data = new Certificate()
                ,
                Exception = new ShowException()
            };
            try
            {
                // NetworkID, OrgID, MST and SolutionCode must all be non-empty, although MST is
                // only checked for presence and plays no further part in this method.
                if (data != null && !CUtils.IsNullOrEmpty(data.NetworkID) && !CUtils.IsNullOrEmpty(data.OrgID) && !CUtils.IsNullOrEmpty(data.MST)
                        && !CUtils.IsNullOrEmpty(data.SolutionCode))
                {
                    SignGate SG = new SignGate();
                    SG.NetworkID = CUtils.StrValue(data.NetworkID);
                    SG.SolutionCode = CUtils.StrValue(data.SolutionCode);
                    SignGate signgate = SignGate(SG);

                    // The certificate is read before any remote call. A null certificate or a
                    // blank serial number ends the request without contacting the registration or
                    // time services.
                    X509Certificate2 cert = CertUtil.GetCertificate();
                    if (cert != null)
                    {
                        String serialNumber = "";
                        String NotBefore = "";
                        String NotAfter = "";
                        String strIssuer = cert.Issuer;
                        String strSubject = cert.Subject;
                        
                        Issuer issuer = new Issuer();
                        Subject subject = new Subject();
                        if (!CUtils.IsNullOrEmpty(cert.SerialNumber))
                        {
                            serialNumber = cert.SerialNumber.Trim();
                            // The search carries only CANumber, set to the trimmed serial number,
                            // and OrgID. MST is left unassigned, so the where clause built from it
                            // holds just those two conditions.
                            Mst_OrgCKSSearch MO = new Mst_OrgCKSSearch();
                            MO.CANumber = serialNumber;
                            MO.OrgID = data.OrgID;

                            
                            string strWhereClause = strWhereClause_Mst_OrgCKS(MO);
                            // The query asks for at most one record ("1") with all columns ("*").
                            // Only whether any row comes back is checked, not the row's content,
                            // and the gateway and WA credentials from SignGate authenticate the
                            // call.
                            RQ_Mst_OrgCKS request = new RQ_Mst_OrgCKS
                            {
                                Tid = GetNextTId(),
                                GwUserCode = CUtils.StrValue(signgate.GwUserCode),
                                GwPassword = CUtils.StrValue(signgate.GwPassword),
                                WAUserCode = CUtils.StrValue(signgate.WAUserCode),
                                WAUserPassword = CUtils.StrValue(signgate.WAUserPassword),
                                FuncType = null,
                                Ft_RecordStart = Ft_RecordStart,
                                Ft_RecordCount = "1",
                                Ft_WhereClause = strWhereClause,
                                Ft_Cols_Upd = null,

                                Rt_Cols_Mst_OrgCKS = "*",
                                Mst_OrgCKS = null
                            };
                            // A null reply from WA_Mst_OrgCKS_Get raises an exception on the next
                            // line, which the catch block handles. A missing or empty list gives
                            // the not-registered message.
                            RT_Mst_OrgCKS response = Mst_OrgCKSService.Instance.WA_Mst_OrgCKS_Get(request, CUtils.StrValue(signgate.AddressAPIs));
                            if (response.Lst_Mst_OrgCKS != null && response.Lst_Mst_OrgCKS.Count > 0)
                            {
                                // Dates and names are read only after registration is confirmed.
                                // The subject here is read through DNValue for C and CN alone, so
                                // Subject.L, E and MST stay unset in this endpoint's response.
                                DateTime notBefore = cert.NotBefore;
                                DateTime notAfter = cert.NotAfter;
                                NotBefore = notBefore.ToString("yyyy-MM-dd HH:mm:ss");
                                NotAfter = notAfter.ToString("yyyy-MM-dd HH:mm:ss");

                                if (!CUtils.IsNullOrEmpty(strIssuer))
                                {
                                    string[] lst_Issuer = CUtils.StrSplit(strIssuer, ",");
                                    if (lst_Issuer.Length > 0)
                                    {
                                        issuer.CN = CUtils.DNValue(lst_Issuer, "CN");
                                        issuer.O = CUtils.DNValue(lst_Issuer, "O");
                                        issuer.C = CUtils.DNValue(lst_Issuer, "C");
                                    }
                                }
                                if (!CUtils.IsNullOrEmpty(strSubject))
                                {
                                    string[] lst_Subject = CUtils.StrSplit(strSubject, ",");
                                    if (lst_Subject.Length > 0)
                                    {
                                        subject.C = CUtils.DNValue(lst_Subject, "C");
                                        subject.CN = CUtils.DNValue(lst_Subject, "CN");
                                    }
                                }
                                // This step repeats the server-time lookup and window test of
                                // GetCertificateInfo, with the same 7-hour default offset and the
                                // same strict inequalities on both bounds.
                                String utcTime = "";
                                RQ_Common r_common = new RQ_Common
                                {
                                    Tid = GetNextTId(),
                                    GwUserCode = CUtils.StrValue(signgate.GwUserCode),
                                    GwPassword = CUtils.StrValue(signgate.GwPassword)
                                };
                                RT_Common rs_common = CommonService.Instance.WA_Common_GetDTime(r_common, CUtils.StrValue(signgate.AddressAPIs));
                                if (rs_common != null && rs_common.c_K_DT_Sys != null && rs_common.c_K_DT_Sys.Lst_c_K_DT_SysInfo != null && rs_common.c_K_DT_Sys.Lst_c_K_DT_SysInfo.Count > 0)
                                {
                                    c_K_DT_SysInfo info = rs_common.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0];
                                    if (!CUtils.IsNullOrEmpty(info.Remark))
                                    {
                                        utcTime = info.Remark.Trim();
                                    }
                                }
                                double utcOffset = 7;
                                if (!CUtils.IsNullOrEmpty(data.UtcOffset))
                                {
                                    utcOffset = Convert.ToDouble(CUtils.StrValue(data.UtcOffset));
                                }
                                DateTime currTime = CUtils.ConvertingUTCToLocalTime(utcTime, utcOffset);
                                double notBefore_TotalMilliseconds = CUtils.TimeSpan(currTime, notBefore).TotalMilliseconds;
                                double notAfter_TotalMilliseconds = CUtils.TimeSpan(currTime, notAfter).TotalMilliseconds;
                                
                                if (notBefore_TotalMilliseconds > 0 && notAfter_TotalMilliseconds < 0)
                                {
                                    result.Success = true;
                                    result.Data.SerialNumber = serialNumber;
                                    result.Data.NotBefore = NotBefore;
                                    result.Data.NotAfter = NotAfter;
                                    result.Data.Issuer = issuer;
                                    result.Data.Subject = subject;
                                    result.Data.StrIssuer = strIssuer;
                                    result.Data.StrSubject = strSubject;
                                }
                                else
                                {
                                    result.Success = false;
                                    result.Exception.ErrorMessage = "Agent - Chữ ký số hết hiệu lực.";
                                }
                            }
                            else
                            {
                                result.Success = false;
                                String msg = "Agent - Chữ ký số chưa được đăng ký.";
                                result.Exception.ErrorMessage = msg;
                            }
                        }
                        else
                        {
                            result.Success = false;
                            result.Exception.ErrorMessage = "Agent - Người dùng chưa chọn chữ ký số (SerialNumber is null).";
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.Exception.ErrorMessage = "Agent - Người dùng chưa chọn chữ ký số (cert is null).";
                    }
                }
                else
                {
                    result.Success = false;
                    result.Exception.ErrorMessage = "Agent - Có lỗi xảy ra trong quá trình xử lý.";
                }
            }
            catch (Exception ex)
            {
                // Besides recording the exception and tagging ErrorDetail with the method name,
                // this endpoint blanks ErrorMessage, so the caller receives only the detail text.
                result.AddException(ex);
                result.Exception.ErrorDetail = " CheckCertificateInfo " + result.Exception.ErrorDetail;
                result.Exception.ErrorMessage = "";
            }
            finally
            {

            }

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Reads the selected certificate without tying it to any organisation. It needs only
        /// NetworkID and SolutionCode, skips both the registration lookup and the MST comparison,
        /// and hands back the MST found in the subject through Data.MST, along with the serial
        /// number, dates, issuer and subject. The raw issuer and subject strings are not copied
        /// into the result here.
        /// </summary>
        [AcceptVerbs("POST")]
        public HttpResponseMessage CheckCertificateInfoSearch([FromBody] CertificateInfo model)
        {
            CertificateInfo data = model;
            var result = new JsonResultEntry<Certificate>
            {
                Success = false
               ,
                Data = new Certificate()
                ,
                Exception = new ShowException()
            };
            try
            {
                if (data != null && !CUtils.IsNullOrEmpty(data.NetworkID)
                        && !CUtils.IsNullOrEmpty(data.SolutionCode))
                {    
                    SignGate SG = new SignGate();
                    SG.NetworkID = CUtils.StrValue(data.NetworkID);
                    SG.SolutionCode = CUtils.StrValue(data.SolutionCode);
                    SignGate signgate = SignGate(SG);

                    // As in the other two endpoints, a null certificate and a blank serial number
                    // are the only reasons for failing before the time check. In this method both
                    // share one message without the detail suffix.
                    X509Certificate2 cert = CertUtil.GetCertificate();
                    if (cert != null)
                    {
                        String serialNumber = "";
                        String NotBefore = "";
                        String NotAfter = "";
                        String strIssuer = cert.Issuer;
                        String strSubject = cert.Subject;

                        Issuer issuer = new Issuer();
                        Subject subject = new Subject();
                        if (!CUtils.IsNullOrEmpty(cert.SerialNumber))
                        {
                            serialNumber = cert.SerialNumber.Trim();
                            DateTime notBefore = cert.NotBefore;
                            DateTime notAfter = cert.NotAfter;
                            NotBefore = notBefore.ToString("yyyy-MM-dd HH:mm:ss");
                            NotAfter = notAfter.ToString("yyyy-MM-dd HH:mm:ss");

                            if (!CUtils.IsNullOrEmpty(strIssuer))
                            {
                                string[] lst_Issuer = CUtils.StrSplit(strIssuer, ",");
                                if (lst_Issuer.Length > 0)
                                {
                                    issuer.CN = CUtils.DNValue(lst_Issuer, "CN");
                                    issuer.O = CUtils.DNValue(lst_Issuer, "O");
                                    issuer.C = CUtils.DNValue(lst_Issuer, "C");
                                }
                            }
                            if (!CUtils.IsNullOrEmpty(strSubject))
                            {
                                string[] lst_Subject = CUtils.StrSplit(strSubject, ",");
                                if (lst_Subject.Length > 0)
                                {
                                    // DNValue fills C and CN first. The loop below then overwrites
                                    // them for any piece matching the C= or CN= tests, and it also
                                    // picks up L, E and the MST marker.
                                    subject.C = CUtils.DNValue(lst_Subject, "C");
                                    subject.CN = CUtils.DNValue(lst_Subject, "CN");
                                    for (int i = 0; i < lst_Subject.Length; i++)
                                    {
                                        String item = CUtils.StrValue(lst_Subject[i]);
                                        if (!CUtils.IsNullOrEmpty(item))
                                        {
                                            if (item.IndexOf("C=") >= 0)
                                            {
                                                subject.C = CUtils.StrValue(CUtils.StrSplit(item, "=")[1]);
                                            }
                                            else if (item.IndexOf("CN=") >= 0)
                                            {
                                                subject.CN = CUtils.StrValue(CUtils.StrSplit(item, "=")[1]);
                                            }
                                            else if (item.IndexOf("L=") >= 0)
                                            {
                                                subject.L = CUtils.StrValue(CUtils.StrSplit(item, "=")[1]);
                                            }
                                            else if (item.IndexOf("E=") >= 0)
                                            {
                                                subject.E = CUtils.StrValue(CUtils.StrSplit(item, "=")[1]);
                                            }
                                            else
                                            {
                                                if (item.IndexOf("=MST:") >= 0)
                                                {
                                                    subject.MST = CUtils.StrValue(CUtils.StrSplit(item, "=MST:")[1]);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The time check runs even when the subject has no MST piece. Data.MST
                            // then holds whatever the loop left, possibly nothing.
                            String utcTime = "";
                            RQ_Common request = new RQ_Common
                            {
                                Tid = GetNextTId(),
                                GwUserCode = CUtils.StrValue(signgate.GwUserCode),
                                GwPassword = CUtils.StrValue(signgate.GwPassword)
                            };
                            RT_Common rs = CommonService.Instance.WA_Common_GetDTime(request, CUtils.StrValue(signgate.AddressAPIs));
                            if (rs != null && rs.c_K_DT_Sys != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo.Count > 0)
                            {
                                c_K_DT_SysInfo info = rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0];
                                if (!CUtils.IsNullOrEmpty(info.Remark))
                                {
                                    utcTime = info.Remark.Trim();
                                }
                            }
                            double utcOffset = 7;
                            if (!CUtils.IsNullOrEmpty(data.UtcOffset))
                            {
                                utcOffset = Convert.ToDouble(CUtils.StrValue(data.UtcOffset));
                            }
                            DateTime currTime = CUtils.ConvertingUTCToLocalTime(utcTime, utcOffset);
                            double notBefore_TotalMilliseconds = CUtils.TimeSpan(currTime, notBefore).TotalMilliseconds;
                            double notAfter_TotalMilliseconds = CUtils.TimeSpan(currTime, notAfter).TotalMilliseconds;
                            // The success and expiry rule is the same as in the other certificate
                            // endpoints: a strictly positive NotBefore span and a strictly
                            // negative NotAfter span.
                            if (notBefore_TotalMilliseconds > 0 && notAfter_TotalMilliseconds < 0)
                            {
                                result.Success = true;
                                result.Data.SerialNumber = serialNumber;
                                result.Data.MST = subject.MST;
                                result.Data.NotBefore = NotBefore;
                                result.Data.NotAfter = NotAfter;
                                result.Data.Issuer = issuer;
                                result.Data.Subject = subject;
                            }
                            else
                            {
                                result.Success = false;
                                result.Exception.ErrorMessage = "Agent - Chữ ký số hết hiệu lực.";
                            }
                        }
                        else
                        {
                            result.Success = false;
                            result.Exception.ErrorMessage = "Agent - Người dùng chưa chọn chữ ký số.";
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.Exception.ErrorMessage = "Agent - Người dùng chưa chọn chữ ký số.";
                    }
                }
                else
                {
                    result.Success = false;
                    result.Exception.ErrorMessage = "Agent - Có lỗi xảy ra trong quá trình xử lý.";
                }
            }
            catch (Exception ex)
            {
                // Unlike CheckCertificateInfo, ErrorMessage is not cleared after the exception is
                // recorded.
                result.AddException(ex);
                result.Exception.ErrorDetail = " CheckCertificateInfoSearch " + result.Exception.ErrorDetail;
            }
            finally
            {
                
            }

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Builds a filter string for the Mst_OrgCKS query by adding one equality condition for
        /// each non-empty search field. MST is qualified with the Mst_NNT alias, while OrgID and
        /// CANumber use the Mst_OrgCKS alias. How the conditions are quoted and joined is decided
        /// by the AddWhereClause extension on StringBuilder. Empty fields are simply skipped, so
        /// the string carries only the criteria the caller set.
        /// </summary>
        private string strWhereClause_Mst_OrgCKS(Mst_OrgCKSSearch data)
        {
            System.Text.StringBuilder sqlWhere = new System.Text.StringBuilder();
            string strServicesAlias_Mst_OrgCKS = "Mst_OrgCKS.";
            string strServicesAlias_Mst_NNT = "Mst_NNT.";
            if (!CUtils.IsNullOrEmpty(data.MST))
            {
                sqlWhere.AddWhereClause(strServicesAlias_Mst_NNT + "MST", CUtils.StrValue(data.MST), "=");
            }
            if (!CUtils.IsNullOrEmpty(data.OrgID))
            {
                sqlWhere.AddWhereClause(strServicesAlias_Mst_OrgCKS + "OrgID", CUtils.StrValue(data.OrgID), "=");
            }
            if (!CUtils.IsNullOrEmpty(data.CANumber))
            {
                sqlWhere.AddWhereClause(strServicesAlias_Mst_OrgCKS + "CANumber", CUtils.StrValue(data.CANumber), "=");
            }
            return sqlWhere.ToString();
        }

        /// <summary>
        /// Joins folder and fileName by plain concatenation, so folder must end with a separator.
        /// Both paths are resolved with Path.GetFullPath, and the result is accepted only if it
        /// stays inside folder and names something beyond it. Example: folder C:\T\temp\ with
        /// fileName ..\x.pdf resolves to C:\T\x.pdf, which lacks the C:\T\temp\ prefix, so
        /// ArgumentException is thrown. A null or empty fileName resolves to the folder itself and
        /// fails the length test. Because the base keeps its trailing separator, a sibling such as
        /// C:\T\temp2\ also fails the prefix test, which ignores case.
        /// </summary>
        private static string GetPathInFolder(string folder, string fileName)
        {
            string baseFull = Path.GetFullPath(folder);
            string fullPath = Path.GetFullPath(folder + fileName);
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) || fullPath.Length == baseFull.Length)
            {
                throw new ArgumentException("Invalid FileName.");
            }
            return fullPath;
        }
        #endregion

        #region Sign
        /// <summary>
        /// Signs either inline data or a downloaded file. When Type is "0", Data is base64-decoded
        /// in place and handed to Sign_TVAN, Sign_TVAN_TCT or SignXML_Documents according to the
        /// upper-cased SolutionCode; any other solution code leaves the initial failed response
        /// untouched. For other types, the file at UrlFile is downloaded into a temp folder and
        /// signed by SignFile without signature rectangles. This method sets no SigningTime on the
        /// file path.
        /// </summary>
        [AcceptVerbs("POST")]
        public HttpResponseMessage SignData_SignHDDT([FromBody] SignData model)
        {
            // The failed response with empty error fields is what the caller gets when no branch
            // replaces it, for example with an unknown solution code.
            JsonResultEntry<SignData> response = new JsonResultEntry<SignData>
            {
                Success = false
                   ,
                Data = new SignData()
                   ,
                Exception = new ShowException
                {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };
            SignData data = model;
            try
            {
                // A null Type throws on Equals, and the catch block reports it as an exception.
                string type = data.Type;
                string certSerial = data.CertSerial;
                if (CUtils.IsNullOrEmpty(certSerial))
                {
                    certSerial = "";
                }
                string solutionCode = CUtils.StrValue(data.SolutionCode);
                if (type.Equals("0"))
                {
                    // Decoding happens before the solution-code dispatch, so every inline signer
                    // receives the decoded payload in data.Data. Input that is not valid base64
                    // ends in the catch block.
                    data.Data = CUtils.Base64_Decode(data.Data);
                    // ToUpper makes the solution-code match case-insensitive; for example, "hddt"
                    // selects the HDDT branch.
                    if (solutionCode.ToUpper().Equals("KKT"))
                    {
                        response = ElectronicSignature.Sign_TVAN(data);
                    }
                    else
                    if (solutionCode.ToUpper().Equals("KKT_TCT"))
                    {
                        response = ElectronicSignature.Sign_TVAN_TCT(data);
                    }
                    else
                    if (solutionCode.ToUpper().Equals("HDDT"))
                    {
                        // Only the HDDT branch needs gateway settings. They are used to fetch the
                        // remote time that becomes the XML signing time.
                        SignGate SG = new SignGate();
                        SG.NetworkID = CUtils.StrValue(data.NetworkID);
                        SG.SolutionCode = CUtils.StrValue(data.SolutionCode);
                        SignGate signgate = SignGate(SG);

                        RQ_Common request = new RQ_Common
                        {
                            Tid = GetNextTId(),
                            GwUserCode = CUtils.StrValue(signgate.GwUserCode),
                            GwPassword = CUtils.StrValue(signgate.GwPassword)
                        };
                        String apiAddress = CUtils.StrValue(signgate.AddressAPIs);
                        String utcTime = "";
                        RT_Common rs = CommonService.Instance.WA_Common_GetDTime(request, apiAddress);
                        if (rs != null && rs.c_K_DT_Sys != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo.Count > 0)
                        {
                            c_K_DT_SysInfo info = rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0];
                            if (!CUtils.IsNullOrEmpty(info.Remark))
                            {
                                utcTime = info.Remark.Trim();
                            }
                        }
                        double utcOffset = 7;
                        if (!CUtils.IsNullOrEmpty(data.UtcOffset))
                        {
                            utcOffset = Convert.ToDouble(CUtils.StrValue(data.UtcOffset));
                        }
                        DateTime currTime = CUtils.ConvertingUTCToLocalTime(utcTime, utcOffset);
                        // SigningTime is the server time converted with the offset and written in
                        // the "yyyy-MM-ddTHH:mm:ss" pattern: the date and the time joined by "T",
                        // with no fractional seconds and no zone suffix.
                        String strDate = currTime.ToString("yyyy-MM-dd");
                        String strTimeStamp = currTime.ToString("HH:mm:ss");
                        String signingTime = String.Format("{0}T{1}", strDate, strTimeStamp);
                        data.SigningTime = signingTime;

                        // SignXML_Documents receives the decoded data together with the signing
                        // time, and its result replaces the initial response.
                        response = ElectronicSignature.SignXML_Documents(data);
                    }
                }
                else
                {
                    string urlFile = model.UrlFile;
                    string tmpPath_main = "";
                    string tmpPath_Inp = "";
                    string tmpPath_Out = "";

                    // The work folders are fixed subfolders of the process temp path.
                    // Signature\temp holds the downloaded input and Signature\tempCA holds the
                    // signer's output, and each file keeps the request's FileName. Both
                    // file-signing endpoints use these same folders.
                    string appTmpPath = System.IO.Path.GetTempPath();
                    tmpPath_main = appTmpPath + @"Signature\";
                    tmpPath_Inp = tmpPath_main + @"temp\";
                    tmpPath_Out = tmpPath_main + @"tempCA\";
                    // Both paths are validated before any directory or file operation, so a bad
                    // FileName throws ArgumentException before anything is deleted or downloaded.
                    string filePathTemp = GetPathInFolder(tmpPath_Inp, data.FileName);
                    string filePathFromCA = GetPathInFolder(tmpPath_Out, data.FileName);
                    if (!Directory.Exists(tmpPath_Inp))
                        Directory.CreateDirectory(tmpPath_Inp);
                    if (!Directory.Exists(tmpPath_Out))
                        Directory.CreateDirectory(tmpPath_Out);
                    // Any files left in either folder, including ones from earlier calls, are
                    // deleted before the download. Afterwards the folders hold only this request's
                    // input.
                    var files = Directory.GetFiles(tmpPath_Inp);
                    foreach (string fileName in files)
                    {
                        if (!CUtils.IsNullOrEmpty(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    var files_Out = Directory.GetFiles(tmpPath_Out);
                    foreach (string fileName in files_Out)
                    {
                        if (!CUtils.IsNullOrEmpty(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    // UrlFile was read from model, which is the same object as data. After the
                    // download there is a 100 ms pause before the paths are set and signing
                    // starts.
                    VersionUtils.DownloadFile(urlFile, filePathTemp);
                    Thread.Sleep(100);

                    data.FilePathInput = filePathTemp;
                    data.FilePathOutput = filePathFromCA;
                    // SignFile receives both paths through data, and its result becomes the
                    // response.
                    response = ElectronicSignature.SignFile(data);

                    // Both folders are emptied again after signing, including the signed output in
                    // tempCA. If the download or SignFile throws, these steps are skipped, and the
                    // files remain until the next file-signing call clears them at its start.
                    var files_Clear = Directory.GetFiles(tmpPath_Inp);
                    foreach (string fileName in files_Clear)
                    {
                        if (!CUtils.IsNullOrEmpty(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    var files_Clear_Out = Directory.GetFiles(tmpPath_Out);
                    foreach (string fileName in files_Clear_Out)
                    {
                        if (!CUtils.IsNullOrEmpty(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from decoding, path validation, download or signing all end here.
                // They are added to whichever response object is current at that point: the
                // initial one, or one already returned by a signer.
                response.AddException(ex);
            }
            return Request.CreateResponse(System.Net.HttpStatusCode.OK, response);
        }

        /// <summary>
        /// Handles Type "0" exactly as SignData_SignHDDT does. For files it also fetches the remote
        /// time to set SigningTime, and it passes SignFile a list of signature rectangles parsed
        /// from the request.
        /// </summary>
        [AcceptVerbs("POST")]
        public HttpResponseMessage SignData([FromBody] SignData model)
        {
            JsonResultEntry<SignData> response = new JsonResultEntry<SignData>
            {
                Success = false
                   ,
                Data = new SignData()
                   ,
                Exception = new ShowException
                {
                    ErrorCode = "",
                    ErrorMessage = "",
                    ErrorDetail = ""
                }
            };
            // The list defaults to empty, and SignFile receives that empty list when the request
            // carries no SignatureRectangle.
            List<SignatureRectangle> signatureRectangle = new List<SignatureRectangle>();
            SignData data = model;
            try
            {
                string type = data.Type;
                string certSerial = data.CertSerial;
                if (CUtils.IsNullOrEmpty(certSerial))
                {
                    certSerial = "";
                }
                string solutionCode = CUtils.StrValue(data.SolutionCode);
                if (type.Equals("0"))
                {
                    data.Data = CUtils.Base64_Decode(data.Data);
                  
                    if (solutionCode.ToUpper().Equals("KKT"))
                    {
                        response = ElectronicSignature.Sign_TVAN(data);
                    }
                    else
                    if (solutionCode.ToUpper().Equals("KKT_TCT"))
                    {
                        response = ElectronicSignature.Sign_TVAN_TCT(data);
                    }
                    else
                    if (solutionCode.ToUpper().Equals("HDDT"))
                    {
                        SignGate SG = new SignGate();
                        SG.NetworkID = CUtils.StrValue(data.NetworkID);
                        SG.SolutionCode = CUtils.StrValue(data.SolutionCode);
                        SignGate signgate = SignGate(SG);

                        RQ_Common request = new RQ_Common
                        {
                            Tid = GetNextTId(),
                            GwUserCode = CUtils.StrValue(signgate.GwUserCode),
                            GwPassword = CUtils.StrValue(signgate.GwPassword)
                        };
                        String apiAddress = CUtils.StrValue(signgate.AddressAPIs);
                        String utcTime = "";
                        RT_Common rs = CommonService.Instance.WA_Common_GetDTime(request, apiAddress);
                        if (rs != null && rs.c_K_DT_Sys != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo.Count > 0)
                        {
                            c_K_DT_SysInfo info = rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0];
                            if (!CUtils.IsNullOrEmpty(info.Remark))
                            {
                                utcTime = info.Remark.Trim();
                            }
                        }
                        double utcOffset = 7;
                        if (!CUtils.IsNullOrEmpty(data.UtcOffset))
                        {
                            utcOffset = Convert.ToDouble(CUtils.StrValue(data.UtcOffset));
                        }
                        DateTime currTime = CUtils.ConvertingUTCToLocalTime(utcTime, utcOffset);
                        String strDate = currTime.ToString("yyyy-MM-dd");
                        String strTimeStamp = currTime.ToString("HH:mm:ss");
                        String signingTime = String.Format("{0}T{1}", strDate, strTimeStamp);
                        data.SigningTime = signingTime;

                        response = ElectronicSignature.SignXML_Documents(data);
                    }
                }
                else
                {
                    // For file signing, the gateway settings are loaded and the server time
                    // fetched before any folder work. A bad UtcOffset, or an exception from the
                    // time service, therefore stops the request before any file is touched.
                    SignGate SG = new SignGate();
                    SG.NetworkID = CUtils.StrValue(data.NetworkID);
                    SG.SolutionCode = CUtils.StrValue(data.SolutionCode);
                    SignGate signgate = SignGate(SG);

                    RQ_Common request = new RQ_Common
                    {
                        Tid = GetNextTId(),
                        GwUserCode = CUtils.StrValue(signgate.GwUserCode),
                        GwPassword = CUtils.StrValue(signgate.GwPassword)
                    };
                    String apiAddress = CUtils.StrValue(signgate.AddressAPIs);
                    String utcTime = "";
                    RT_Common rs = CommonService.Instance.WA_Common_GetDTime(request, apiAddress);
                    if (rs != null && rs.c_K_DT_Sys != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo != null && rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo.Count > 0)
                    {
                        c_K_DT_SysInfo info = rs.c_K_DT_Sys.Lst_c_K_DT_SysInfo[0];
                        if (!CUtils.IsNullOrEmpty(info.Remark))
                        {
                            utcTime = info.Remark.Trim();
                        }
                    }
                    double utcOffset = 7;
                    if (!CUtils.IsNullOrEmpty(data.UtcOffset))
                    {
                        utcOffset = Convert.ToDouble(CUtils.StrValue(data.UtcOffset));
                    }
                    DateTime currTime = CUtils.ConvertingUTCToLocalTime(utcTime, utcOffset);
                    // This uses the same "T"-joined date-and-time format as the inline HDDT
                    // branch, so file and XML signatures carry the same kind of timestamp.
                    String strDate = currTime.ToString("yyyy-MM-dd");
                    String strTimeStamp = currTime.ToString("HH:mm:ss");
                    String signingTime = String.Format("{0}T{1}", strDate, strTimeStamp);
                    data.SigningTime = signingTime;

                    string urlFile = model.UrlFile;
                    string tmpPath_main = "";
                    string tmpPath_Inp = "";
                    string tmpPath_Out = "";

                    string appTmpPath = System.IO.Path.GetTempPath();
                    tmpPath_main = appTmpPath + @"Signature\";
                    tmpPath_Inp = tmpPath_main + @"temp\";
                    tmpPath_Out = tmpPath_main + @"tempCA\";
                    // Path validation again comes before the folders are created or cleared, just
                    // as in SignData_SignHDDT.
                    string filePathTemp = GetPathInFolder(tmpPath_Inp, data.FileName);
                    string filePathFromCA = GetPathInFolder(tmpPath_Out, data.FileName);
                    if (!Directory.Exists(tmpPath_Inp))
                        Directory.CreateDirectory(tmpPath_Inp);
                    if (!Directory.Exists(tmpPath_Out))
                        Directory.CreateDirectory(tmpPath_Out);
                    var files = Directory.GetFiles(tmpPath_Inp);
                    foreach (string fileName in files)
                    {
                        if (!CUtils.IsNullOrEmpty(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    var files_Out = Directory.GetFiles(tmpPath_Out);
                    foreach (string fileName in files_Out)
                    {
                        if (!CUtils.IsNullOrEmpty(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    VersionUtils.DownloadFile(urlFile, filePathTemp);
                    Thread.Sleep(100);

                    // SignatureRectangle arrives as a JSON array string and is deserialised with
                    // Json.NET after the download. Malformed JSON throws here, which skips the
                    // cleanup below and leaves the downloaded file in place.
                    if (!CUtils.IsNullOrEmpty(model.SignatureRectangle))
                    {
                        signatureRectangle = JsonConvert.DeserializeObject<List<SignatureRectangle>>(model.SignatureRectangle);
                    }

                    data.FilePathInput = filePathTemp;
                    data.FilePathOutput = filePathFromCA;
                    // The rectangle list is passed with the file paths to the two-argument
                    // SignFile overload. Its result replaces the initial response.
                    response = ElectronicSignature.SignFile(data,signatureRectangle);

                    // Both folders are cleared after signing, as in SignData_SignHDDT, so the
                    // signed file is not kept on disk once the response has been built.
                    var files_Clear = Directory.GetFiles(tmpPath_Inp);
                    foreach (string fileName in files_Clear)
                    {
                        if (!CUtils.IsNullOrEmpty(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    var files_Clear_Out = Directory.GetFiles(tmpPath_Out);
                    foreach (string fileName in files_Clear_Out)
                    {
                        if (!CUtils.IsNullOrEmpty(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response.AddException(ex);
            }
            return Request.CreateResponse(System.Net.HttpStatusCode.OK, response);
        }
        #endregion Sign
    }
}
