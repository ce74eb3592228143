using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace selletia.Tests
{
    /// <summary>
    /// The agent's exe as its user starts it: Program.Main in an AppDomain of its own (so that it is
    /// the entry assembly and reads configFile as its config) on an STA thread.
    /// </summary>
    public sealed class AgentRun : IDisposable
    {
        public const string ServiceUrl = "http://localhost:12888/api/Signature/";
        private readonly AppDomain domain;
        private readonly Thread thread;
        public readonly AgentForms Forms;

        public AgentRun(string configFile)
        {
            Stubs.Start();
            domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup { ApplicationBase = Stubs.Bin, ConfigurationFile = configFile });
            Forms = (AgentForms)domain.CreateInstanceAndUnwrap(typeof(AgentForms).Assembly.FullName, typeof(AgentForms).FullName);
            thread = new Thread(() =>
            {
                try { domain.ExecuteAssembly(Path.Combine(Stubs.Bin, "selletia.ESign.Application.exe")); }
                catch (Exception ex) { Console.Error.WriteLine("AGENT FAILED: " + ex); }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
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
            return thread.Join(seconds * 1000);
        }

        public void Dispose()
        {
            if (thread.IsAlive)
            {
                Forms.CloseAll();
                WaitForExit(30);
            }
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// The agent's windows, answered from a test as a user answers them. Lives in the agent's
    /// AppDomain.
    /// </summary>
    public class AgentForms : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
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
