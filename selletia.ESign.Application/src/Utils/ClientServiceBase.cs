using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using selletia.Common.Models;

namespace selletia.Utils
{
    /// <summary>
    /// Base of the gateway clients: one instance per service type, and a JSON POST to
    /// addressAPIs + "api/" + controller + "/" + action.
    /// </summary>
    public abstract class ClientServiceBase
    {
        private static readonly ConcurrentDictionary<Type, ClientServiceBase> instances = new ConcurrentDictionary<Type, ClientServiceBase>();

        public static T GetInstance<T>() where T : ClientServiceBase, new()
        {
            return (T)instances.GetOrAdd(typeof(T), type => new T());
        }

        public abstract string ApiControllerName { get; }

        /// <summary>
        /// Throws ClientException when the call fails or the answer's c_K_DT_Sys holds errors.
        /// </summary>
        public TResult PostData<TResult, TRequest>(string controller, string action, TidHeader tidHeader, TRequest request, string addressAPIs)
            where TResult : WARTBase
        {
            TResult result;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.Headers[TidHeader.HeaderName] = tidHeader.Tid;
                    string answer = client.UploadString(addressAPIs + "api/" + controller + "/" + action, JsonConvert.SerializeObject(request));
                    result = JsonConvert.DeserializeObject<TResult>(answer);
                }
            }
            catch (Exception ex)
            {
                throw new ClientException(null, ex);
            }
            if (result.c_K_DT_Sys != null && result.c_K_DT_Sys.Lst_c_K_DT_SysError != null && result.c_K_DT_Sys.Lst_c_K_DT_SysError.Count > 0)
            {
                throw new ClientException(result.c_K_DT_Sys, null);
            }
            return result;
        }
    }

    /// <summary>
    /// The transaction id header sent with each gateway call.
    /// </summary>
    public class TidHeader
    {
        public const string HeaderName = "Tid";

        public string Tid { get; set; }

        public TidHeader()
        {
            Tid = Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// A gateway call that failed: the gateway's status block, or the cause of the failure.
    /// </summary>
    public class ClientException : Exception
    {
        public c_K_DT_Sys c_K_DT_Sys { get; private set; }
        public Exception Exception { get { return InnerException; } }

        public ClientException(c_K_DT_Sys c_K_DT_Sys, Exception exception)
            : base(exception != null ? exception.Message : "SignGate error", exception)
        {
            this.c_K_DT_Sys = c_K_DT_Sys;
        }
    }
}
