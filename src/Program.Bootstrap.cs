/*
 * Prepares and launches the local dashboard. The dialog-driven bootstrap resolves or extracts the
 * workspace, starts a background update, creates shortcuts, then ensures a Python interpreter and
 * its modules. The interpreter comes from an existing install, a downloaded installer that must
 * pass a signature check, or winget. Module checks use a cache file before falling back to pip
 * passes. The backend helper reuses a server already on the port unless it looks stale, and in
 * that case kills it and restarts the gateway script. It reads and resets the shared
 * _justExtractedNewPayload flag. The endpoint comes from .env, and the dashboard opens in a
 * Chromium app window, the default browser or a local HTML page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MarketplaceHubClient
{
    internal static partial class Program
    {
        /// <summary>
        /// Resolves the interpreter up to three times: first as-is, then after the silent
        /// installer, then after winget. It returns whatever the last resolution yields. Every
        /// install failure is swallowed, so the result can be empty and the caller checks it with
        /// IsNullOrWhiteSpace before using it.
        /// </summary>
        private static string EnsurePythonInstalled(string workDir, Action<string> onStatus)
        {
            string found = ResolvePythonExecutable(workDir);
            if (!string.IsNullOrWhiteSpace(found))
            {
                return found;
            }

            // A null callback is allowed and simply means no status text is shown.
            if (onStatus != null)
            {
                onStatus("Python 3.12 не найден на ПК — автоматическое скачивание и установка Python 3.12...");
            }

            // Фоллбэк — официальный установщик python.org в тихом режиме
            try
            {
                // This assignment replaces the process-wide protocol set rather than adding to it,
                // so later HTTPS requests in this process also use TLS 1.2 only.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // A random subfolder name keeps concurrent launches from writing the same
                // installer file path.
                string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(tempDir);
                string tempExe = Path.Combine(tempDir, "python-3.12.8-amd64.exe");
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(PythonInstallerUrl, tempExe);
                }
                // The installer runs only if it exists, is larger than 1,000,000 bytes and has a
                // Valid Authenticode status. If any gate fails, control falls through to the
                // winget attempt.
                if (File.Exists(tempExe) && new FileInfo(tempExe).Length > 1000000 && HasValidAuthenticodeSignature(tempExe))
                {
                    // The switches request a quiet per-user install that prepends Python to PATH,
                    // includes pip and omits the test suite.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = tempExe,
                        Arguments = "/quiet InstallAllUsers=0 PrependPath=1 Include_test=0 Include_pip=1",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (Process p = Process.Start(psi))
                    {
                        // If the 5-minute wait expires, the installer keeps running and the method
                        // goes on to resolve. The new interpreter may then not be found yet, and
                        // winget is tried.
                        if (p != null) p.WaitForExit(300000); // до 5 мин
                    }
                }
            }
            catch { }

            // Последний фоллбэк — попытка через winget на машинах с Microsoft App Installer
            string resolvedAfterOfficial = ResolvePythonExecutable(workDir);
            // A successful official install skips winget entirely.
            if (!string.IsNullOrWhiteSpace(resolvedAfterOfficial))
            {
                return resolvedAfterOfficial;
            }

            // If winget is not installed, Process.Start throws and the empty catch leaves the
            // final resolution to decide the result.
            try
            {
                ProcessStartInfo wingetPsi = new ProcessStartInfo
                {
                    FileName = "winget",
                    Arguments = "install -e --id Python.Python.3.12 --accept-package-agreements --accept-source-agreements --silent",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process wp = Process.Start(wingetPsi))
                {
                    if (wp != null) wp.WaitForExit(300000);
                }
            }
            catch { }

            return ResolvePythonExecutable(workDir);
        }

        /// <summary>
        /// Delegates the check to PowerShell's Get-AuthenticodeSignature, which exits 0 only when
        /// Status is Valid. It returns false if the process cannot start, runs past 60 seconds (it
        /// is then killed) or anything throws.
        /// </summary>
        private static bool HasValidAuthenticodeSignature(string filePath)
        {
            try
            {
                // Doubling single quotes escapes the path for a PowerShell single-quoted literal,
                // e.g. C:\a'b.exe becomes 'C:\a''b.exe'. -LiteralPath keeps [ and ] in the path
                // from being read as wildcards.
                string literal = filePath.Replace("'", "''");
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -Command \"if ((Get-AuthenticodeSignature -LiteralPath '" + literal + "').Status -eq 'Valid') { exit 0 } else { exit 1 }\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return false;
                    if (!p.WaitForExit(60000))
                    {
                        try { p.Kill(); } catch { }
                        return false;
                    }
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Has two stages. A cache file holding the key "interpreterPath|fileSize" answers true
        /// without starting a process. Otherwise the interpreter imports every required module, and
        /// exit code 0 means all imported. A success writes the key, so the next launch takes the
        /// fast path. The key changes whenever the interpreter path or file size changes:
        /// "C:\Py\python.exe|103192" no longer matches after an upgrade to a file of a different
        /// size.
        /// </summary>
        private static bool ArePythonDependenciesInstalled(string pythonExe, string workDir)
        {
            // Фоновая проверка установленных зависимостей
            try
            {
                if (string.IsNullOrWhiteSpace(pythonExe) || !File.Exists(pythonExe)) return false;

                // Only the value "1" disables the cache read. A successful import check still
                // rewrites the cache below.
                bool noFastCache = string.Equals(Environment.GetEnvironmentVariable("HUB_VERIFY_PIP_BOOTSTRAP"), "1", StringComparison.OrdinalIgnoreCase);
                // An empty workDir gives an empty path, which turns off both the cache read and
                // the cache write.
                string cacheFilePath = string.IsNullOrWhiteSpace(workDir) ? "" : Path.Combine(workDir, "deps_installed.cache");
                string exeKey = pythonExe + "|" + new FileInfo(pythonExe).Length;
                if (!noFastCache && !string.IsNullOrEmpty(cacheFilePath) && File.Exists(cacheFilePath))
                {
                    // Trimming tolerates a trailing newline in the file. The case-insensitive
                    // compare matches Windows path semantics.
                    string cachedKey = (File.ReadAllText(cacheFilePath, Encoding.UTF8) ?? "").Trim();
                    if (string.Equals(cachedKey, exeKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // A single missing module raises ImportError, which makes the exit code non-zero
                // and the whole check false.
                string scriptCode = "import fastapi, uvicorn, pydantic, pydantic_settings, httpx, requests, bs4, aiosqlite, FunPayAPI, steam_totp";
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = "-X utf8 -c \"" + scriptCode + "\"",
                    WorkingDirectory = workDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    ErrorDialog = false
                };
                // Sets the environment variable alongside the -X utf8 switch, so UTF-8 mode is on
                // either way.
                psi.EnvironmentVariables["PYTHONUTF8"] = "1";

                using (Process p = Process.Start(psi))
                {
                    if (p == null) return false;
                    // Imports that take longer than 15 seconds count as missing, which sends
                    // EnsurePythonDependencies on to pip.
                    if (!p.WaitForExit(15000))
                    {
                        try { p.Kill(); } catch { }
                        return false;
                    }
                    bool ok = (p.ExitCode == 0);
                    if (ok && !string.IsNullOrEmpty(cacheFilePath))
                    {
                        // BOM-less UTF-8 keeps the file content exactly equal to the key. A failed
                        // write only means the import check runs again next time.
                        try { File.WriteAllText(cacheFilePath, exeKey, new UTF8Encoding(false)); } catch { }
                    }
                    return ok;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// pipArgs go verbatim after the interpreter, so callers supply "-m pip" or "-m ensurepip"
        /// themselves. The exit code is not read; success is judged afterwards by
        /// ArePythonDependenciesInstalled.
        /// </summary>
        private static void RunPipCommand(string pythonExe, string workDir, string pipArgs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = pipArgs,
                    WorkingDirectory = workDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ErrorDialog = false
                };
                psi.EnvironmentVariables["PYTHONUTF8"] = "1";

                using (Process p = Process.Start(psi))
                {
                    if (p != null) p.WaitForExit(300000); // до 5 мин
                }
            }
            catch { }
        }

        /// <summary>
        /// Escalates step by step: fast check, then pip install -r requirements.txt, then a
        /// recheck, then ensurepip plus a --user install, then a final recheck whose result is
        /// returned. Without requirements.txt it returns false without installing anything.
        /// </summary>
        private static bool EnsurePythonDependencies(string pythonExe, string workDir, Action<string> onStatus)
        {
            // With the variable set, even the import check is skipped here, so at least one pip
            // install always runs.
            bool noFastCache = string.Equals(Environment.GetEnvironmentVariable("HUB_VERIFY_PIP_BOOTSTRAP"), "1", StringComparison.OrdinalIgnoreCase);
            if (!noFastCache && ArePythonDependenciesInstalled(pythonExe, workDir))
            {
                return true;
            }

            string reqPath = Path.Combine(workDir, "requirements.txt");
            if (!File.Exists(reqPath))
            {
                return false;
            }

            if (onStatus != null)
            {
                onStatus("Докачка и установка библиотек программы (pip install -r requirements.txt)...");
            }

            // The requirements path is quoted so a workspace path containing spaces stays one
            // argument.
            RunPipCommand(pythonExe, workDir, "-m pip install --disable-pip-version-check -r \"" + reqPath + "\"");

            if (ArePythonDependenciesInstalled(pythonExe, workDir))
            {
                return true;
            }

            // ensurepip restores pip when the pip module itself is missing. The next install uses
            // --user, targeting the per-user site-packages instead of the interpreter's own
            // folder.
            RunPipCommand(pythonExe, workDir, "-m ensurepip --upgrade");
            RunPipCommand(pythonExe, workDir, "-m pip install --user --disable-pip-version-check -r \"" + reqPath + "\"");

            return ArePythonDependenciesInstalled(pythonExe, workDir);
        }

        private static void ReadGatewayEndpoint(string workDir, out string host, out int port)
        {
            host = "127.0.0.1";
            port = 8080;
            try
            {
                string envPath = Path.Combine(workDir, ".env");
                if (!File.Exists(envPath)) return;
                string[] lines = File.ReadAllLines(envPath, Encoding.UTF8);
                foreach (string ln in lines)
                {
                    string t = (ln ?? "").Trim();
                    // Skips blank lines, # comments and lines without '='.
                    if (string.IsNullOrEmpty(t) || t.StartsWith("#") || !t.Contains("=")) continue;
                    // Splitting at the first '=' lets a value contain '='. For example,
                    // gateway_port = "9000" gives key GATEWAY_PORT and value 9000 once surrounding
                    // quotes are trimmed.
                    int eq = t.IndexOf('=');
                    string k = t.Substring(0, eq).Trim().ToUpperInvariant();
                    string v = t.Substring(eq + 1).Trim().Trim('"', '\'');
                    if (k == "GATEWAY_HOST" && !string.IsNullOrWhiteSpace(v) && v != "0.0.0.0") host = v;
                    else if (k == "GATEWAY_PORT") { int p; if (int.TryParse(v, out p) && p >= 1024 && p <= 65535) port = p; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Consumes the launcher's own flags case-insensitively and forwards every other argument
        /// in one re-quoted string. --client-build-info and --extract-only set the non-interactive
        /// flag. --test, --simulate-order, --sync-prices, --help and -h also set it but are still
        /// forwarded.
        /// </summary>
        private static void ParseArguments(string[] args, out string explicitInstallDir, out bool extractOnly, out bool clientBuildInfo, out bool openBrowserFlag, out bool classicWinformsFlag, out bool mobileAppFlag, out bool isNonInteractiveFlag, out string forwardedArgsString)
        {
            explicitInstallDir = "";
            extractOnly = false;
            clientBuildInfo = false;
            openBrowserFlag = false;
            classicWinformsFlag = false;
            mobileAppFlag = false;
            isNonInteractiveFlag = false;
            List<string> forwardedArgs = new List<string>();

            // A null array is treated as empty, and a null entry as an empty string.
            string[] safeArgs = args ?? new string[0];
            for (int i = 0; i < safeArgs.Length; i++)
            {
                string arg = safeArgs[i] ?? "";
                if (string.Equals(arg, "--client-build-info", StringComparison.OrdinalIgnoreCase)) { clientBuildInfo = true; isNonInteractiveFlag = true; }
                else if (string.Equals(arg, "--extract-only", StringComparison.OrdinalIgnoreCase)) { extractOnly = true; isNonInteractiveFlag = true; }
                else if (string.Equals(arg, "--browser", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "--open-tab", StringComparison.OrdinalIgnoreCase)) { openBrowserFlag = true; }
                else if (string.Equals(arg, "--classic-winforms", StringComparison.OrdinalIgnoreCase)) { classicWinformsFlag = true; }
                else if (string.Equals(arg, "--mobile-app", StringComparison.OrdinalIgnoreCase)) { mobileAppFlag = true; }
                else if (string.Equals(arg, "--install-dir", StringComparison.OrdinalIgnoreCase))
                {
                    // The separate-value form consumes the next argument through ++i. If
                    // --install-dir is the last argument, the directory stays empty.
                    if (i + 1 < safeArgs.Length) explicitInstallDir = safeArgs[++i];
                }
                else if (arg.StartsWith("--install-dir=", StringComparison.OrdinalIgnoreCase))
                {
                    // The inline form strips quotes around the value, e.g. --install-dir="D:\Hub"
                    // gives D:\Hub.
                    explicitInstallDir = arg.Substring("--install-dir=".Length).Trim('"');
                }
                else
                {
                    if (string.Equals(arg, "--test", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "--simulate-order", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "--sync-prices", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase))
                    {
                        isNonInteractiveFlag = true;
                    }
                    // An argument containing a space is wrapped in quotes with inner quotes
                    // escaped, so my shop becomes "my shop". An argument already starting with a
                    // quote is passed unchanged.
                    if (arg.Contains(" ") && !arg.StartsWith("\""))
                    {
                        forwardedArgs.Add("\"" + arg.Replace("\"", "\\\"") + "\"");
                    }
                    else
                    {
                        forwardedArgs.Add(arg);
                    }
                }
            }
            forwardedArgsString = string.Join(" ", forwardedArgs.ToArray());
        }

        /// <summary>
        /// Copies only the top-level files of srcDir; subfolders are not visited. A file is copied
        /// when the target is missing or its size differs, so a same-size file with different
        /// content is left as it is. Any exception stops the rest of the copy silently.
        /// </summary>
        private static void CopyDirectoryFilesIfMissing(string srcDir, string dstDir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(srcDir) || !Directory.Exists(srcDir)) return;
                Directory.CreateDirectory(dstDir);
                foreach (string file in Directory.GetFiles(srcDir))
                {
                    string name = Path.GetFileName(file);
                    if (string.IsNullOrEmpty(name)) continue;
                    string dst = Path.Combine(dstDir, name);
                    FileInfo sfi = new FileInfo(file);
                    if (!File.Exists(dst) || new FileInfo(dst).Length != sfi.Length)
                    {
                        File.Copy(file, dst, true);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// If the server is listening, the URL opens in the default browser. Otherwise, or if that
        /// launch fails, the first MarketplaceHub_Browser.html found in the workspace, the app base
        /// folder or the desktop is opened. If none exists, the URL is opened anyway.
        /// </summary>
        private static void OpenLocalBrowserTab(string dashboardUrl, string workDir, bool serverListening = true)
        {
            string effectiveUrl = (dashboardUrl ?? "http://127.0.0.1:8080").Trim();
            string currentTabUrl = (effectiveUrl.Contains("?") || effectiveUrl.EndsWith("/mobile")) ? effectiveUrl : (effectiveUrl.TrimEnd('/') + "/?desktop=1");
            
            if (serverListening)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(currentTabUrl)
                    {
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    return;
                }
                catch { }
            }
            try
            {
                string[] bases = new[] {
                    workDir ?? "",
                    (AppDomain.CurrentDomain.BaseDirectory ?? ""),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) ?? ""
                };
                foreach (string b in bases)
                {
                    if (!string.IsNullOrWhiteSpace(b))
                    {
                        string htmlPath = Path.Combine(b, "MarketplaceHub_Browser.html");
                        if (File.Exists(htmlPath))
                        {
                            ProcessStartInfo psi = new ProcessStartInfo(htmlPath)
                            {
                                UseShellExecute = true
                            };
                            Process.Start(psi);
                            return;
                        }
                    }
                }
                ProcessStartInfo psi2 = new ProcessStartInfo(currentTabUrl) { UseShellExecute = true };
                Process.Start(psi2);
            }
            catch { }
        }

        /// <summary>
        /// Launches the first installed Chromium-based browser from a fixed list in --app mode,
        /// with a fixed window size, dark mode and, if present, the bundled extension. If none is
        /// found or the launch throws, the target opens through the default shell handler.
        /// </summary>
        private static void OpenDesktopAppWindow(string url, string workDir = "", bool portReady = true)
        {
            try
            {
                // Setting the console title can throw when the process has no console, hence the
                // empty catch.
                Console.Title = "Marketplace Automation Hub v0.1.6a — Центр управления";
            }
            catch { }

            string targetUri = url;

            // When the port is not ready, a local HTML page in the workspace replaces the URL, but
            // only if that file exists.
            if (!portReady && !string.IsNullOrWhiteSpace(workDir))
            {
                string localHtml = Path.Combine(workDir, "MarketplaceHub_Browser.html");
                if (File.Exists(localHtml))
                {
                    targetUri = localHtml;
                }
            }

            string extArg = "";
            try
            {
                // The workspace is searched before the app base folder, and the first folder
                // holding manifest.json wins.
                string[] searchDirs = new[] { workDir, AppDomain.CurrentDomain.BaseDirectory };
                foreach (string dir in searchDirs)
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    string extDir = Path.Combine(dir, "extensions", "marketplace_hub_browser_extension");
                    if (File.Exists(Path.Combine(extDir, "manifest.json")))
                    {
                        // The leading space lets this string be appended directly to the app
                        // arguments, and the quotes keep a path with spaces intact.
                        extArg = " --load-extension=\"" + extDir + "\"";
                        break;
                    }
                }
            }
            catch { }

            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

                // The order of candidate executables decides which browser is used, because the
                // loop starts the first one that exists.
                string[] searchPaths = new string[]
                {
                    // Microsoft Edge (pre-installed on all modern Windows)
                    Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"),
                    Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe"),
                    // Google Chrome
                    Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
                    Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"),
                    Path.Combine(localAppData, "Google", "Chrome", "Application", "chrome.exe"),
                    // Brave Browser (Chromium based)
                    Path.Combine(programFiles, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
                    Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
                    // Opera Browser (Chromium based)
                    Path.Combine(localAppData, "Programs", "Opera", "opera.exe"),
                    Path.Combine(programFiles, "Opera", "launcher.exe"),
                    // Yandex Browser
                    Path.Combine(localAppData, "Yandex", "YandexBrowser", "Application", "browser.exe")
                };

                foreach (string p in searchPaths)
                {
                    // Known-folder lookups can return empty strings, giving relative candidates,
                    // so each path is also checked with File.Exists before use.
                    if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                    {
                        ProcessStartInfo psiApp = new ProcessStartInfo
                        {
                            FileName = p,
                            Arguments = "--app=\"" + targetUri + "\" --window-size=1540,960 --force-dark-mode --enable-features=WebUIDarkMode,OverlayScrollbar" + extArg,
                            UseShellExecute = true
                        };
                        Process.Start(psiApp);
                        return;
                    }
                }
            }
            catch { }

            // Фоллбэк на системный браузер по умолчанию
            try
            {
                ProcessStartInfo psiDefault = new ProcessStartInfo(targetUri)
                {
                    UseShellExecute = true
                };
                Process.Start(psiDefault);
            }
            catch { }
        }

        /// <summary>
        /// A free port leads straight to a start. A busy port is treated as stale when a new
        /// payload was just extracted outside a developer repository, or when the /health or OTA
        /// status probe answers with an old-looking body. A stale server is killed and restarted.
        /// The method then polls up to 32 × 250 ms = 8 s. It returns the started Process, or null
        /// when an existing server was reused or the start failed.
        /// </summary>
        private static Process EnsureLocalBackendStarted(string pythonExe, string gatewayScript, string workDir, string gatewayHost, int gatewayPort)
        {
            Process backendProcess = null;
            bool needsStart = !IsPortListening(gatewayHost, gatewayPort);
            
            if (!needsStart)
            {
                // Защита от устаревшей версии сервера (6.2.0)
                bool oldServerDetected = _justExtractedNewPayload && !IsDeveloperRepositoryRoot(workDir);
                if (!oldServerDetected)
                {
                    try
                    {
                        var hReq = (HttpWebRequest)WebRequest.Create(string.Format("http://{0}:{1}/health", gatewayHost, gatewayPort));
                        hReq.Method = "GET";
                        // A probe that times out after 2 s or returns an error status throws. The
                        // empty catch then counts that server as current, not stale.
                        hReq.Timeout = 2000;
                        using (var hResp = (HttpWebResponse)hReq.GetResponse())
                        using (var hStream = new StreamReader(hResp.GetResponseStream(), Encoding.UTF8))
                        {
                            string hJson = hStream.ReadToEnd() ?? "";
                            // The health body is judged stale if it lacks ui_asset_hash, reports
                            // the listed old version or reports zero installed plugins. The checks
                            // are plain substring matches on compact JSON.
                            if (hJson.IndexOf("\"ui_asset_hash\"", StringComparison.OrdinalIgnoreCase) < 0 ||
                                hJson.IndexOf("\"version\":\"6.2.0\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                hJson.IndexOf("\"installed_plugins_count\":0", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                oldServerDetected = true;
                            }
                        }
                    }
                    catch { }
                }

                if (!oldServerDetected)
                {
                    try
                    {
                        var oReq = (HttpWebRequest)WebRequest.Create(string.Format("http://{0}:{1}/api/public/ota/status", gatewayHost, gatewayPort));
                        oReq.Method = "GET";
                        oReq.Timeout = 2000;
                        using (var oResp = (HttpWebResponse)oReq.GetResponse())
                        using (var oStream = new StreamReader(oResp.GetResponseStream(), Encoding.UTF8))
                        {
                            string oJson = oStream.ReadToEnd() ?? "";
                            // Если ОТА-сервер возвращает старую версию базы (6.2.0), а в бинарнике новая - перезапускаем бэкенд!
                            if (oJson.IndexOf("\"download_url\"", StringComparison.OrdinalIgnoreCase) < 0 ||
                                oJson.IndexOf("\"current_version\":\"6.2.0\"", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                oldServerDetected = true;
                            }
                        }
                    }
                    catch { }
                }

                if (oldServerDetected)
                {
                    try
                    {
                        // Force-stops every python* process whose command line contains
                        // run_gateway or run_hub, not only the one bound to this port. The
                        // 3-second wait and the 350 ms sleep give the port time to be released
                        // before the restart.
                        var psiKill = new ProcessStartInfo
                        {
                            FileName = "powershell.exe",
                            Arguments = "-NoProfile -Command \"Get-CimInstance Win32_Process | Where-Object { $_.Name -like 'python*' -and ($_.CommandLine -like '*run_gateway*' -or $_.CommandLine -like '*run_hub*') } | ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }\"",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        using (Process pKill = Process.Start(psiKill))
                        {
                            if (pKill != null) pKill.WaitForExit(3000);
                        }
                        Thread.Sleep(350);
                        needsStart = true;
                    }
                    catch { }
                }
            }

            _justExtractedNewPayload = false;

            // Also restarts when the port was busy at the start but stopped listening in the
            // meantime.
            if (needsStart || !IsPortListening(gatewayHost, gatewayPort))
            {
                try
                {
                    var psiBack = new ProcessStartInfo
                    {
                        FileName = pythonExe,
                        Arguments = "-X utf8 \"" + gatewayScript + "\"",
                        WorkingDirectory = workDir,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // These variables are set only on the child's environment block, leaving this
                    // process's environment untouched.
                    psiBack.EnvironmentVariables["HUB_CLIENT_BUILD"] = "1";
                    psiBack.EnvironmentVariables["HUB_CREATOR_MODE"] = "0";
                    psiBack.EnvironmentVariables["PYTHONUTF8"] = "1";
                    backendProcess = Process.Start(psiBack);
                }
                catch { }
            }

            // Ждем поднятия сервера (до 8 секунд)
            for (int i = 0; i < 32; i++)
            {
                // Returns as soon as the port answers. After the last try the method returns
                // anyway, so the return value does not show whether the server came up.
                if (IsPortListening(gatewayHost, gatewayPort)) break;
                Thread.Sleep(250);
            }

            return backendProcess;
        }

        /// <summary>
        /// Shows a fixed-size dialog with a marquee bar and runs setup on a pool thread once the
        /// dialog is shown. Application.Run blocks this thread until the worker closes the form.
        /// outWorkDir keeps exeDir if workspace resolution throws, and outPyExe stays null if setup
        /// fails before the interpreter is resolved.
        /// </summary>
        private static void RunInteractiveBootstrapWithGui(string exePath, string exeDir, string explicitInstallDir, bool isNonInteractive, out string resolvedWorkDir, out string resolvedPythonExe)
        {
            string outWorkDir = exeDir;
            string outPyExe = null;
            // Starts unsignalled and is set only in the worker's finally block.
            ManualResetEvent bootstrapDone = new ManualResetEvent(false);

            using (Form form = new Form())
            {
                form.Text = "Marketplace Automation Hub v0.1.6a — Установка и запуск";
                form.Size = new Size(520, 210);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.BackColor = Color.FromArgb(9, 9, 11);
                form.ForeColor = Color.FromArgb(244, 244, 246);

                Panel topAccent = new Panel()
                {
                    Dock = DockStyle.Top,
                    Height = 4,
                    BackColor = Color.FromArgb(99, 102, 241)
                };

                Label titleLabel = new Label()
                {
                    Text = "Marketplace Automation Hub v0.1.6a",
                    Font = new Font("Segoe UI", 13.0f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(244, 244, 246),
                    Location = new Point(24, 24),
                    Size = new Size(460, 28)
                };

                Label statusLabel = new Label()
                {
                    Text = "Подготовка файлов программы и проверка окружения...",
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    ForeColor = Color.FromArgb(161, 161, 170),
                    Location = new Point(24, 62),
                    Size = new Size(460, 44)
                };

                ProgressBar progressBar = new ProgressBar()
                {
                    Location = new Point(24, 118),
                    Size = new Size(456, 22),
                    Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 25
                };

                form.Controls.Add(topAccent);
                form.Controls.Add(titleLabel);
                form.Controls.Add(statusLabel);
                form.Controls.Add(progressBar);

                // Worker threads must not touch controls, so text is posted to the UI thread with
                // BeginInvoke. Posting is skipped once the form is gone, and the catch covers a
                // form closing between the check and the call.
                Action<string> updateStatus = (msg) =>
                {
                    try
                    {
                        if (form.IsHandleCreated && !form.IsDisposed)
                        {
                            form.BeginInvoke((MethodInvoker)(() => { statusLabel.Text = msg; }));
                        }
                    }
                    catch { }
                };

                // Starting work in Shown guarantees the window handle exists, so the first status
                // updates and the final Close can be posted.
                form.Shown += (s, e) =>
                {
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        try
                        {
                            outWorkDir = ResolveOrExtractWorkspace(exePath, exeDir, explicitInstallDir, isNonInteractive, updateStatus);
                            // --- Автообновление на запуске (ОТА) в фоне, чтобы не блокировать запуск! ---
                            string bgUpdateDir = outWorkDir;
                            // The update runs on another pool thread, concurrent with the rest of
                            // setup, which never waits for it. It gets a null status callback, so
                            // it never writes to the label.
                            ThreadPool.QueueUserWorkItem((__) => {
                                try
                                {
                                    TryAutoUpdateFromServer(bgUpdateDir, null);
                                }
                                catch { }
                            });
                            // Shortcuts are created after the workspace is known and before any
                            // Python work.
                            EnsureShortcutsCreated(outWorkDir, isNonInteractive);

                            updateStatus("Проверка Python 3.12 и установленных библиотек...");
                            outPyExe = EnsurePythonInstalled(outWorkDir, updateStatus);
                            if (!string.IsNullOrWhiteSpace(outPyExe))
                            {
                                // The result is ignored, so missing modules do not stop the
                                // launch.
                                EnsurePythonDependencies(outPyExe, outWorkDir, updateStatus);
                            }

                            updateStatus("Запуск локального сервера http://127.0.0.1:8080 ...");
                            Thread.Sleep(250);
                        }
                        catch (Exception ex)
                        {
                            // Failures go to stderr only; the outputs keep whatever was assigned
                            // before the exception.
                            Console.Error.WriteLine("[MarketplaceHub_Client] Setup failed: " + ex.Message);
                        }
                        finally
                        {
                            // The finally block signals and closes the form even after an
                            // exception, so Run returns and WaitOne cannot hang.
                            bootstrapDone.Set();
                            try
                            {
                                if (form.IsHandleCreated && !form.IsDisposed)
                                {
                                    form.BeginInvoke((MethodInvoker)(() => { form.Close(); }));
                                }
                            }
                            catch { }
                        }
                    });
                };

                Application.Run(form);
                // If the user closes the dialog early, this waits until the worker finishes, so
                // both outputs are final before they are copied.
                bootstrapDone.WaitOne();
            }

            resolvedWorkDir = outWorkDir;
            resolvedPythonExe = outPyExe;
        }
    }
}
