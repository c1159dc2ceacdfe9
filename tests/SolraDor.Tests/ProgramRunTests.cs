/*
 * The program started as its users start it: SolraDor.exe under Mono in a process of its own,
 * seen from outside through the display (xdotool), the system proxy, the backend's ping log and
 * its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SolraDor.Tests
{
    public class ProgramRunTests : IDisposable
    {
        private static readonly string BuiltExe = typeof(MainForm).Assembly.Location;
        private Process program;

        public ProgramRunTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Prefs.Key, false);
        }

        public void Dispose()
        {
            if (program != null && !program.HasExited) program.Kill();
            Shell("pkill", "-f solrador-run-");
            WaitFor(() => VisibleWindow() == "", 10000);
        }

        private static string Shell(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        private Process Launch(string exe, string args)
        {
            program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Ui.WorkDir });
            return program;
        }

        private static string VisibleWindow()
        {
            return Shell("xdotool", "search --onlyvisible --name ^SolraDor$");
        }

        /// <summary>Whether the screen shows the window's background left of its preset grid.</summary>
        private static bool WindowOnScreen()
        {
            using (var shot = new System.Drawing.Bitmap(1, 1))
            {
                using (var g = System.Drawing.Graphics.FromImage(shot))
                    g.CopyFromScreen(415, 514, 0, 0, new System.Drawing.Size(1, 1));
                return shot.GetPixel(0, 0).ToArgb() == System.Drawing.Color.FromArgb(15, 15, 18).ToArgb();
            }
        }

        private static void WaitFor(Func<bool> condition, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException();
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void TrayStart_AfterAnActiveSession_StaysHiddenAndConnectsByItself()
        {
            Prefs.Set("WasActive", 1);
            Prefs.Set("ClientId", "traystart01");
            Func<int> starts = () => Backend.Log("pings.log").Split('\n').Count(l => l.Contains("\tstart\t1\ttraystart01\t"));
            int before = starts();
            Launch(BuiltExe, "--tray");
            WaitFor(() => starts() > before, 90000);
            Assert.False(WindowOnScreen());
            int flags; string server, bypass;
            SystemProxyManager.QueryCurrentSystemProxy(out flags, out server, out bypass);
            Assert.StartsWith("127.0.0.1:489", server);
        }

        [Fact]
        public void SelfUpdate_DownloadsChecksSwapsTheExeAndRestarts()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solrador-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "SolraDor.exe");
            File.Copy(BuiltExe, exe);
            Directory.CreateDirectory(Path.GetDirectoryName(Backend.UpdateFile));
            File.WriteAllBytes(Backend.UpdateFile, File.ReadAllBytes(BuiltExe).Concat(new byte[] { 1 }).ToArray());
            try
            {
                using (Backend.Manifest(m => m["version"] = "9.1.0"))
                {
                    Launch(exe, "");
                    WaitFor(() => VisibleWindow() != "" && WindowOnScreen(), 30000);
                    Thread.Sleep(4000);
                    string[] geometry = Shell("xdotool", "getwindowgeometry --shell " + VisibleWindow()).Split('\n');
                    int x = int.Parse(geometry.First(l => l.StartsWith("X=")).Substring(2));
                    int y = int.Parse(geometry.First(l => l.StartsWith("Y=")).Substring(2));
                    // The update badge sits at (232, 15) in the window, 102 x 26.
                    Shell("xdotool", string.Format("mousemove {0} {1} click 1", x + 283, y + 28));
                    WaitFor(() => program.HasExited, 30000);
                }
                Assert.Equal(File.ReadAllBytes(BuiltExe), File.ReadAllBytes(exe + ".old"));
                Assert.Equal(File.ReadAllBytes(Backend.UpdateFile), File.ReadAllBytes(exe));
                WaitFor(() => Shell("pgrep", "-f " + exe) != "", 10000);
            }
            finally { File.Delete(Backend.UpdateFile); }
        }
    }
}
