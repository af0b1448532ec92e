using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SesiStudioWrapper.Tests
{
    public class LauncherTests : IDisposable
    {
        static readonly string LauncherDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// BaseDirectory ends in a separator, so trimming it makes GetDirectoryName return the
        /// parent of the launcher's folder rather than the folder itself, e.g. /x/bin/Debug/ gives
        /// /x/bin.
        /// </summary>
        static readonly string WorkDir = Path.GetDirectoryName(LauncherDir.TrimEnd('/'));
        /// <summary>
        /// Four levels above the launcher's folder: the root that holds stubs and tests/doubles.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(LauncherDir, "../../../.."));
        static readonly string Stubs = Path.Combine(Root, "stubs");
        static readonly string SesiStub = Path.Combine(Stubs, "sesi.exe");
        /// <summary>
        /// The script path the launcher is expected to pass after -l when no sesi-studio folder
        /// exists.
        /// </summary>
        static readonly string Script = Path.Combine(LauncherDir, "studio.sesi");
        static readonly Assembly Launcher = Assembly.Load("SesiStudioWrapper");
        static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// Each test instance gets its own empty temp file, read by Browsers and deleted by
        /// Dispose.
        /// </summary>
        readonly string browserLog = Path.GetTempFileName();

        public LauncherTests()
        {
            // As the README starts it, from the project's root: Mono also finds a bare program
            // name in the working folder, which must not be the launcher's.
            Directory.SetCurrentDirectory(Root);
            SetPath(Stubs);
            Environment.SetEnvironmentVariable("BROWSER_LOG", browserLog);
            // One second lets tests that wait for a window to end finish quickly; the tray test
            // raises it to 600.
            Environment.SetEnvironmentVariable("BROWSER_SECONDS", "1");
            // Logs left by an earlier test would make Log(...)[0] read a stale first line.
            DeleteLogs();
        }

        public void Dispose()
        {
            File.Delete(browserLog);
        }

        static void DeleteLogs()
        {
            foreach (string dir in new[] { WorkDir, LauncherDir })
                foreach (string log in new[] { "studio_stdout.log", "studio_stderr.log" })
                    File.Delete(Path.Combine(dir, log));
        }

        static void SetPath(params string[] dirs)
        {
            // Joined with ':' as on Unix: tests/doubles first, then the given folders, then the
            // PATH the run began with, so SetPath() with no arguments drops the stubs folder.
            Environment.SetEnvironmentVariable("PATH", string.Join(":", new[] { Path.Combine(Root, "tests", "doubles") }.Concat(dirs).Concat(new[] { OriginalPath })));
        }

        // The launcher's thread starts with no SynchronizationContext; xunit's would run the
        // launcher's posts on other threads.
        static void RunMain(params string[] args)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            Type program = Launcher.GetType("SesiStudioWrapper.Program");
            // Main is non-public and static; the args array is passed as its single parameter, and
            // anything it throws arrives wrapped in a TargetInvocationException.
            program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        static void Main(params string[] args)
        {
            RunMain(args);
            // The launcher's process would end here. Under Mono the test's thread still owns Main's
            // Mutex, and holds the quit message of an Exit that ran outside Application.Run.
            using (Mutex mutex = Mutex.OpenExisting("SesiStudioTrayMutex")) mutex.ReleaseMutex();
            // Pumping once takes that quit message, so a later message loop on this thread does
            // not end at once.
            Application.DoEvents();
        }

        static object Field(object context, string name)
        {
            // GetField returns null for an unknown name, so a wrong name fails here with a
            // NullReferenceException.
            return context.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
        }

        static Process StartServer()
        {
            // Output is redirected so StopServer can return what the stub printed while it ran.
            Process server = Process.Start(new ProcessStartInfo(SesiStub, "-l running.sesi") { UseShellExecute = false, RedirectStandardOutput = true });
            // The result is ignored; callers check Answers themselves where it matters.
            Eventually(Answers);
            return server;
        }

        static string StopServer(Process server)
        {
            server.Kill();
            // Once the process is killed the stream reaches its end, so ReadToEnd returns all it
            // wrote.
            return server.StandardOutput.ReadToEnd();
        }

        static bool Eventually(Func<bool> condition)
        {
            // Up to 30 tries 100 ms apart, about three seconds, then one last check whose result
            // is returned.
            for (int i = 0; i < 30 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        static bool Answers()
        {
            // True only if a TCP connection to port 3050 opens; the client is closed at once.
            try { using (new TcpClient("127.0.0.1", 3050)) return true; } catch (SocketException) { return false; }
        }

        string[] Browsers()
        {
            return File.ReadAllLines(browserLog).Select(l => l.Substring(l.IndexOf(' ') + 1)).ToArray();
        }

        static string[] Log(string dir)
        {
            return File.ReadAllLines(Path.Combine(dir, "studio_stdout.log"));
        }

        [Fact]
        public void LaunchOpensTheGivenFileAndEndsWithItsWindow()
        {
            // The file lies under WorkDir, so the expected open parameter is its relative path
            // with '/' encoded as %2F.
            Main(Path.Combine(WorkDir, "proj", "a.sesi"));

            Assert.Equal(SesiStub + " -l " + Script, Log(WorkDir)[0]);
            string browser = Assert.Single(Browsers());
            Assert.StartsWith("--app=http://localhost:3050/?open=proj%2Fa.sesi ", browser);
            // Once the one-second window has ended, the server must stop answering.
            Assert.True(Eventually(() => !Answers()));
        }

        [Fact]
        public void TrayMenuOpensAWindowRestartsTheServerAndExits()
        {
            Environment.SetEnvironmentVariable("BROWSER_SECONDS", "600");
            SynchronizationContext.SetSynchronizationContext(null);
            // Built directly with a null argument so the test can reach its tray icon; it opens a
            // first window itself, which is why Open makes the count two.
            object context = Activator.CreateInstance(Launcher.GetType("SesiStudioWrapper.StudioApplicationContext"), new object[] { null });
            var icon = (NotifyIcon)Field(context, "trayIcon");
            Action<string> click = text => icon.ContextMenu.MenuItems.Cast<MenuItem>().Single(item => item.Text == text).PerformClick();
            try
            {
                click("Open Sesi Studio");
                Assert.True(Eventually(() => Browsers().Length == 2));
                Assert.StartsWith("--app=http://localhost:3050 ", Browsers()[1]);

                click("Restart Server");
                // A restart shows as a second identical launch line in the same stdout log.
                Assert.True(Eventually(() => Log(WorkDir).Count(line => line == SesiStub + " -l " + Script) == 2));
                Assert.True(Answers());

                click("Exit");
                Assert.True(Eventually(() => !Answers()));
            }
            finally
            {
                // Exit's quit message, then the Exit that the closing windows post, are taken here
                // and not by a later loop on this thread.
                Application.DoEvents();
                foreach (string line in File.ReadAllLines(browserLog))
                    using (Process window = Process.GetProcessById(int.Parse(line.Split(' ')[0]))) window.Kill();
                // Waits until the context has counted every window closed before the last pump.
                Eventually(() => (int)Field(context, "activeBrowserWindows") == 0);
                Application.DoEvents();
            }
        }

        [Fact]
        public void SecondLaunchHandsItsFileToTheRunningStudio()
        {
            Process server = StartServer();
            // Holding the named Mutex here makes the launcher see an instance already running.
            using (var running = new Mutex(true, "SesiStudioTrayMutex"))
            {
                // RunMain, not Main: the Mutex belongs to the test, which releases it once below.
                RunMain(Path.Combine(WorkDir, "proj", "b.sesi"));
                Assert.Empty(Browsers());
                // A second launch without a file is expected to open a plain window on the running
                // server.
                RunMain();
                running.ReleaseMutex();
            }

            // The server receives the path relative to WorkDir with a plain '/'.
            Assert.Contains("open proj/b.sesi", StopServer(server));
            Assert.StartsWith("--app=http://localhost:3050 ", Assert.Single(Browsers()));
        }

        [Fact]
        public void ServerIsTheFirstInterpreterFoundAndRunsInItsStudioFolder()
        {
            // sesi.exe beside the launcher wins over PATH's, then the parent folder's
            string beside = Path.Combine(LauncherDir, "sesi.exe"), parent = Path.Combine(WorkDir, "sesi.exe");
            // The stubs folder stays on PATH in both cases, so a match proves the launcher's
            // folder, then its parent, is tried before PATH.
            AssertStarts(beside, beside + " -l " + Script, WorkDir, Stubs);
            AssertStarts(parent, parent + " -l " + Script, WorkDir, Stubs);
            // with no sesi.exe anywhere, bin/sesi.js runs under node.exe
            string sesiJs = Path.Combine(LauncherDir, "bin", "sesi.js");
            // Only tests/doubles and the run's own PATH are searched here.
            AssertStarts(sesiJs, sesiJs + " -l " + Script, WorkDir);
            // sesi-studio/studio.sesi is the script, and the launcher's folder the working folder
            string studio = Path.Combine(LauncherDir, "sesi-studio", "studio.sesi");
            // The log lands in LauncherDir, the server's working folder for this layout.
            AssertStarts(studio, SesiStub + " -l " + studio, LauncherDir, Stubs);

            // a server that already answers is used, and Exit leaves it running
            Process server = StartServer();
            Main();
            // Checked after Main returns, since Exit must leave a server the launcher did not
            // start.
            bool answers = Answers();
            StopServer(server);
            Assert.True(answers);
            // No stdout log in WorkDir shows that no new server was launched.
            Assert.False(File.Exists(Path.Combine(WorkDir, "studio_stdout.log")));
        }

        /// <summary>
        /// Copies the stub to layout, launches with PATH built from path, and compares the first
        /// line of logDir's stdout log; cleanup removes the copy, any folder it created and the
        /// logs, so the next case starts without them.
        /// </summary>
        static void AssertStarts(string layout, string started, string logDir, params string[] path)
        {
            string dir = Path.GetDirectoryName(layout);
            bool newDir = !Directory.Exists(dir);
            Directory.CreateDirectory(dir);
            File.Copy(SesiStub, layout);
            SetPath(path);
            try
            {
                Main();
                Assert.Equal(started, Log(logDir)[0]);
                // Waiting for the server to stop frees port 3050 for the next case.
                Assert.True(Eventually(() => !Answers()));
            }
            finally
            {
                File.Delete(layout);
                if (newDir) Directory.Delete(dir);
                DeleteLogs();
            }
        }

        [Fact]
        public void StartWithoutInterpreterShowsWhyAndOpensNoWindow()
        {
            SetPath();
            string shown = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                // This timer only ticks while a message loop runs on this thread, that is inside
                // the launcher's Main; each tick closes every open form and keeps the last title
                // it saw.
                timer.Tick += (s, e) => { foreach (Form box in Application.OpenForms.Cast<Form>().ToArray()) { shown = box.Text; box.Close(); } };
                timer.Start();
                Main();
            }

            Assert.Equal("Sesi Required", shown);
            Assert.Empty(Browsers());
        }
    }
}
