/*
 * Defines data-only response types. c_K_DT_Sys groups three lists of info, error and warning
 * records, and the error and warning records share the same PCode/PVal shape. MySummaryTable holds
 * one untyped count, and Common has no members.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace selletia.Common.Models
{
    public class Common
    {
    }

    public class MySummaryTable
    {
        /// <summary>
        /// Typed as object, so callers must convert it before doing arithmetic or comparisons.
        /// </summary>
        public object MyCount { get; set; }
    }

    public class c_K_DT_Sys
    {
        public List<c_K_DT_SysInfo> Lst_c_K_DT_SysInfo { get; set; }
        public List<c_K_DT_SysError> Lst_c_K_DT_SysError { get; set; }

        public List<c_K_DT_SysWarning> Lst_c_K_DT_SysWarning { get; set; }
    }

    public class c_K_DT_SysInfo
    {
        public string Tid { get; set; }
        public string DigitalSignature { get; set; }
        public string ErrorCode { get; set; }
        public string FlagWarning { get; set; }
        public string Remark { get; set; }
        public string FlagCompress { get; set; }
        public string FlagEncrypt { get; set; }
    }

    public class c_K_DT_SysError
    {
        public string PCode { get; set; }
        public string PVal { get; set; }
    }

    public class c_K_DT_SysWarning
    {
        public string PCode { get; set; }
        public string PVal { get; set; }
    }
}
