using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace selletia.ESign.Application.Handlers
{
    /// <summary>
    /// Lets a web page of another origin call the agent: every answer carries the CORS headers,
    /// and an OPTIONS preflight is answered here without reaching a controller.
    /// </summary>
    public class CustomHeaderHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = request.Method == HttpMethod.Options
                ? new HttpResponseMessage(HttpStatusCode.OK)
                : await base.SendAsync(request, cancellationToken);
            response.Headers.Add("Access-Control-Allow-Origin", "*");
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
            return response;
        }
    }
}
