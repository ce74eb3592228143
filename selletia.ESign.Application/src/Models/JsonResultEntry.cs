/*
 * Generic JSON response envelope holding a success flag, the returned data and a ShowException.
 * AddException fills that ShowException with a code, a message and an HTML detail block. For a
 * ClientException it lists the gateway's info, error and warning entries and then the wrapped
 * exception. For any other exception it shows only the message and stack trace. Every value taken
 * from an exception is HTML-encoded before it goes into the markup. The method returns the same
 * instance, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Http.ModelBinding;

using selletia.Common.Models;
using System.Web.Script.Serialization;

using selletia.Utils;

namespace selletia.ESign.Application.Models
{
    /// <summary>
    /// 封装Json返回结果类
    /// </summary>
    public class JsonResultEntry<T>
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 返回数据集合
        /// </summary>
        public T Data { get; set; }

        /// <summary>
        /// 异常信息
        /// </summary>
        public ShowException Exception { get; set; }

        public object Error { get; private set; }

        /// <summary>
        /// 向客户端输出异常信息
        /// </summary>
        public JsonResultEntry<T> AddException(Exception ex)
            {
                // Exception is replaced on every call, so a second call discards what the first
                // one stored. With a null ex, code and message stay empty and the detail holds
                // only the empty wrapper markup.
                Exception = new ShowException { ErrorCode = "", ErrorMessage = "", ErrorDetail = "" };
                // Code and message are only filled from ClientException info entries; for any
                // other exception they stay empty and the heading reads just "ErrorMessage: ".
                string errorCode = "";
                string errorMessage = "";
                string errorDetail = "";
                StringBuilder bld = new StringBuilder();
                if (ex != null)
                {
                if(ex is ClientException)
                {
                    ClientException clientException = ex as ClientException;
                    c_K_DT_Sys c_K_DT_Sys = clientException.c_K_DT_Sys;
                    Exception exception = clientException.Exception;

                    // Without a c_K_DT_Sys the three list sections are skipped entirely, and only
                    // the wrapped exception can add text.
                    if (c_K_DT_Sys != null)
                    {
                        List<c_K_DT_SysInfo> Lst_c_K_DT_SysInfo = c_K_DT_Sys.Lst_c_K_DT_SysInfo;
                        List<c_K_DT_SysError> Lst_c_K_DT_SysError = c_K_DT_Sys.Lst_c_K_DT_SysError;
                        List<c_K_DT_SysWarning> Lst_c_K_DT_SysWarning = c_K_DT_Sys.Lst_c_K_DT_SysWarning;
                        // The section heading is written even when the list is null or empty, so
                        // every ClientException with a c_K_DT_Sys shows all three headings.
                        bld.Append(String.Format("Lst_c_K_DT_SysInfo: {0}", ""));
                        bld.Append("<br/>");
                        if (Lst_c_K_DT_SysInfo != null && Lst_c_K_DT_SysInfo.Count > 0)
                            {
                                // Fields that are null or empty stay "" while the others are
                                // trimmed, so every item prints all seven labels.
                                foreach (c_K_DT_SysInfo item in Lst_c_K_DT_SysInfo)
                                {
                                    string Tid = "";
                                    string DigitalSignature = "";
                                    string _ErrorCode = "";
                                    string FlagWarning = "";
                                    string Remark = "";
                                    string FlagCompress = "";
                                    string FlagEncrypt = "";
                                    Tid = CUtils.StrValue(item.Tid);
                                    if (!CUtils.IsNullOrEmpty(item.DigitalSignature))
                                    {
                                        DigitalSignature = item.DigitalSignature.Trim();
                                    }
                                    if (!CUtils.IsNullOrEmpty(item.ErrorCode))
                                    {
                                        _ErrorCode = item.ErrorCode.Trim();
                                        // errorCode and errorMessage are overwritten per item, so the
                                        // last info entry with an ErrorCode sets them.
                                        errorCode = _ErrorCode;
                                        // Looks up the message text for the trimmed code; because
                                        // each item overwrites errorCode and errorMessage, the
                                        // returned pair comes from the last item that has a code.
                                        errorMessage = ErrorCode.GetErrorMessage(_ErrorCode);
                                    }
                                    if (!CUtils.IsNullOrEmpty(item.FlagWarning))
                                    {
                                        FlagWarning = item.FlagWarning.Trim();
                                    }
                                    if (!CUtils.IsNullOrEmpty(item.Remark))
                                    {
                                        Remark = item.Remark.Trim();
                                    }
                                    if (!CUtils.IsNullOrEmpty(item.FlagCompress))
                                    {
                                        FlagCompress = item.FlagCompress.Trim();
                                    }
                                    if (!CUtils.IsNullOrEmpty(item.FlagEncrypt))
                                    {
                                        FlagEncrypt = item.FlagEncrypt.Trim();
                                    }
                                    // Each value is HTML-encoded here, which lets str_Exception
                                    // later be inserted into the panel without a second encoding.
                                    bld.Append(String.Format("Tid: {0}", WebUtility.HtmlEncode(Tid)));
                                    bld.Append("<br/>");
                                    bld.Append(String.Format("DigitalSignature: {0}", WebUtility.HtmlEncode(DigitalSignature)));
                                    bld.Append("<br/>");
                                    bld.Append(String.Format("ErrorCode: {0}", WebUtility.HtmlEncode(_ErrorCode)));
                                    bld.Append("<br/>");
                                    bld.Append(String.Format("FlagWarning: {0}", WebUtility.HtmlEncode(FlagWarning)));
                                    bld.Append("<br/>");
                                    bld.Append(String.Format("Remark: {0}", WebUtility.HtmlEncode(Remark)));
                                    bld.Append("<br/>");
                                    bld.Append(String.Format("FlagCompress: {0}", WebUtility.HtmlEncode(FlagCompress)));
                                    bld.Append("<br/>");
                                    bld.Append(String.Format("FlagEncrypt: {0}", WebUtility.HtmlEncode(FlagEncrypt)));
                                }
                            }
                        // A horizontal text rule separates the info, error and warning sections in
                        // the rendered detail.
                        bld.Append("<br/>--------------------------------------------------------<br/>");
                        bld.Append(String.Format("Lst_c_K_DT_SysError: {0}", ""));
                        bld.Append("<br/>");
                        if (Lst_c_K_DT_SysError != null && Lst_c_K_DT_SysError.Count > 0)
                            {
                                // Error entries print as PCode/PVal pairs, trimmed, with "" for
                                // missing values.
                                foreach (c_K_DT_SysError item in Lst_c_K_DT_SysError)
                                {
                                    string PCode = "";
                                    string PVal = "";
                                    if (!CUtils.IsNullOrEmpty(item.PCode))
                                    {
                                        PCode = item.PCode.Trim();
                                    }
                                    if (!CUtils.IsNullOrEmpty(item.PVal))
                                    {
                                        PVal = item.PVal.Trim();
                                    }
                                    bld.Append(String.Format("PCode: {0}", WebUtility.HtmlEncode(PCode)));
                                    bld.Append("<br/>");
                                    bld.Append(String.Format("PVal: {0}", WebUtility.HtmlEncode(PVal)));
                                    bld.Append("<br/>");
                                }
                            }


                        bld.Append("<br/>--------------------------------------------------------<br/>");
                        bld.Append(String.Format("Lst_c_K_DT_SysWarning: {0}", ""));                        
                        bld.Append("<br/>");
                        if (Lst_c_K_DT_SysWarning != null && Lst_c_K_DT_SysWarning.Count > 0)
                            {
                                // Warnings use the same PCode/PVal layout as the error entries.
                                foreach (c_K_DT_SysWarning item in Lst_c_K_DT_SysWarning)
                                {
                                    string PCode = "";
                                    string PVal = "";
                                    if (!CUtils.IsNullOrEmpty(item.PCode))
                                    {
                                        PCode = item.PCode.Trim();
                                    }
                                    if (!CUtils.IsNullOrEmpty(item.PVal))
                                    {
                                        PVal = item.PVal.Trim();
                                    }
                                    bld.Append(String.Format("PCode: {0}", WebUtility.HtmlEncode(PCode)));
                                    bld.Append("<br/>");
                                    bld.Append(String.Format("PVal: {0}", WebUtility.HtmlEncode(PVal)));
                                    bld.Append("<br/>");
                                }
                            }
                    }
                     
                    // The wrapped exception is added only when its trimmed stack trace is
                    // non-empty; an exception that was never thrown has no stack trace, so its
                    // message is left out as well.
                    if(exception != null)
                    {                    
                        String StrackTrace = "";
                        String Message = "";
                        if (!CUtils.IsNullOrEmpty(exception.Message))
                        {
                            Message = exception.Message.Trim();
                        }

                        if (!CUtils.IsNullOrEmpty(exception.StackTrace))
                        {
                            StrackTrace = exception.StackTrace.Trim();
                        }
            
                        if (!CUtils.IsNullOrEmpty(StrackTrace))
                        {
                            bld.Append("<br/>--------------------------------------------------------<br/>");
                            bld.Append(String.Format("Exception: {0}", ""));
                            bld.Append("<br/>");
                            bld.Append(String.Format("Message: {0}", WebUtility.HtmlEncode(Message)));
                            bld.Append("<br/>");
                            bld.Append(String.Format("StackTrace: {0}", WebUtility.HtmlEncode(StrackTrace)));
                        } 
                    }
                }
                else
                {
                    // For any other exception the "Exception: " heading is always written, but the
                    // message and stack trace appear only when a stack trace exists.
                    bld.Append(String.Format("Exception: {0}", ""));
                    bld.Append("<br/>");

                    String StrackTrace = "";
                    String Message = "";
                    if (!CUtils.IsNullOrEmpty(ex.Message))
                    {
                        Message = ex.Message.Trim();
                    }

                    if (!CUtils.IsNullOrEmpty(ex.StackTrace))
                    {
                        StrackTrace = ex.StackTrace.Trim();
                    }
        
                    if (!CUtils.IsNullOrEmpty(StrackTrace))
                    {
                        bld.Append(String.Format("Message: {0}", WebUtility.HtmlEncode(Message)));
                        bld.Append("<br/>");
                        bld.Append(String.Format("StackTrace: {0}", WebUtility.HtmlEncode(StrackTrace)));
                    } 
                }
                }
                string str_Exception = bld.ToString();
                // The heading shows the encoded errorMessage in bold red. The panel below holds
                // str_Exception as it is, because its parts were encoded as they were appended.
                errorDetail = @"<div style=""width: 100%; padding: 5px 0 10px 0; float: left;""><span style=""font: 700 17px/20px arial; color: #e00;"">ErrorMessage: " + WebUtility.HtmlEncode(errorMessage) + @"</span></div>";
                errorDetail += @"<div class=""error_detail_panel""  style=""width: 100%; float: left; border-top:solid 1px #efefef;"">";
                errorDetail += @"<p style=""font: 500 12px/20px arial;"">" + str_Exception + "</p>";
                errorDetail += @"</div>";
                // The three values are stored together on the fresh ShowException, and the same
                // entry is returned.
                Exception.ErrorCode = errorCode;
                Exception.ErrorMessage = errorMessage;
                Exception.ErrorDetail = errorDetail;
                return this;
            }
    }
}
