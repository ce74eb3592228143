/*
 * Runs xUnit tests for VersionUtils and Serializer: host-versus-installed version flags, selective
 * download of setup files, numeric version ordering, a connectivity check and a Versions round
 * trip. The "Agent" collection gives every test the same AgentRun fixture and keeps them from
 * running in parallel. Tests that change shared state, the published host version or the working
 * directory, put it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using selletia.Common.Models;
using selletia.Common.Utils;
using Xunit;

namespace selletia.Tests
{
    [Collection("Agent")]
    public class VersionTests
    {
        private readonly AgentRun agent;

        public VersionTests(AgentFixture fixture)
        {
            agent = fixture.Agent;
        }

        [Fact]
        public void CheckVersionComparesTheHostsVersionWithTheInstalledExe()
        {
            string[] flags = new string[3];
            // Host versions above, equal to and below the installed one; the expected flags show
            // the installed exe counts as 1.0.0.0.
            string[] versions = { "1.0.0.1", "1.0.0.0", "0.9.9.9" };
            try
            {
                for (int i = 0; i < versions.Length; i++)
                {
                    Stubs.PublishVersion(versions[i]);
                    // In the agent's AppDomain, where the exe is the entry assembly.
                    flags[i] = agent.Forms.Call(() => VersionUtils.CheckVersion().FlagVersion);
                }
            }
            finally
            {
                // Restores the default published version even if a call throws, so later tests see
                // the host at 1.0.0.0.
                Stubs.PublishVersion("1.0.0.0");
            }

            Assert.Equal(new[] { "1", "0", "-1" }, flags);
        }

        [Fact]
        public void AnalyzeFileDownloadsOnlyTheMissingAndChangedFiles()
        {
            string local = Path.Combine(Path.GetTempPath(), "selletia-analyze");
            Directory.CreateDirectory(local);
            string temp = Path.Combine(Path.GetTempPath(), VersionUtils.TEMP_DIR);
            string[] names = { "same.txt", "changed.txt", "missing.txt" };
            foreach (string name in names)
            {
                File.WriteAllText(Path.Combine(Stubs.HostFolder, "Setups", name), "new " + name);
            }
            File.WriteAllText(Path.Combine(local, "same.txt"), "same");
            File.WriteAllText(Path.Combine(local, "changed.txt"), "old");
            FileInfo same = new FileInfo(Path.Combine(local, "same.txt"));
            string list = Path.Combine(local, "update.txt");
            // Entries are name|ticks|length. same.txt matches the local file; changed.txt claims 9
            // bytes while the local copy holds 3 ("old"); missing.txt has no local file. So only
            // the last two should reach the temp folder.
            File.WriteAllText(list, string.Join(Environment.NewLine,
                "same.txt|" + same.LastWriteTime.Ticks + "|" + same.Length,
                "changed.txt|" + same.LastWriteTime.Ticks + "|9",
                "missing.txt|1|1"));
            string current = Environment.CurrentDirectory;
            try
            {
                // AnalyzeFile runs with the local folder as working directory, and the previous
                // directory comes back in finally.
                Environment.CurrentDirectory = local;
                VersionUtils.AnalyzeFile(list);
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }

            Assert.False(File.Exists(Path.Combine(temp, "same.txt")));
            Assert.Equal("new changed.txt", File.ReadAllText(Path.Combine(temp, "changed.txt")));
            Assert.Equal("new missing.txt", File.ReadAllText(Path.Combine(temp, "missing.txt")));
        }

        [Fact]
        public void VersionCompareReadsSegmentsAsNumbers()
        {
            // 1.10 beats 1.9 only when segments compare as numbers, and a missing trailing segment
            // counts as 0, so 1.2 equals 1.2.0.
            Assert.Equal(1, VersionUtils.VersionCompare("1.10", "1.9"));
            Assert.Equal(0, VersionUtils.VersionCompare("1.2", "1.2.0"));
            Assert.Equal(-1, VersionUtils.VersionCompare("1.2", "1.2.1"));
        }

        [Fact]
        public void CheckInternetPingsTheConfiguredHost()
        {
            // Passes only when the check succeeds from the test machine, so it depends on the
            // network setup.
            Assert.True(VersionUtils.checkInternet());
        }

        [Fact]
        public void SerializerRoundTripsVersions()
        {
            Serializer serializer = new Serializer();
            // The accented title checks that non-ASCII text survives serialization.
            Versions versions = new Versions { Title = "Ký số", Version = "2.1.0.3", PublishDate = "2026-12-13" };

            Versions read = serializer.Deserialize<Versions>(serializer.Serialize(versions));

            Assert.Equal("Ký số", read.Title);
            Assert.Equal("2.1.0.3", read.Version);
            Assert.Equal("2026-12-13", read.PublishDate);
        }
    }
}
