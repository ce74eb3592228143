using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using selletia.Common.Utils;
using Xunit;

namespace selletia.Tests
{
    [Collection("Agent")]
    public class ProgramTests
    {
        private readonly AgentRun agent;

        public ProgramTests(AgentFixture fixture)
        {
            agent = fixture.Agent;
        }

        [Fact]
        public void StartOpensTheServiceAndTheMainWindow()
        {
            // An empty body fails the agent's field check with the generic message, which shows
            // the service answers. No message box is expected to open.
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "GetCertificateInfo", new { });

            Assert.False((bool)answer["Success"]);
            Assert.Equal("Agent - Có lỗi xảy ra trong quá trình xử lý.", (string)answer["Exception"]["ErrorMessage"]);
            Assert.Equal(1, agent.Forms.CountOpen("FormMain"));
            Assert.Equal(0, agent.Forms.CountOpen("MessageBoxForm"));
        }

        [Fact]
        public void WebPagesOfOtherOriginsMayCall()
        {
            using (HttpClient client = new HttpClient())
            {
                // A CORS preflight: OPTIONS with an Origin and the method the page wants to use.
                HttpRequestMessage preflight = new HttpRequestMessage(HttpMethod.Options, AgentRun.ServiceUrl + "SignData");
                preflight.Headers.Add("Origin", "http://web.example");
                preflight.Headers.Add("Access-Control-Request-Method", "POST");
                HttpResponseMessage preflightAnswer = client.SendAsync(preflight).Result;
                HttpResponseMessage postAnswer = client.PostAsync(AgentRun.ServiceUrl + "CheckCertificateInfoSearch", new StringContent("{}", Encoding.UTF8, "application/json")).Result;

                Assert.True(preflightAnswer.IsSuccessStatusCode);
                Assert.Contains("POST", preflightAnswer.Headers.GetValues("Access-Control-Allow-Methods").Single());
                Assert.Contains("Content-Type", preflightAnswer.Headers.GetValues("Access-Control-Allow-Headers").Single());
                // The plain POST and the preflight both carry the wildcard origin.
                Assert.Equal("*", postAnswer.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("*", preflightAnswer.Headers.GetValues("Access-Control-Allow-Origin").Single());
            }
        }

        [Fact]
        public void MainWindowOffersANewerVersionAndStartsTheUpdater()
        {
            string toolFolder = Path.Combine(Path.GetTempPath(), VersionUtils.TOOLUPDATEIDOC);
            string log = Path.Combine(Path.GetTempPath(), "selletia.ESign.Update.log");
            // Removes the tool folder and log from earlier runs so the waits below see only this
            // run's output.
            if (Directory.Exists(toolFolder))
            {
                Directory.Delete(toolFolder, true);
            }
            File.Delete(log);
            File.WriteAllText(Path.Combine(Stubs.ToolUpdateFolder, "notes.txt"), "notes");
            // The list names the two files, the compiled updater and notes.txt, that the host
            // holds under ToolUpdate.
            File.WriteAllText(Path.Combine(Stubs.ToolUpdateFolder, "listFileToolUpdate.txt"), "selletia.ESign.Update.exe\nnotes.txt\n");
            // Publishing a version above the running one makes the main window offer an update.
            Stubs.PublishVersion("9.9.9.9");
            try
            {
                agent.Forms.ShowMainWindow();
                // Answering Yes accepts the offer; the returned text is the question, which names
                // the new version.
                string question = agent.Forms.AnswerMessageBox(DialogResult.Yes);

                Assert.Contains("9.9.9.9", question);
                // The log appears once the updater has run, and notes.txt must have been copied
                // into the tool folder under the temp path.
                Stubs.WaitUntil(() => File.Exists(log));
                Assert.Equal("notes", File.ReadAllText(Path.Combine(toolFolder, "notes.txt")));
                // After the update, one main window is expected to be open again.
                Stubs.WaitUntil(() => agent.Forms.CountOpen("FormMain") == 1);
            }
            finally
            {
                Stubs.PublishVersion("1.0.0.0");
            }
        }

        [Fact]
        public void MainWindowSaysWhenTheUpdateHostCannotBeReached()
        {
            // Without version-info.xml the host has nothing to serve for the version check, which
            // the window reports with VersionUtils.MessDisconectInternet.
            File.Delete(Path.Combine(Stubs.HostFolder, "Setups", "XML", "version-info.xml"));
            try
            {
                agent.Forms.ShowMainWindow();

                Assert.Equal(VersionUtils.MessDisconectInternet, agent.Forms.AnswerMessageBox(DialogResult.OK));
            }
            finally
            {
                Stubs.PublishVersion("1.0.0.0");
                agent.Forms.CloseMainWindows(1);
            }
        }
    }

    public class OfflineProgramTests
    {
        [Fact]
        public void WithoutTheUpdateHostTheProgramWarnsAndEnds()
        {
            string config = Path.Combine(Path.GetTempPath(), "selletia-offline.config");
            // Mono's Ping cannot reach the IPv6 loopback address.
            File.WriteAllText(config, File.ReadAllText(typeof(OfflineProgramTests).Assembly.Location + ".config").Replace("value=\"127.0.0.1\"", "value=\"::1\""));
            using (AgentRun agent = new AgentRun(config))
            {
                Assert.Equal("Vui lòng kiểm tra mạng internet của bạn để sử dụng chữ ký số!", agent.Forms.AnswerMessageBox(DialogResult.OK));
                // The program must end by itself after the warning is answered, with no main
                // window left.
                Assert.True(agent.WaitForExit(30));
                Assert.Equal(0, agent.Forms.CountOpen("FormMain"));
            }
            // Once the agent has exited, its service no longer answers.
            Assert.False(Stubs.Answers(AgentRun.ServiceUrl + "GetCertificateInfo"));
        }
    }
}
