/*
 * Program entry point: it parses the command line, then picks one run mode. The modes are printing
 * build info, extracting the workspace only, running the Python gateway headless with forwarded
 * arguments, or starting the local backend and showing the desktop form, a browser tab or a
 * desktop app window. Before launching, it resolves a workspace directory, then either runs the
 * interactive bootstrap UI or takes a fast path. On the fast path it extracts the workspace,
 * queues a background auto-update, installs Python if needed and installs missing packages. The
 * exit code is 0 on success, 1 on launch or extraction errors and 2 when the workspace or
 * run_gateway.py is missing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace MarketplaceHubClient
{
    internal static partial class Program
    {
        /// <summary>
        /// Windows Forms requires the main thread to be a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Any failure of the DPI call is ignored so it cannot stop startup.
            try { SetProcessDPIAware(); } catch { }
            // These are set on this process's environment, which child processes inherit by
            // default.
            Environment.SetEnvironmentVariable("HUB_CLIENT_BUILD", "1");
            Environment.SetEnvironmentVariable("HUB_CREATOR_MODE", "0");
            Environment.SetEnvironmentVariable("PYTHONUTF8", "1");

            string installDir;
            bool extractOnly;
            bool clientBuildInfo;
            bool webLauncher;
            bool desktopApp;
            bool smartphoneAppBlocked;
            bool noGuiBootstrap;
            string forwardedArgs;
            ParseArguments(args, out installDir, out extractOnly, out clientBuildInfo, out webLauncher, out desktopApp, out smartphoneAppBlocked, out noGuiBootstrap, out forwardedArgs);

            // Returns before any workspace work, so this flag never extracts files or starts
            // anything.
            if (clientBuildInfo)
            {
                Console.WriteLine("{\"client_build\": true, \"creator_mode\": false, \"embedded_payload\": true, \"version\": \"0.1.6a\", \"banner\": \"MARKETPLACE_HUB_CLIENT_BUILD=1;HUB_CREATOR_MODE=0;VERSION=0.1.6a\"}");
                return 0;
            }

            string selfFile = Assembly.GetExecutingAssembly().Location;
            // Falls back to the current directory when no directory part can be taken from the
            // path.
            string selfDir = Path.GetDirectoryName(selfFile) ?? Environment.CurrentDirectory;

            if (extractOnly)
            {
                try
                {
                    string workspaceDir = ResolveOrExtractWorkspace(selfFile, selfDir, installDir, true, delegate(string msg) { Console.WriteLine("[MarketplaceHub_Client] " + msg); });
                    // Auto-update runs here only when HUB_OTA_ON_EXTRACT equals "1", compared
                    // case-insensitively.
                    if (string.Equals(Environment.GetEnvironmentVariable("HUB_OTA_ON_EXTRACT"), "1", StringComparison.OrdinalIgnoreCase)) TryAutoUpdateFromServer(workspaceDir, delegate(string msg) { Console.WriteLine("[MarketplaceHub_Client] " + msg); });
                    EnsureShortcutsCreated(workspaceDir, true);
                    if (!HasFullWorkspace(workspaceDir))
                    {
                        Console.Error.WriteLine("[MarketplaceHub_Client] Error: extraction incomplete in " + workspaceDir);
                        return 2;
                    }
                    Console.WriteLine("[OK] Extracted Marketplace Automation Hub to " + workspaceDir);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[MarketplaceHub_Client] Extraction failed: " + ex.Message);
                    return 1;
                }
            }

            // Скрываем консольное окно (black screen) строго СРАЗУ при запуске, чтобы пользователь НИКОГДА не видел черный экран
            if (!noGuiBootstrap)
            {
                // Errors are swallowed so a process without a console still starts.
                try
                {
                    IntPtr consoleWnd = GetConsoleWindow();
                    if (consoleWnd != IntPtr.Zero) ShowWindow(consoleWnd, 0); // 0 = SW_HIDE
                }
                catch { }
            }

            string workDir = DeterminePrimaryWorkspaceDir(selfFile, selfDir, installDir);
            // Only when no install directory was given and the GUI is used: if the workspace looks
            // like a developer repository, or the exe sits in a desktop or downloads folder, the
            // workspace moves to LocalApplicationData\MarketplaceAutomationHub, or under the temp
            // path when that folder path is empty.
            if (!noGuiBootstrap && string.IsNullOrWhiteSpace(installDir))
            {
                if (IsDeveloperRepositoryRoot(workDir) || IsDesktopOrDownloadsRoot(selfDir))
                {
                    string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    workDir = Path.Combine(string.IsNullOrWhiteSpace(localApp) ? Path.GetTempPath() : localApp, "MarketplaceAutomationHub");
                }
            }

            string host;
            int port;
            // Read here for the readiness checks and read again after bootstrap, since workDir can
            // change in between.
            ReadGatewayEndpoint(workDir, out host, out port);

            bool forceBootstrapUi = string.Equals(Environment.GetEnvironmentVariable("HUB_FORCE_BOOTSTRAP_UI"), "1", StringComparison.OrdinalIgnoreCase);
            bool workspaceReady = HasFullWorkspace(workDir);
            string pythonExe = workspaceReady ? ResolvePythonExecutable(workDir) : null;
            // Because of short-circuit evaluation, the dependency check runs only when Python was
            // found and HUB_VERIFY_PIP_BOOTSTRAP is not "1"; setting that variable to "1" forces
            // depsReady to false.
            bool depsReady = !string.IsNullOrWhiteSpace(pythonExe) && !string.Equals(Environment.GetEnvironmentVariable("HUB_VERIFY_PIP_BOOTSTRAP"), "1", StringComparison.OrdinalIgnoreCase) && ArePythonDependenciesInstalled(pythonExe, workDir);

            // In headless mode only HUB_FORCE_BOOTSTRAP_UI opens the bootstrap UI; in GUI mode it
            // also opens when the workspace, Python or the dependencies are missing.
            bool useBootstrapUi = forceBootstrapUi || (!noGuiBootstrap && (!workspaceReady || string.IsNullOrWhiteSpace(pythonExe) || !depsReady));
            if (useBootstrapUi)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                RunInteractiveBootstrapWithGui(selfFile, selfDir, installDir, noGuiBootstrap, out workDir, out pythonExe);
            }
            else
            {
                workDir = ResolveOrExtractWorkspace(selfFile, selfDir, installDir, noGuiBootstrap, null);
                string bgFastDir = workDir;
                // The directory is copied into bgFastDir before being captured; the update runs on
                // a pool thread and its exceptions are dropped so startup does not wait for it.
                ThreadPool.QueueUserWorkItem(delegate(object _) { try { TryAutoUpdateFromServer(bgFastDir, null); } catch { } });
                EnsureShortcutsCreated(workDir, noGuiBootstrap);
                // An already-found interpreter is reused; otherwise Python is installed, and
                // packages are installed only when they were not already confirmed.
                pythonExe = !string.IsNullOrWhiteSpace(pythonExe) ? pythonExe : EnsurePythonInstalled(workDir, null);
                if (!string.IsNullOrWhiteSpace(pythonExe) && !depsReady) EnsurePythonDependencies(pythonExe, workDir, null);
            }

            string appFile = Path.Combine(workDir, "run_gateway.py");
            if (!File.Exists(appFile))
            {
                Console.Error.WriteLine("[MarketplaceHub_Client] Error: run_gateway.py not found in " + workDir);
                return 2;
            }

            // Without a resolved path, the "python" command is used and resolved through PATH.
            if (string.IsNullOrWhiteSpace(pythonExe)) pythonExe = "python";
            ReadGatewayEndpoint(workDir, out host, out port);
            string localHubUrl = "http://" + host + ":" + port;
            string baseUrl = localHubUrl;

            if (noGuiBootstrap)
            {
                // The script path is quoted to survive spaces, and forwarded arguments follow
                // after one space only when there are any.
                var psi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = "-X utf8 \"" + appFile + "\"" + (string.IsNullOrWhiteSpace(forwardedArgs) ? "" : " " + forwardedArgs),
                    WorkingDirectory = workDir,
                    UseShellExecute = false
                };
                // Setting EnvironmentVariables requires UseShellExecute = false, as set above.
                psi.EnvironmentVariables["HUB_CLIENT_BUILD"] = "1";
                psi.EnvironmentVariables["HUB_CREATOR_MODE"] = "0";
                psi.EnvironmentVariables["PYTHONUTF8"] = "1";
                try
                {
                    using (var proc = Process.Start(psi))
                    {
                        if (proc == null) return 1;
                        // The child's exit code becomes this program's exit code; a null process
                        // or a start exception returns 1.
                        proc.WaitForExit();
                        return proc.ExitCode;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[MarketplaceHub_Client] Failed to launch Python runtime: " + ex.Message);
                    return 1;
                }
            }

            // The backend is started first and its port is probed afterwards; portListening is
            // passed to the launchers below.
            Process bgProc = EnsureLocalBackendStarted(pythonExe, appFile, workDir, host, port);
            bool portListening = IsPortListening(host, port);

            string exeName = (Path.GetFileName(selfFile) ?? "").ToLowerInvariant();
            // The mobile check uses the flag or substrings of the lowercased exe name, and it runs
            // after the backend has already been started.
            bool looksLikeMobile = smartphoneAppBlocked || exeName.Contains("phone_app") || exeName.Contains("mobile_setup") || exeName.Contains("смартфон") || exeName.Contains("телефон");

            if (looksLikeMobile)
            {
                MessageBox.Show("Мобильное приложение Marketplace Automation Hub предназначено только для смартфонов (Android / iOS). Запуск мобильной версии на ПК заблокирован.",
                    "Marketplace Automation Hub v0.1.6a", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            if (desktopApp)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The using block disposes the form once Application.Run returns after the window
                // closes.
                using (var desktopForm = new MarketplaceHubDesktopForm(workDir, localHubUrl, bgProc))
                {
                    Application.Run(desktopForm);
                }
                return 0;
            }

            // Browser mode is chosen by the flag or by exe name substrings; otherwise the desktop
            // app window opens with the "?desktop=1" query.
            bool isBrowserLauncher = webLauncher || exeName.Contains("web_launcher") || exeName.Contains("лаунчер") || exeName.Contains("вкладки");

            if (isBrowserLauncher)
            {
                OpenLocalBrowserTab(baseUrl, workDir, portListening);
            }
            else
            {
                OpenDesktopAppWindow(baseUrl + "/?desktop=1", workDir, portListening);
            }

            return 0;
        }
    }
}
