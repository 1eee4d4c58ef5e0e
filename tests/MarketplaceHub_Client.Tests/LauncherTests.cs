using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace MarketplaceHubClient.Tests
{
    public class LauncherTests
    {
        private readonly string _home = TestHub.NewDir();

        [Fact]
        public void ClientBuildInfoPrintsTheBanner()
        {
            string output;
            Assert.Equal(0, TestHub.RunExe(out output, _home, "http://127.0.0.1:1", 30, null, "--client-build-info"));
            Assert.Contains("\"client_build\": true", output);
            Assert.Contains("VERSION=0.1.6a", output);
        }

        [Fact]
        public void ExtractOnlyWritesThePayloadAndSparesANewerOtaInstall()
        {
            string dir = TestHub.NewDir();
            string output;
            Assert.Equal(0, TestHub.RunExe(out output, _home, "http://127.0.0.1:1", 30, null, "--extract-only", "--install-dir", dir));
            Assert.Contains("[OK] Extracted Marketplace Automation Hub to " + dir, output);
            Assert.Equal("0.1.6a-492558392bc6", File.ReadAllText(Path.Combine(dir, ".payload_version")));
            foreach (string name in new[] { "run_gateway.py", "requirements.txt", "hub_state.json", "MarketplaceHub_Browser.html" })
            {
                Assert.True(File.Exists(Path.Combine(dir, name)), name);
            }

            string newer = TestHub.NewDir();
            File.WriteAllText(Path.Combine(newer, ".ota_applied.json"), "{\"version\": \"0.2.0\"}");
            TestHub.RunExe(out output, _home, "http://127.0.0.1:1", 30, null, "--extract-only", "--install-dir", newer);
            Assert.Equal(new[] { Path.Combine(newer, ".ota_applied.json") }, Directory.GetFiles(newer));
        }

        [Fact]
        public void ReExtractionRestoresPayloadFilesAndKeepsTheEnvFile()
        {
            int port = TestHub.FreePort();
            string dir = TestHub.Extract(_home, port);
            File.WriteAllText(Path.Combine(dir, "run_gateway.py"), "broken");
            File.WriteAllText(Path.Combine(dir, ".payload_version"), "0.1.5-old");
            string output;
            Assert.Equal(0, TestHub.RunExe(out output, _home, "http://127.0.0.1:1", 30, null, "--extract-only", "--install-dir", dir));
            Assert.Contains("STAND-IN", File.ReadAllText(Path.Combine(dir, "run_gateway.py")));
            Assert.Equal("GATEWAY_PORT=" + port + "\n", File.ReadAllText(Path.Combine(dir, ".env")));
        }

        private string StartLauncher(int? expectedExit, Action<Process> whileRunning, params string[] flags)
        {
            int port = TestHub.FreePort();
            string dir = TestHub.Extract(_home, port);
            string[] args = new string[flags.Length + 2];
            args[0] = "--install-dir";
            args[1] = dir;
            flags.CopyTo(args, 2);
            try
            {
                string output;
                int exitCode = TestHub.RunExe(out output, _home, "http://127.0.0.1:" + port, 120, whileRunning, args);
                if (expectedExit.HasValue) Assert.Equal(expectedExit.Value, exitCode);
                Assert.Contains("\"status\":\"ok\"", TestHub.Get("http://127.0.0.1:" + port + "/health"));
                return output;
            }
            finally
            {
                Assert.Equal(1, TestHub.KillProcessesIn(dir));
            }
        }

        [Fact]
        public void StartWithoutModeRunsTheBootstrapAndStartsTheGateway()
        {
            StartLauncher(0, null);
        }

        [Fact]
        public void BrowserModeStartsTheGatewayAndHandsOffToTheBrowser()
        {
            StartLauncher(0, null, "--browser");
        }

        [Fact]
        public void ClassicWinformsOpensTheControlCentre()
        {
            string title = "";
            StartLauncher(null, delegate (Process p)
            {
                for (int i = 0; i < 240 && !title.Contains("Центр управления"); i++)
                {
                    Thread.Sleep(250);
                    title = TestHub.Xdotool("search --maxdepth 1 --name \"Automation Hub\" getwindowname %@");
                }
                Thread.Sleep(2000);
                Assert.False(p.HasExited);
                p.Kill();
            }, "--classic-winforms");
            Assert.Contains("Marketplace Automation Hub v0.1.6a — Центр управления", title);
        }

        [Fact]
        public void MobileAppShowsTheBlockedOnPcMessage()
        {
            StartLauncher(0, delegate (Process p)
            {
                string window = "";
                for (int i = 0; i < 240 && window == ""; i++)
                {
                    Thread.Sleep(250);
                    window = TestHub.Xdotool("search --maxdepth 1 --name \"^Marketplace Automation Hub v0.1.6a$\"").Trim();
                }
                Assert.NotEqual("", window);
                Thread.Sleep(500);
                TestHub.Xdotool("key --window " + window + " Return");
            }, "--mobile-app");
        }

        [Fact]
        public void HelpIsForwardedToTheGateway()
        {
            int port = TestHub.FreePort();
            string dir = TestHub.Extract(_home, port);
            string output;
            Assert.Equal(0, TestHub.RunExe(out output, _home, "http://127.0.0.1:" + port, 120, null, "--install-dir", dir, "--help"));
            Assert.Contains("usage: run_gateway.py", output);
        }

        [Fact]
        public void OtaUpdateIsSkippedWhenCurrentAndRefusedWhenUnsigned()
        {
            int port = TestHub.FreePort();
            string server = TestHub.Extract(_home, port);
            Process gateway = TestHub.StartGateway(server, port);
            try
            {
                string url = "http://127.0.0.1:" + port;
                string dir = TestHub.NewDir();
                Environment.SetEnvironmentVariable("HUB_OTA_ON_EXTRACT", "1");
                string output;
                Assert.Equal(0, TestHub.RunExe(out output, _home, url, 60, null, "--extract-only", "--install-dir", dir));
                Assert.Contains("Установлена актуальная версия 0.1.6a", output);

                string statePath = Path.Combine(server, "hub_state.json");
                File.WriteAllText(statePath, File.ReadAllText(statePath).Replace("\"latest_version\": \"0.1.6a\"", "\"latest_version\": \"0.1.7\""));
                string before = string.Join("|", Directory.GetFiles(dir));
                Assert.Equal(1, TestHub.RunExe(out output, _home, url, 60, null, "--extract-only", "--install-dir", dir));
                Assert.Contains("Extraction failed: OTA payload signature is not valid", output);
                Assert.Equal(before, string.Join("|", Directory.GetFiles(dir)));
                Assert.Equal("0.1.6a", TestHub.Call("GetInstalledPayloadVersion", dir));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HUB_OTA_ON_EXTRACT", null);
                gateway.Kill();
            }
        }
    }
}
