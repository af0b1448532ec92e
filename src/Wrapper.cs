/*
 * Runs a tray-icon launcher that starts a local Sesi server process, waits for it to listen on a
 * fixed port, and opens the studio in a browser app window pointed at that port. Main derives the
 * working directory and the relative path of any file argument, then takes a named mutex. The
 * first instance builds StudioApplicationContext, which picks the script, starts the server and
 * opens the first window. A later instance sends its file to the running server over HTTP and
 * exits. The tray menu, browser-window exit events and start failures all end in Exit, which stops
 * the server and ends the message loop.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace SesiStudioWrapper
{
    /// <summary>
    /// Application context with no main form. It lives until Exit calls Application.Exit, either
    /// from the tray menu, after a start failure, or when the last browser window it launched
    /// closes.
    /// </summary>
    internal class StudioApplicationContext : ApplicationContext
    {
        /// <summary>
        /// The server script must listen on this port. The port probe, the browser URLs and
        /// the second launch's request all use it.
        /// </summary>
        internal const int Port = 3050;
        private NotifyIcon trayIcon;
        /// <summary>
        /// Child server process started by this instance. It stays null when the port was already
        /// open at startup, so KillNodeProcess then stops nothing.
        /// </summary>
        private Process nodeProcess;
        /// <summary>
        /// Set once by the constructor to either the sesi-studio subfolder or the base directory.
        /// StartNodeServer compares it with the base directory to choose the working directory.
        /// </summary>
        private string studioDir;
        private string serverScript;
        /// <summary>
        /// Captured on the constructing thread so that browser Exited events, which arrive on other
        /// threads, can post Exit back to the UI thread.
        /// </summary>
        private SynchronizationContext uiContext;
        /// <summary>
        /// Consumed by the first OpenStudio call and then cleared, so later tray opens show the
        /// plain studio.
        /// </summary>
        private string fileToOpen = null;

        /// <summary>
        /// Count of browser processes started by OpenStudio that are still running. It is changed
        /// only through Interlocked because Exited handlers can run concurrently.
        /// </summary>
        private int activeBrowserWindows = 0;

        public StudioApplicationContext(string initialFilePath = null)
        {
            // When no context is installed yet on this thread, a new Windows Forms context is
            // created so Post still marshals to this thread.
            this.uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            this.fileToOpen = initialFilePath;

            string portableRoot = AppDomain.CurrentDomain.BaseDirectory;
            
            // Determine studio directory: check sesi-studio/studio.sesi first, else check if studio.sesi is in the same folder
            string subDir = Path.Combine(portableRoot, "sesi-studio");
            string subDirScript = Path.Combine(subDir, "studio.sesi");
            
            // Example: with base C:\Tools\Studio\ and C:\Tools\Studio\sesi-studio\studio.sesi
            // present, the subfolder is used. Otherwise the script is expected at
            // C:\Tools\Studio\studio.sesi, whether or not it exists.
            if (File.Exists(subDirScript))
            {
                studioDir = subDir;
                serverScript = subDirScript;
            }
            else
            {
                studioDir = portableRoot;
                serverScript = Path.Combine(studioDir, "studio.sesi");
            }

            // Initialize tray icon
            trayIcon = new NotifyIcon();
            trayIcon.Text = "Sesi Studio";
            
            // Try to load favicon.ico from portable root as tray icon
            string faviconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "favicon.ico");
            if (File.Exists(faviconPath))
            {
                // An unreadable or malformed icon file falls back to the stock application icon
                // rather than failing startup.
                try
                {
                    trayIcon.Icon = new System.Drawing.Icon(faviconPath);
                }
                catch
                {
                    trayIcon.Icon = System.Drawing.SystemIcons.Application;
                }
            }
            else
            {
                trayIcon.Icon = System.Drawing.SystemIcons.Application;
            }

            // Context Menu
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.MenuItems.Add("Open Sesi Studio", new EventHandler(OpenStudio));
            contextMenu.MenuItems.Add("-");
            contextMenu.MenuItems.Add("Restart Server", new EventHandler(RestartServer));
            contextMenu.MenuItems.Add("Exit", new EventHandler(Exit));
            trayIcon.ContextMenu = contextMenu;
            // Visible must be true before StartNodeServer runs, because IsRunning reads it and
            // Exit clears it.
            trayIcon.Visible = true;
            trayIcon.DoubleClick += new EventHandler(OpenStudio);

            // Start the Node.js server
            StartNodeServer();

            // Open browser on first launch, unless the server failed to start and Exit has run
            if (IsRunning)
            {
                OpenStudio(null, null);
            }
        }

        /// <summary>
        /// False once Exit has run, as it does when the server fails to start.
        /// </summary>
        internal bool IsRunning
        {
            // Reuses the tray icon's visibility as the running flag. The constructor sets it true
            // and only Exit sets it false.
            get { return trayIcon.Visible; }
        }

        private void StartNodeServer()
        {
            // Any listener on the port counts as a running server. In that case no process is
            // started and nodeProcess is left unchanged.
            if (IsPortOpen("127.0.0.1", Port))
            {
                // Already running
                return;
            }

            // Paths to native Sesi executables
            string portableRoot = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, so trimming it first makes GetDirectoryName
            // return the parent. For C:\Tools\Studio\ it returns C:\Tools; without the trim it
            // would return the base folder itself.
            string parentDir = Path.GetDirectoryName(portableRoot.TrimEnd(Path.DirectorySeparatorChar));
            string portableSesiExe = Path.Combine(portableRoot, "sesi.exe");
            string parentSesiExe = parentDir != null ? Path.Combine(parentDir, "sesi.exe") : null;

            string nodeExe = null;
            string args = null;

            // Lookup order is sesi.exe in the base folder, sesi.exe in the parent, sesi.exe on
            // PATH, then node.exe running bin\sesi.js from the base or parent. Each choice passes
            // -l followed by the quoted script path.
            if (File.Exists(portableSesiExe))
            {
                nodeExe = portableSesiExe;
                args = string.Format("-l \"{0}\"", serverScript);
            }
            else if (parentSesiExe != null && File.Exists(parentSesiExe))
            {
                nodeExe = parentSesiExe;
                args = string.Format("-l \"{0}\"", serverScript);
            }
            else
            {
                if (IsInPath("sesi.exe"))
                {
                    // Only the bare name is passed. IsInPath confirmed a match exists, and process
                    // start resolves it by name.
                    nodeExe = "sesi.exe";
                    args = string.Format("-l \"{0}\"", serverScript);
                }
                else
                {
                    // Try local bin/sesi.js and parent bin/sesi.js (Developer mode / Source runtime)
                    string portableSesiJs = Path.Combine(portableRoot, "bin", "sesi.js");
                    string parentSesiJs = parentDir != null ? Path.Combine(parentDir, "bin", "sesi.js") : null;

                    string sesiJs = null;
                    if (File.Exists(portableSesiJs))
                    {
                        sesiJs = portableSesiJs;
                    }
                    else if (parentSesiJs != null && File.Exists(parentSesiJs))
                    {
                        sesiJs = parentSesiJs;
                    }

                    if (sesiJs != null)
                    {
                        // node.exe itself is not looked up here. If it cannot be found, Start
                        // throws Win32Exception, which the first catch below reports.
                        nodeExe = "node.exe";
                        args = string.Format("\"{0}\" -l \"{1}\"", sesiJs, serverScript);
                    }
                }
            }

            if (nodeExe == null)
            {
                MessageBox.Show("Sesi interpreter (sesi.exe or bin/sesi.js) was not found.\n\nPlease ensure Sesi is installed correctly.", "Sesi Required", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exit hides the tray icon, so the constructor skips opening a browser and Main
                // skips Application.Run.
                Exit(null, null);
                return;
            }

            // Working directory is the portable root
            string workingDir = portableRoot;
            // Example: base C:\Tools\Studio\ without a sesi-studio subfolder gives working
            // directory C:\Tools. Main repeats this choice so its relative file paths match the
            // server's.
            if (studioDir == portableRoot && parentDir != null)
            {
                // studio.sesi is in the portable root itself; use the parent folder instead
                workingDir = parentDir;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = nodeExe,
                Arguments = args,
                WorkingDirectory = workingDir,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            // Pass the current environment variables
            foreach (System.Collections.DictionaryEntry env in Environment.GetEnvironmentVariables())
            {
                // Copies every variable of this process into the child's block, overwriting any
                // entry with the same key.
                startInfo.EnvironmentVariables[(string)env.Key] = (string)env.Value;
            }

            // A restart replaces the stopped process, so its handle and stream readers are released.
            if (nodeProcess != null)
            {
                nodeProcess.Dispose();
            }

            try
            {
                // Both log handlers run on thread-pool threads and append one line per event to
                // files in the working directory. Write errors are swallowed so logging never
                // stops the server.
                nodeProcess = new Process { StartInfo = startInfo };
                nodeProcess.OutputDataReceived += (s, ev) => {
                    if (ev.Data != null)
                    {
                        // A null Data marks end of stream and is skipped.
                        try { File.AppendAllText(Path.Combine(workingDir, "studio_stdout.log"), ev.Data + Environment.NewLine); } catch { }
                    }
                };
                nodeProcess.ErrorDataReceived += (s, ev) => {
                    if (ev.Data != null)
                    {
                        try { File.AppendAllText(Path.Combine(workingDir, "studio_stderr.log"), ev.Data + Environment.NewLine); } catch { }
                    }
                };
                nodeProcess.Start();
                // Async reading must begin after Start. Both streams are drained so the child does
                // not block on full pipes.
                nodeProcess.BeginOutputReadLine();
                nodeProcess.BeginErrorReadLine();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Win32Exception here usually means the executable could not be found or launched.
                // The node.exe case gets its own message because that runtime lives outside this
                // folder.
                if (nodeExe == "node.exe")
                {
                    MessageBox.Show("Node.js was not found on your system.\n\nPlease install Node.js (https://nodejs.org) to run Sesi Studio in development mode.", "Node.js Required", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Failed to start Sesi interpreter: " + nodeExe, "Sesi Studio Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Exit(null, null);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start server process: " + ex.Message, "Sesi Studio Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Exit(null, null);
                return;
            }

            // Wait up to 10 seconds for the port to open
            bool openedSuccessfully = false;
            // Blocks the calling UI thread. There are 20 probes, each taking up to 200 ms, with
            // 500 ms sleeps in between, so about 10 seconds of sleeping plus probe time.
            for (int i = 0; i < 20; i++)
            {
                if (IsPortOpen("127.0.0.1", Port))
                {
                    openedSuccessfully = true;
                    break;
                }
                Thread.Sleep(500);
            }

            if (!openedSuccessfully)
            {
                MessageBox.Show("Sesi Studio server failed to start within 10 seconds.", "Sesi Studio Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The started process is killed by Exit here, so a server that comes up late does
                // not keep running.
                Exit(null, null);
            }
        }

        private void OpenStudio(object sender, EventArgs e)
        {
            // Falls back to a bare executable name when none of the known install paths exist. In
            // that case a failed start lands in the catch below.
            string browserPath = FindBrowserPath();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A dedicated profile folder under local app data keeps these app windows separate
            // from the user's normal browser sessions.
            string userDataDir = Path.Combine(appData, "SesiStudio", "EdgeProfile");
            
            string url = string.Format("http://localhost:{0}", Port);
            if (!string.IsNullOrEmpty(fileToOpen))
            {
                url += string.Format("/?open={0}", Uri.EscapeDataString(fileToOpen));
                fileToOpen = null;
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = browserPath,
                Arguments = string.Format("--app={0} --user-data-dir=\"{1}\" --window-size=1200,800", url, userDataDir),
                UseShellExecute = false
            };

            try
            {
                Process p = Process.Start(psi);
                if (p != null)
                {
                    // Each launched window is counted. When the count drops to zero the whole tray
                    // app exits, taking the server with it.
                    Interlocked.Increment(ref activeBrowserWindows);
                    // Exited is raised only when EnableRaisingEvents is set. The handler runs off
                    // the UI thread, hence the Post.
                    p.EnableRaisingEvents = true;
                    p.Exited += (s, ev) => {
                        if (Interlocked.Decrement(ref activeBrowserWindows) <= 0)
                        {
                            uiContext.Post(delegate(object state) {
                                Exit(null, null);
                            }, null);
                        }
                    };
                }
            }
            catch
            {
                try
                {
                    // Opens the URL through the shell's default handler. A window opened this way
                    // is not counted, so closing it never triggers Exit.
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to launch browser: " + ex.Message, "Sesi Studio Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void RestartServer(object sender, EventArgs e)
        {
            // Kill does not wait. The 500 ms pause gives the old process time to release the port
            // before StartNodeServer probes it.
            KillNodeProcess();
            Thread.Sleep(500);
            StartNodeServer();
            // Shown whenever the method reaches this point, including after StartNodeServer
            // returned early because the port was still open.
            trayIcon.ShowBalloonTip(2000, "Sesi Studio", "Background Node.js server restarted successfully!", ToolTipIcon.Info);
        }

        private void Exit(object sender, EventArgs e)
        {
            // The server is stopped before the message loop ends so no child process outlives the
            // tray app.
            KillNodeProcess();
            trayIcon.Visible = false;
            Application.Exit();
        }

        private void KillNodeProcess()
        {
            try
            {
                // Errors are swallowed, such as the process exiting between the HasExited check
                // and Kill.
                if (nodeProcess != null && !nodeProcess.HasExited)
                {
                    nodeProcess.Kill();
                }
            }
            catch { }
        }

        private bool IsPortOpen(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // A connection not completed within 200 ms counts as closed. A refused
                    // connection makes EndConnect throw, which the catch also turns into false.
                    // Disposing the client closes the probe connection.
                    IAsyncResult result = client.BeginConnect(host, port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(200));
                    if (!success)
                    {
                        return false;
                    }
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private bool IsInPath(string fileName)
        {
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(pathEnv)) return false;
            
            // Entries are split on the platform path separator and trimmed. Entries with invalid
            // characters make Combine throw and are skipped, and an empty entry checks the current
            // directory.
            string[] paths = pathEnv.Split(Path.PathSeparator);
            foreach (string p in paths)
            {
                try
                {
                    string full = Path.Combine(p.Trim(), fileName);
                    if (File.Exists(full)) return true;
                }
                catch { }
            }
            return false;
        }

        private string FindBrowserPath()
        {
            // The first existing path wins, checked in this order: two install locations of one
            // browser, then two of another.
            string[] paths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe")
            };

            foreach (string p in paths)
            {
                if (File.Exists(p))
                {
                    return p;
                }
            }

            // Fallback to search path
            return "msedge.exe";
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms UI and its message loop require a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string portableRoot = AppDomain.CurrentDomain.BaseDirectory;
            string studioDir = Path.Combine(portableRoot, "sesi-studio");
            if (!File.Exists(Path.Combine(studioDir, "studio.sesi")))
            {
                studioDir = portableRoot;
            }
            
            string parentDir = Path.GetDirectoryName(portableRoot.TrimEnd(Path.DirectorySeparatorChar));
            // Same directory choice as StartNodeServer, so the relative path passed on matches
            // what the server resolves against.
            string workingDir = (studioDir == portableRoot && parentDir != null) ? parentDir : portableRoot;
            
            string fileToOpen = null;
            if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
            {
                try
                {
                    string fullPath = Path.GetFullPath(args[0]);
                    // Example: C:\Tools\proj\a.sesi with working directory C:\Tools becomes
                    // proj/a.sesi. A path outside the working directory stays absolute.
                    fileToOpen = GetRelativePath(fullPath, workingDir);
                }
                catch
                {
                    // If the argument cannot be turned into a full path, it is passed on
                    // unchanged.
                    fileToOpen = args[0];
                }
            }

            // Single instance check using named mutex
            bool createdNew;
            // Taking initial ownership, together with the using block around Application.Run,
            // keeps the mutex held for the whole tray session. A second launch sees createdNew
            // false.
            using (Mutex mutex = new Mutex(true, "SesiStudioTrayMutex", out createdNew))
            {
                if (!createdNew)
                {
                    // Already running. Tell the active browser window to open the file.
                    OpenExistingStudio(fileToOpen);
                    return;
                }

                StudioApplicationContext context = new StudioApplicationContext(fileToOpen);
                // A context whose start failed has already exited; Run would wait for it forever.
                if (context.IsRunning)
                {
                    // Run blocks until Exit calls Application.Exit. The mutex is released only
                    // after that.
                    Application.Run(context);
                }
            }
        }

        private static string GetRelativePath(string fullPath, string basePath)
        {
            if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(basePath))
                return fullPath;

            try
            {
                string normalizedFull = Path.GetFullPath(fullPath).Replace('\\', '/');
                // Both sides use forward slashes, and the base gets exactly one trailing slash, so
                // C:\Tools matches C:/Tools/proj but not C:/Toolsbox. The prefix test ignores
                // case, as Windows paths do.
                string normalizedBase = Path.GetFullPath(basePath).Replace('\\', '/').TrimEnd('/') + '/';
                if (normalizedFull.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
                {
                    // Returns the forward-slash form. Paths outside the base fall through and come
                    // back in their original form.
                    return normalizedFull.Substring(normalizedBase.Length);
                }
            }
            catch { }

            return fullPath;
        }

        private static void OpenExistingStudio(string fileToOpen)
        {
            if (!string.IsNullOrEmpty(fileToOpen))
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        // If this request fails, a plain studio window opens without the file.
                        wc.DownloadString(string.Format("http://localhost:{0}/api/open?file={1}", StudioApplicationContext.Port, Uri.EscapeDataString(fileToOpen)));
                    }
                    // On success the running instance handles the file, and no new window is
                    // opened here.
                    return;
                }
                catch { }
            }

            try
            {
                // Mirrors FindBrowserPath: the bare name is kept only when no known install path
                // exists.
                string browserPath = "msedge.exe";
                string[] paths = {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe")
                };
                foreach (string p in paths)
                {
                    if (File.Exists(p))
                    {
                        browserPath = p;
                        break;
                    }
                }

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string userDataDir = Path.Combine(appData, "SesiStudio", "EdgeProfile");
                
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = browserPath,
                    Arguments = string.Format("--app=http://localhost:{0} --user-data-dir=\"{1}\" --window-size=1200,800", StudioApplicationContext.Port, userDataDir),
                    UseShellExecute = false
                };
                Process.Start(psi);
            }
            catch
            {
                try
                {
                    // Last resort through the shell's default handler. Any failure is ignored, and
                    // this instance exits either way.
                    Process.Start(string.Format("http://localhost:{0}", StudioApplicationContext.Port));
                }
                catch { }
            }
        }
    }
}
