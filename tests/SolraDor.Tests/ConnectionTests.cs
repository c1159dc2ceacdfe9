/*
 * Start connection, Stop and Test from the window and the tray, driven through MainForm as Program
 * creates it, against the WinINet stand-in and the backend/relay replacement. The probe's targets
 * can't be reached from this machine, so every start here ends in the fallback preset race.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SolraDor.Tests
{
    [TestCaseOrderer("SolraDor.Tests.ExitLast", "SolraDor.Tests")]
    public class ConnectionTests : IDisposable
    {
        private const string LayersKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        private readonly MainForm form;

        public ConnectionTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Prefs.Key, false);
            File.Delete(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".wininet-per-conn"));
            form = Ui.NewForm();
            Ui.WaitFor(() => Ui.Field<object>(form, "latestManifest") != null);
            File.WriteAllText(Ui.HostsPath, "127.0.0.1 localhost\n");
        }

        public void Dispose()
        {
            // Read here, not on the UI thread: after the tray Exit its message loop is gone.
            if (!form.IsDisposed) Ui.Close(form);
        }

        private bool Active { get { return Ui.Field<bool>(form, "isServiceRunning") && !Ui.Field<bool>(form, "isWorking"); } }
        private bool Idle { get { return !Ui.Field<bool>(form, "isServiceRunning") && !Ui.Field<bool>(form, "isWorking"); } }
        private string Status { get { return Ui.Field<string>(form, "statusDetailText"); } }
        private int ProxyPort { get { return Ui.Field<LocalWsTunnelProxy>(form, "tunnelProxy").Port; } }

        private static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        private static Tuple<int, string> SystemProxy()
        {
            int flags; string server, bypass;
            SystemProxyManager.QueryCurrentSystemProxy(out flags, out server, out bypass);
            return Tuple.Create(flags, server);
        }

        private static int Pings(string action)
        {
            return Backend.Log("pings.log").Split('\n').Count(l => l.Contains("\t" + action + "\t") && l.EndsWith("\t" + Prefs.Get("ClientId") + "\twin"));
        }

        private void StartAndWait(string control = "btnMainAction")
        {
            if (control.StartsWith("menu")) Ui.MenuClick(form, control); else Ui.Click(form, control);
            Ui.WaitFor(() => Active, 120000);
        }

        /// <summary>Collects each status line as it is shown: every one is followed by an Invalidate,
        /// and a poll can miss one that lasts a moment.</summary>
        private List<string> StatusLines()
        {
            var seen = new List<string>();
            Ui.Run(() => form.Invalidated += (s, e) => { if (!seen.Contains(Status)) seen.Add(Status); });
            return seen;
        }

        [Fact]
        public void StartConnection_AppliesTheFixesTheProxyAndTheSystemProxy()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(LayersKey))
            {
                k.SetValue(@"C:\Games\Roblox\RobloxPlayerBeta.exe", "~ HIGHDPIAWARE");
                k.SetValue(@"C:\Tools\other.exe", "~ HIGHDPIAWARE");
            }
            string gameTemp = Path.Combine(Path.GetTempPath(), "Roblox");
            Directory.CreateDirectory(gameTemp);
            int starts = Pings("start");

            StartAndWait();

            string hosts = File.ReadAllText(Ui.HostsPath);
            Assert.Contains("127.0.0.1 localhost", hosts);
            Assert.Contains("# SolraDor", hosts);
            Assert.Contains("127.0.0.1 tr.rbxcdn.com", hosts);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(LayersKey))
                Assert.Equal(new[] { @"C:\Tools\other.exe" }, k.GetValueNames());
            Assert.False(Directory.Exists(gameTemp));
            // 48920 unless an earlier run's connections still hold it (Linux keeps them a minute).
            Assert.InRange(ProxyPort, 48920, 48930);
            Assert.True(Listening(ProxyPort));
            Assert.Equal(Tuple.Create(3, "127.0.0.1:" + ProxyPort), SystemProxy());
            Assert.Equal(1, Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SolraDor\PrevProxy").GetValue("SavedBySolraDor"));
            Assert.Equal("No reply • Try switching to another mode", Status);
            Assert.Equal(1, Prefs.Get("WasActive"));
            Ui.WaitFor(() => Pings("start") == starts + 1, 10000);

            Timer heartbeat = Ui.Field<Timer>(form, "heartbeatTimer");
            int beats = Pings("heartbeat");
            Ui.Run(() => typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(heartbeat, new object[] { EventArgs.Empty }));
            Ui.WaitFor(() => Pings("heartbeat") == beats + 1, 10000);
        }

        [Fact]
        public void StartConnection_WithNoReply_RacesTheOtherPresetsAndReappliesTheChosenOne()
        {
            Ui.Run(() => Ui.Field<ProfileSelectorGrid>(form, "profileGrid").SelectedIndex = 0);
            List<string> seen = StatusLines();
            StartAndWait();

            Assert.Contains("No reply • Trying Alternative...", seen);
            Assert.Equal(0, Ui.Run(() => Ui.Field<ProfileSelectorGrid>(form, "profileGrid").SelectedIndex));
            LocalWsTunnelProxy proxy = Ui.Field<LocalWsTunnelProxy>(form, "tunnelProxy");
            Assert.Equal(0, (int)typeof(LocalWsTunnelProxy).GetField("routingStrategy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy));
        }

        [Fact]
        public void StartConnection_WithAnEngineThatDoesNotLoad_SwitchesToRelayMode()
        {
            string engine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolraDor", "SolraDorEngine.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(engine));
            File.WriteAllText(engine, "");
            try
            {
                Ui.Run(() => Ui.Field<ProfileSelectorGrid>(form, "profileGrid").SelectedIndex = 0);
                List<string> seen = StatusLines();
                StartAndWait();

                Assert.Contains("Driver blocked • Verifying relay mode...", seen);
                Assert.Equal(3, Ui.Run(() => Ui.Field<ProfileSelectorGrid>(form, "profileGrid").SelectedIndex));
                Assert.Equal(3, Prefs.Get("ProfileIndex"));
                Assert.True(Listening(ProxyPort));
            }
            finally { File.Delete(engine); }
        }

        [Fact]
        public void StartConnection_WithTheTogglesOff_RemovesTheHostsLinesAndTheCdnOverride()
        {
            File.WriteAllText(Ui.HostsPath, "127.0.0.1 localhost\n# SolraDor\n127.0.0.1 tr.rbxcdn.com\n");
            Ui.Click(form, "toggleCdnOptimizer");
            Ui.Click(form, "toggleAntiCrash");
            string gameTemp = Path.Combine(Path.GetTempPath(), "Roblox");
            Directory.CreateDirectory(gameTemp);

            StartAndWait();

            Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(Ui.HostsPath));
            LocalWsTunnelProxy proxy = Ui.Field<LocalWsTunnelProxy>(form, "tunnelProxy");
            Assert.False((bool)typeof(LocalWsTunnelProxy).GetField("cdnOverrideEnabled", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy));
            Assert.True(Directory.Exists(gameTemp));
            Directory.Delete(gameTemp);
        }

        [Fact]
        public void Stop_RestoresTheSystemProxyAndRemovesTheFixes()
        {
            StartAndWait();
            int port = ProxyPort;
            int stops = Pings("stop");
            Ui.Click(form, "btnStopService");
            Ui.WaitFor(() => Idle, 30000);

            Assert.False(Listening(port));
            Assert.Equal(Tuple.Create(1, ""), SystemProxy());
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SolraDor\PrevProxy"));
            Assert.DoesNotContain("SolraDor", File.ReadAllText(Ui.HostsPath));
            Assert.Equal("Click the button below to start", Status);
            Assert.Equal(0, Prefs.Get("WasActive"));
            Ui.WaitFor(() => Pings("stop") >= stops + 1, 10000);
        }

        [Fact]
        public void Stop_WhileAStartIsStillWorking_EndsIdle()
        {
            Ui.Click(form, "btnMainAction");
            Ui.Click(form, "btnStopService");
            Ui.WaitFor(() => Idle && !Ui.Field<LocalWsTunnelProxy>(form, "tunnelProxy").IsRunning, 120000);
            Assert.Equal("Click the button below to start", Status);
            Assert.Equal(0, Prefs.Get("WasActive"));
            Assert.Equal(Tuple.Create(1, ""), SystemProxy());
        }

        [Fact]
        public void TestButton_ProbesAgainAndUpdatesTheStatus()
        {
            StartAndWait();
            Control test = Ui.Field<Control>(form, "btnQuickTest");
            Assert.True(Ui.Run(() => test.Visible));
            Ui.Click(test);
            Assert.Equal("Testing connection...", Status);
            Ui.WaitFor(() => Status != "Testing connection...", 30000);
            Assert.Equal("Response delayed • Try switching to Strong", Status);
        }

        [Fact]
        public void TrayStartThenExit_RestoresTheSystemProxyBeforeTheProgramEnds()
        {
            StartAndWait("menuStartApply");
            int port = ProxyPort;
            Assert.Equal(Tuple.Create(3, "127.0.0.1:" + port), SystemProxy());
            Ui.MenuClick(form, "menuExit");
            Assert.True(System.Threading.SpinWait.SpinUntil(() => form.IsDisposed, 10000));
            Assert.False(Listening(port));
            Assert.Equal(Tuple.Create(1, ""), SystemProxy());
        }
    }
}
