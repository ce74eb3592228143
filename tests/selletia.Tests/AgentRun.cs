using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace selletia.Tests
{
    /// <summary>
    /// The agent's exe as its user starts it, in a process of its own: AgentHost runs Program.Main
    /// there in an AppDomain (so that the exe is the entry assembly and reads configFile as its
    /// config) and publishes its windows as Forms. Ending the process closes the service (Mono's
    /// AppDomain.Unload, the other way to end it, now and then aborts the whole test run).
    /// </summary>
    public sealed class AgentRun : IDisposable
    {
        public const string ServiceUrl = "http://localhost:12888/api/Signature/";
        private readonly Process process;
        public readonly AgentForms Forms;

        static AgentRun()
        {
            ChannelServices.RegisterChannel(new TcpClientChannel(), false);
        }

        public AgentRun(string configFile)
        {
            Stubs.Start();
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(AgentHost).Assembly.Location + "\" \"" + configFile + "\" " + port) { UseShellExecute = false };
            // Mono's X input method support crashes now and then under Xvfb.
            start.EnvironmentVariables["MONO_WINFORMS_XIM_STYLE"] = "disabled";
            process = Process.Start(start);
            Forms = (AgentForms)Activator.GetObject(typeof(AgentForms), "tcp://127.0.0.1:" + port + "/forms");
            Stubs.WaitUntil(() =>
            {
                try { return Forms.CountOpen("") == 0; }
                catch (Exception) { return false; }
            });
        }

        /// <summary>
        /// Posts body to the service's action while answering the certificate dialog that it opens
        /// (see AgentForms.AnswerCertificateDialog).
        /// </summary>
        public JObject PostPickingCertificate(string action, object body, string itemText)
        {
            Task<JObject> answer = Task.Run(() => Stubs.Post(ServiceUrl + action, body));
            Forms.AnswerCertificateDialog(itemText);
            return answer.Result;
        }

        public bool WaitForExit(int seconds)
        {
            try
            {
                Stubs.WaitUntil(() => Forms.Ended, seconds);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (!Forms.Ended)
            {
                Forms.CloseAll();
                WaitForExit(30);
            }
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The process that AgentRun starts: mono selletia.Tests.exe CONFIG_FILE PORT.
    /// </summary>
    public static class AgentHost
    {
        public static void Main(string[] args)
        {
            AppDomain domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup { ApplicationBase = Stubs.Bin, ConfigurationFile = args[0] });
            AgentForms forms = (AgentForms)domain.CreateInstanceAndUnwrap(typeof(AgentForms).Assembly.FullName, typeof(AgentForms).FullName);
            Thread thread = new Thread(() =>
            {
                try { domain.ExecuteAssembly(Path.Combine(Stubs.Bin, "selletia.ESign.Application.exe")); }
                catch (Exception ex) { Console.Error.WriteLine("AGENT FAILED: " + ex); }
                forms.Ended = true;
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            forms.Publish(int.Parse(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// The agent's windows, answered from a test as a user answers them. Lives in the agent's
    /// AppDomain.
    /// </summary>
    public class AgentForms : MarshalByRefObject
    {
        public bool Ended { get; set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Makes this object reachable from the tests' process at tcp://127.0.0.1:port/forms.
        /// </summary>
        public void Publish(int port)
        {
            Hashtable properties = new Hashtable { { "port", port }, { "bindTo", "127.0.0.1" } };
            ChannelServices.RegisterChannel(new TcpServerChannel(properties, new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full }), false);
            RemotingServices.Marshal(this, "forms");
        }

        /// <summary>
        /// Picks the line of the certificate dialog that holds itemText and presses OK; Cancel when
        /// itemText is null.
        /// </summary>
        public void AnswerCertificateDialog(string itemText)
        {
            Form form = WaitFor(f => f.Text == selletia.Signer.CertUtil.SelectTitle);
            form.Invoke((MethodInvoker)delegate
            {
                IButtonControl button = form.CancelButton;
                if (itemText != null)
                {
                    ListBox list = (ListBox)form.Controls.OfType<ListBox>().Single();
                    list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(item => item.Contains(itemText));
                    button = form.AcceptButton;
                }
                button.PerformClick();
            });
            WaitClosed(form);
        }

        /// <summary>
        /// Presses the button of result in the open message box, and answers the box's text.
        /// </summary>
        public string AnswerMessageBox(DialogResult result)
        {
            Form form = WaitFor(f => f.GetType().Name == "MessageBoxForm");
            string text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            form.Invoke((MethodInvoker)delegate
            {
                form.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == result.ToString()).PerformClick();
            });
            WaitClosed(form);
            return text;
        }

        public int CountOpen(string formType)
        {
            return OpenForms().Count(f => f.Visible && f.GetType().Name == formType);
        }

        /// <summary>
        /// Shows a new main window on a thread of its own, as Program shows it.
        /// </summary>
        public void ShowMainWindow()
        {
            Thread thread = new Thread(() => System.Windows.Forms.Application.Run(new selletia.ESign.Application.FormMain())) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Closes the main windows after the first keep of them.
        /// </summary>
        public void CloseMainWindows(int keep)
        {
            foreach (Form form in OpenForms().Where(f => f is selletia.ESign.Application.FormMain).Skip(keep))
            {
                form.Invoke((MethodInvoker)form.Close);
            }
        }

        public void CloseAll()
        {
            foreach (Form form in OpenForms().Where(f => f.IsHandleCreated).Reverse())
            {
                try { form.Invoke((MethodInvoker)form.Close); } catch (InvalidOperationException) { }
            }
        }

        public T Call<T>(Func<T> call)
        {
            return call();
        }

        private static Form[] OpenForms()
        {
            while (true)
            {
                try
                {
                    return System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private static void WaitClosed(Form form)
        {
            Stubs.WaitUntil(() => !OpenForms().Contains(form));
        }

        private static Form WaitFor(Func<Form, bool> match)
        {
            Form found = null;
            Stubs.WaitUntil(() => (found = OpenForms().FirstOrDefault(f => f.IsHandleCreated && f.Visible && match(f))) != null);
            return found;
        }
    }

    /// <summary>
    /// One agent for the tests that use it, started with this project's config.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public readonly AgentRun Agent;

        public AgentFixture()
        {
            Stubs.Start();
            Stubs.PublishVersion(System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(Stubs.Bin, "selletia.ESign.Application.exe")).FileVersion);
            Agent = new AgentRun(typeof(AgentFixture).Assembly.Location + ".config");
            // The main window's update check has read the installed version.
            Stubs.WaitUntil(() => Agent.Forms.Call(() => selletia.Common.Utils.VersionUtils.myFileVersionInfo != null));
        }

        public void Dispose()
        {
            Agent.Dispose();
        }
    }

    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
