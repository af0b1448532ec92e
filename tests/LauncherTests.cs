using System;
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
        static readonly string WorkDir = Path.GetDirectoryName(LauncherDir.TrimEnd('/'));
        static readonly string Root = Path.GetFullPath(Path.Combine(LauncherDir, "../../../.."));
        static readonly string Stubs = Path.Combine(Root, "stubs");
        static readonly Assembly Launcher = Assembly.Load("SesiStudioWrapper");
        static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");
        readonly string browserLog = Path.GetTempFileName();

        public LauncherTests()
        {
            SetPath(Stubs);
            Environment.SetEnvironmentVariable("BROWSER_LOG", browserLog);
            Environment.SetEnvironmentVariable("BROWSER_SECONDS", "1");
            foreach (string dir in new[] { WorkDir, LauncherDir })
                foreach (string log in new[] { "studio_stdout.log", "studio_stderr.log" })
                    File.Delete(Path.Combine(dir, log));
        }

        public void Dispose()
        {
            File.Delete(browserLog);
        }

        static void SetPath(params string[] dirs)
        {
            Environment.SetEnvironmentVariable("PATH", string.Join(":", new[] { Path.Combine(Root, "tests", "doubles") }.Concat(dirs).Concat(new[] { OriginalPath })));
        }

        static void Main(params string[] args)
        {
            Type program = Launcher.GetType("SesiStudioWrapper.Program");
            program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            // The launcher's process would end here. Under Mono the test's thread still owns Main's
            // Mutex, which is let go.
            using (Mutex mutex = Mutex.OpenExisting("SesiStudioTrayMutex")) mutex.ReleaseMutex();
        }

        static bool Answers()
        {
            try { using (new TcpClient("127.0.0.1", 3050)) return true; } catch (SocketException) { return false; }
        }

        static bool Closed()
        {
            for (int i = 0; i < 20 && Answers(); i++) Thread.Sleep(100);
            return !Answers();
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
            Main(Path.Combine(WorkDir, "proj", "a.sesi"));

            Assert.Equal(Path.Combine(Stubs, "sesi.exe") + " -l " + Path.Combine(LauncherDir, "studio.sesi"), Log(WorkDir)[0]);
            string browser = Assert.Single(Browsers());
            Assert.StartsWith("--app=http://localhost:3050/?open=proj%2Fa.sesi ", browser);
            Assert.True(Closed());
        }

        [Fact]
        public void StartWithoutInterpreterShowsWhyAndOpensNoWindow()
        {
            SetPath();
            string shown = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += (s, e) => { foreach (Form box in Application.OpenForms.Cast<Form>().ToArray()) { shown = box.Text; box.Close(); } };
                timer.Start();
                Main();
            }

            Assert.Equal("Sesi Required", shown);
            Assert.Empty(Browsers());
        }
    }
}
