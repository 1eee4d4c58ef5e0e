using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace MarketplaceHubClient
{
    internal static partial class Program
    {
        private static string GetDefaultWorkspaceDir()
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(string.IsNullOrWhiteSpace(localApp) ? Path.GetTempPath() : localApp, "MarketplaceAutomationHub");
        }

        private static string DeterminePrimaryWorkspaceDir(string selfFile, string selfDir, string installDir)
        {
            if (!string.IsNullOrWhiteSpace(installDir))
            {
                return Path.GetFullPath(installDir);
            }
            if (HasFullWorkspace(selfDir) || IsDeveloperRepositoryRoot(selfDir))
            {
                return selfDir;
            }
            return GetDefaultWorkspaceDir();
        }

        private static bool IsDeveloperRepositoryRoot(string dir)
        {
            return !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "run_gateway.py")) && Directory.Exists(Path.Combine(dir, ".git"));
        }

        private static bool IsDesktopOrDownloadsRoot(string dir)
        {
            try
            {
                string full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                foreach (string root in new[] { desktop, downloads })
                {
                    if (!string.IsNullOrWhiteSpace(root) && string.Equals(full, Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool HasFullWorkspace(string dir)
        {
            return !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, "run_gateway.py")) && File.Exists(Path.Combine(dir, "requirements.txt"));
        }

        private static string ResolveOrExtractWorkspace(string selfFile, string selfDir, string installDir, bool nonInteractive, Action<string> log)
        {
            string workDir = DeterminePrimaryWorkspaceDir(selfFile, selfDir, installDir);
            if (!nonInteractive && string.IsNullOrWhiteSpace(installDir) && (IsDeveloperRepositoryRoot(workDir) || IsDesktopOrDownloadsRoot(selfDir)))
            {
                workDir = GetDefaultWorkspaceDir();
            }

            if (IsDeveloperRepositoryRoot(workDir))
            {
                Log(log, "Репозиторий разработчика: файлы используются как есть — " + workDir);
                return workDir;
            }
            if (IsTargetDirProtectedByNewerOta(workDir))
            {
                Log(log, "В папке уже установлена более новая OTA-версия " + GetInstalledPayloadVersion(workDir) + " — распаковка пропущена");
                return workDir;
            }

            string payloadVersionPath = Path.Combine(workDir, ".payload_version");
            string installedHash = File.Exists(payloadVersionPath) ? File.ReadAllText(payloadVersionPath, Encoding.UTF8).Trim() : "";
            if (HasFullWorkspace(workDir) && installedHash == PayloadBuildHash)
            {
                Log(log, "Файлы программы актуальны (" + PayloadBuildHash + "): " + workDir);
                return workDir;
            }

            Log(log, "Распаковка файлов программы v" + EmbeddedPayloadVersion + " в " + workDir + " ...");
            Directory.CreateDirectory(workDir);
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedResourceName))
            {
                if (payload == null)
                {
                    throw new InvalidDataException("Embedded resource " + EmbeddedResourceName + " is missing");
                }
                using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    ExtractArchiveOver(zip, workDir);
                }
            }
            File.WriteAllText(payloadVersionPath, PayloadBuildHash, new UTF8Encoding(false));
            _justExtractedNewPayload = true;
            Log(log, "Файлы программы " + PayloadBuildHash + " распакованы в " + workDir);
            return workDir;
        }

        private static void ExtractArchiveOver(ZipArchive zip, string targetDir)
        {
            string root = Path.GetFullPath(targetDir);
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(dest);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                entry.ExtractToFile(dest, true);
            }
        }

        private static void Log(Action<string> log, string msg)
        {
            if (log != null) log(msg);
        }

        private static void EnsureShortcutsCreated(string workDir, bool nonInteractive)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop)) return;
                string shortcut = Path.Combine(desktop, "Marketplace Automation Hub.url");
                if (File.Exists(shortcut)) return;
                string exe = Assembly.GetExecutingAssembly().Location;
                File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=file:///" + exe.Replace('\\', '/').TrimStart('/') + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n", Encoding.ASCII);
            }
            catch { }
        }

        private static string ResolvePythonExecutable(string workDir)
        {
            List<string> candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(workDir))
            {
                candidates.Add(Path.Combine(workDir, "python", "python.exe"));
                foreach (string venv in new[] { ".venv", "venv" })
                {
                    candidates.Add(Path.Combine(workDir, venv, "Scripts", "python.exe"));
                    candidates.Add(Path.Combine(workDir, venv, "bin", "python"));
                }
            }
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python", "Python312", "python.exe"));
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                foreach (string name in new[] { "python.exe", "python3", "python" })
                {
                    candidates.Add(Path.Combine(dir.Trim('"'), name));
                }
            }

            foreach (string candidate in candidates)
            {
                try
                {
                    if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                }
                catch { }
            }
            return null;
        }

        private static bool IsPortListening(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(500)) return false;
                    client.EndConnect(ar);
                    return client.Connected;
                }
            }
            catch { return false; }
        }

        private static void TryAutoUpdateFromServer(string workDir, Action<string> log)
        {
            string overrideUrl = Environment.GetEnvironmentVariable("HUB_OTA_SERVER_URL");
            string[] servers = !string.IsNullOrWhiteSpace(overrideUrl) ? new[] { overrideUrl.Trim() } : new[] { SecureVpsBaseUrl, PrimaryVpsBaseUrl };

            string statusJson = null;
            string serverUrl = null;
            foreach (string server in servers)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        statusJson = wc.DownloadString(server.TrimEnd('/') + "/api/public/ota/status");
                        serverUrl = server.TrimEnd('/') + "/";
                        break;
                    }
                }
                catch { }
            }
            if (statusJson == null)
            {
                Log(log, "Сервер обновлений недоступен — проверка OTA пропущена");
                return;
            }

            Dictionary<string, object> status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(statusJson) ?? new Dictionary<string, object>();
            string latest = status.ContainsKey("latest_version") ? Convert.ToString(status["latest_version"]) : "";
            string installed = GetInstalledPayloadVersion(workDir);
            if (string.IsNullOrWhiteSpace(latest) || CompareVersionStrings(latest, installed) <= 0)
            {
                Log(log, "Установлена актуальная версия " + installed);
                return;
            }

            Log(log, "Скачивание OTA обновления v" + latest + " ...");
            string downloadUrl = new Uri(new Uri(serverUrl), status.ContainsKey("download_url") ? Convert.ToString(status["download_url"]) : "").ToString();
            byte[] payload;
            using (WebClient wc = new WebClient())
            {
                payload = wc.DownloadData(downloadUrl);
            }
            string sha = VerifyOtaPayload(payload, status.ContainsKey("sha256") ? Convert.ToString(status["sha256"]) : "");
            byte[] hashBytes = new byte[sha.Length / 2];
            for (int i = 0; i < hashBytes.Length; i++)
            {
                hashBytes[i] = Convert.ToByte(sha.Substring(i * 2, 2), 16);
            }
            if (!VerifyRsaSignature(hashBytes, status.ContainsKey("signature") ? Convert.ToString(status["signature"]) : ""))
            {
                throw new InvalidDataException("OTA payload signature is not valid");
            }

            using (ZipArchive zip = new ZipArchive(new MemoryStream(payload), ZipArchiveMode.Read))
            {
                ExtractArchiveOver(zip, workDir);
            }
            File.WriteAllText(Path.Combine(workDir, ".ota_applied.json"), "{\"version\": \"" + latest + "\"}", new UTF8Encoding(false));
            Log(log, "OTA обновление v" + latest + " установлено");
        }
    }
}
