/*
 * Prepares the outside pieces the agent talks to and offers the helpers the tests share. The
 * assembly attribute turns off parallel test runs, so tests never change the shared host folder or
 * agent at the same time. Start runs its work once under a lock: it makes the certificate, copies
 * the host folder fresh, compiles the updater into it, writes the registry value, then starts the
 * gateway script and a Python static server and waits until both answer. Stop kills those servers
 * when the domain unloads or the process exits; Post, Answers, WaitUntil and Run are the request,
 * probe and process helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace selletia.Tests
{
    /// <summary>
    /// What the agent needs on this machine, made once per run: the test certificate, the gateway
    /// stand-in on 127.0.0.1:18180, a copy of the update and file host on 127.0.0.1:18181 that tests
    /// may change, and the installer's registry value pointing at the exe beside the tests.
    /// </summary>
    public static class Stubs
    {
        public const string Mst = "0101234567";
        public const string Serial = "5E11E7A0000001";
        public const string CertName = "Cong ty Thu nghiem 0101234567";
        public const string HostUrl = "http://127.0.0.1:18181/";
        /// <summary>
        /// The folder of the test assembly. It is declared before Repo, so it is set first and
        /// FindRepo can read it.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(Stubs).Assembly.Location);
        public static readonly string Repo = FindRepo();
        public static readonly string HostFolder = Path.Combine(Path.GetTempPath(), "selletia-tests-host");
        public static readonly string ToolUpdateFolder = Path.Combine(HostFolder, "Setups", "ToolUpdate");
        /// <summary>
        /// Holds the started servers for Stop and is also the lock that keeps Start to one caller
        /// at a time.
        /// </summary>
        private static readonly List<Process> processes = new List<Process>();
        private static bool started;

        public static void Start()
        {
            lock (processes)
            {
                if (started)
                {
                    return;
                }
                // Set before the work starts, so a step that fails is not run again by later
                // calls.
                started = true;
                Run("bash", Path.Combine(Repo, "stubs", "make-cert.sh"));
                // Deleting the old copy drops changes from earlier runs; cp -r into a missing
                // target then creates HostFolder as a copy of host.
                if (Directory.Exists(HostFolder))
                {
                    Directory.Delete(HostFolder, true);
                }
                Run("cp", "-r " + Path.Combine(Repo, "stubs", "host") + " " + HostFolder);
                Run("mcs", "-nologo -out:" + Path.Combine(ToolUpdateFolder, "selletia.ESign.Update.exe") + " " + Path.Combine(Repo, "stubs", "updater.cs"));
                // The value ends with "/" after the test folder.
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\selletia.ESign", "selletia.ESign", Bin + "/");
                AppDomain.CurrentDomain.DomainUnload += (sender, e) => Stop();
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Stop();
                // exec replaces bash with python3, so Kill on the stored Process stops the server
                // itself.
                processes.Add(Process.Start("bash", "-c 'exec python3 " + Path.Combine(Repo, "stubs", "signgate.py") + " 18180 >/dev/null 2>&1'"));
                processes.Add(Process.Start("bash", "-c 'exec python3 -m http.server 18181 --bind 127.0.0.1 --directory " + HostFolder + " >/dev/null 2>&1'"));
                // Any HTTP answer counts, so a server that is up but answers an error still ends
                // the wait.
                WaitUntil(() => Answers(HostUrl) && Answers("http://127.0.0.1:18180/"));
            }
        }

        public static void Stop()
        {
            foreach (Process process in processes)
            {
                // Errors, such as a process that has already exited, are ignored so Stop can run
                // from both shutdown events.
                try { process.Kill(); } catch (Exception) { }
            }
            processes.Clear();
        }

        /// <summary>
        /// Writes the update host's version-info.xml with that version.
        /// </summary>
        public static void PublishVersion(string version)
        {
            File.WriteAllText(Path.Combine(HostFolder, "Setups", "XML", "version-info.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Versions><Title>selletia.ESign.Application</Title><Version>" + version + "</Version></Versions>");
        }

        public static JObject Post(string url, object body)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
                // The body is parsed whatever the status code.
                return JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            // The condition is checked before each 100 ms sleep, so a condition that already holds
            // returns at once; the default 30 seconds allows about 300 checks before
            // TimeoutException.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(100);
            }
        }

        public static bool Answers(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Timeout = 2000;
                request.GetResponse().Close();
                return true;
            }
            catch (WebException ex)
            {
                // An HTTP error status such as 404 still means the server answered; only a failure
                // with no response, such as a refused connection or the 2-second timeout, gives
                // false.
                return ex.Response != null;
            }
        }

        public static void Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                // A nonzero exit code fails the calling test.
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static string FindRepo()
        {
            string folder = Bin;
            // Climbs from the test output folder up to the first folder that holds "stubs".
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }
    }
}
