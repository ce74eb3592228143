using System.Collections.Generic;

namespace selletia.Utils
{
    /// <summary>
    /// Texts of the gateway's error codes.
    /// </summary>
    public static class ErrorCode
    {
        private static readonly Dictionary<string, string> messages = new Dictionary<string, string>
        {
            { "ErrSys_UserLoginFail", "Tài khoản kết nối SignGate không đúng." },
            { "ErrSys_NetworkNotFound", "Không tìm thấy mạng (NetworkID) trên SignGate." },
        };

        /// <summary>
        /// An unknown code reads as itself.
        /// </summary>
        public static string GetErrorMessage(string code)
        {
            string message;
            return messages.TryGetValue(code, out message) ? message : code;
        }
    }
}
