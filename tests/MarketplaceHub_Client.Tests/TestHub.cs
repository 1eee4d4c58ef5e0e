using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarketplaceHubClient.Tests
{
    // Runs the built launcher under mono with its own HOME, and the workspaces and gateways it makes.
    internal static class TestHub
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MarketplaceHub_Client.exe");
        public static readonly Type Program = Type.GetType("MarketplaceHubClient.Program, MarketplaceHub_Client", true);

        public static object Call(string name, params object[] args)
        {
            try
            {
                return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mhub-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Runs the exe; while it runs, whileRunning gets its process. Returns the exit code (-1: killed at the timeout) and all it printed.
        public static int RunExe(out string output, string home, string otaUrl, int timeoutSeconds, Action<Process> whileRunning, params string[] args)
        {
            string log = Path.Combine(home, "launcher-" + Guid.NewGuid().ToString("N") + ".log");
            ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", "-c 'exec mono \"$@\" > \"$HUB_TEST_LOG\" 2>&1' sh " + Exe + " " + string.Join(" ", args)) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["HUB_TEST_LOG"] = log;
            psi.EnvironmentVariables["HUB_OTA_SERVER_URL"] = otaUrl;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process p = Process.Start(psi))
            {
                whileRunning?.Invoke(p);
                bool exited = p.WaitForExit(timeoutSeconds * 1000);
                if (!exited) p.Kill();
                p.WaitForExit();
                output = File.ReadAllText(log, Encoding.UTF8);
                return exited ? p.ExitCode : -1;
            }
        }

        public static string Extract(string home, int port, string otaUrl = "http://127.0.0.1:1")
        {
            string dir = NewDir();
            string output;
            Assert.Equal(0, RunExe(out output, home, otaUrl, 60, null, "--extract-only", "--install-dir", dir));
            File.WriteAllText(Path.Combine(dir, ".env"), "GATEWAY_PORT=" + port + "\n");
            return dir;
        }

        public static Process StartGateway(string dir, int port)
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3", "-X utf8 run_gateway.py") { WorkingDirectory = dir, UseShellExecute = false };
            Process p = Process.Start(psi);
            WaitPort(port, true);
            return p;
        }

        public static void WaitPort(int port, bool listening)
        {
            for (int i = 0; i < 100 && IsListening(port) != listening; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(listening, IsListening(port));
        }

        public static bool IsListening(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; }
            }
            catch { return false; }
        }

        // Ends every process whose working directory is dir (the gateway the launcher started there), by its id.
        public static int KillProcessesIn(string dir)
        {
            ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", "-c 'for p in /proc/[0-9]*; do [ \"$(readlink $p/cwd)\" = \"$0\" ] && echo ${p#/proc/}; done' " + dir) { UseShellExecute = false, RedirectStandardOutput = true };
            int killed = 0;
            using (Process p = Process.Start(psi))
            {
                foreach (string id in p.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try { Process.GetProcessById(int.Parse(id)).Kill(); killed++; } catch { }
                }
            }
            return killed;
        }

        public static string Get(string url)
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 }) return wc.DownloadString(url);
        }

        public static Dictionary<string, object> State(string dir)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "hub_state.json"), Encoding.UTF8));
        }

        public static Dictionary<string, object> Find(Dictionary<string, object> state, string list, string key, string value)
        {
            foreach (Dictionary<string, object> item in (System.Collections.ArrayList)state[list])
            {
                if (Convert.ToString(item[key]) == value) return item;
            }
            return null;
        }

        // Runs xdotool on the test's display and returns what it printed.
        public static string Xdotool(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
