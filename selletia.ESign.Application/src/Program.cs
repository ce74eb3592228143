using selletia.ESign.Application.Handlers;
using System;
using System.Windows.Forms;
using System.Web.Http.SelfHost;
using System.Web.Http;
using System.Net.Http;
using selletia.Common.Utils;

namespace selletia.ESign.Application
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            HttpSelfHostConfiguration config = new HttpSelfHostConfiguration("http://localhost:12888");
            CustomHeaderHandler customHeaderHandler = new CustomHeaderHandler();
            config.MessageHandlers.Add(customHeaderHandler);
            config.Routes.MapHttpRoute(
              name: "DefaultApi",
              routeTemplate: "api/{controller}/{action}/{id}",
              defaults: new { id = RouteParameter.Optional });
            // Request bodies up to 50 MB (52428800 = 50 * 1024 * 1024) are accepted, so large
            // documents can be posted for signing.
            config.MaxReceivedMessageSize = 52428800;
            // Mono's self-host keeps a pool thread waiting for each of the MaxConcurrentRequests
            // receives (100 per processor by default, as many as Mono's pool holds), so fewer leave
            // threads for the requests themselves and the controllers' calls to the gateway.
            config.MaxConcurrentRequests = 4 * Environment.ProcessorCount;
            using (HttpSelfHostServer server = new HttpSelfHostServer(config))
            {
                // The local service is opened before the internet check and stays open until the
                // using block disposes it, which happens only after the main window closes.
                server.OpenAsync().Wait();
                if (VersionUtils.checkInternet())
                {
                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                    System.Windows.Forms.Application.Run(new FormMain());
                }
                else
                {
                    // Constructing App is what shows the warning; the form itself is never
                    // displayed.
                    App app = new App();
                    app.Close();
                    System.Windows.Forms.Application.Exit();
                }
            }
        }
        public class App : Form
        {
            public App()
            {
                MessageBox.Show("Vui lòng kiểm tra mạng internet của bạn để sử dụng chữ ký số!");
                System.Windows.Forms.Application.Exit();
            }

            /// <summary>
            /// Hides the form before the base class releases its resources.
            /// </summary>
            protected override void Dispose(bool isDisposing)
            {
                if (isDisposing)
                {
                    Hide();
                }

                base.Dispose(isDisposing);
            }
        }
    }
}
