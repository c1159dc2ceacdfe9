/*
 * A borderless WinForms tray app that applies a chosen connection profile in one of two ways. It
 * either registers and starts a Windows service around an engine executable extracted from the
 * assembly, or it runs an in-process local tunnel proxy and points the system proxy at it. It then
 * sends HEAD probes to a fixed list of HTTPS hosts to judge reachability. MainForm holds all
 * state: ExecuteSetupAsync and StopAndRemoveServiceAsync are the two flows that change
 * isServiceRunning and isWorking, and the timers and buttons check those flags. Preferences live
 * under HKCU. A remote JSON manifest can replace profiles, domains and edge IPs, and can start a
 * hash-checked self-update. Program allows one instance per session through a named mutex and a
 * named event that brings the running window forward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolraDor
{
    /// <summary>
    /// All UI, registry, network and service work runs in this one form. Long steps run inside
    /// Task.Run. ExecuteSetupAsync and the proxy guard copy the UI values they need (profile index,
    /// toggles, proxy port) before they hand work to the worker thread.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Sent in every User-Agent header and compared with manifest.version by IsNewerVersion to
        /// decide whether the update badge appears.
        /// </summary>
        public const string APP_VERSION = "1.8.2";
        /// <summary>
        /// Requested with the client id and a Unix-seconds timestamp, so each fetch has a distinct
        /// URL as well as a no-cache header.
        /// </summary>
        private const string MANIFEST_URL = "https://app-backend.example/solrador/manifest.json";
        /// <summary>
        /// Used both as the sc.exe service name and for ServiceController status checks. A service
        /// installed under a different name would not be found or removed by these flows.
        /// </summary>
        private const string SERVICE_NAME = "SolraDorService";
        /// <summary>
        /// Serves both as the manifest resource name and as the file name inside engineDir. The
        /// kill and alive checks use the process name "SolraDorEngine" as a separate literal.
        /// </summary>
        private const string ENGINE_EXE = "SolraDorEngine.exe";

        /// <summary>
        /// Per-user key that holds ClientId, ProfileIndex, CdnOptimizer, AntiCrash and WasActive.
        /// </summary>
        private const string REG_PREFS_KEY = @"SOFTWARE\SolraDor";
        private const string REG_RUN_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Also names the ProgramData folder for engineDir and the process name
        /// DetectConflictingNetworkTool uses to find another running copy.
        /// </summary>
        private const string REG_RUN_VALUE = "SolraDor";

        /// <summary>
        /// True when the engine service or process is up or the tunnel proxy runs.
        /// RefreshServiceStatus recomputes it, and the setup and stop flows also set it directly.
        /// </summary>
        private bool isServiceRunning = false;
        /// <summary>
        /// True while setup, stop or self-update runs. It disables the main buttons, drives the
        /// progress sweep and pauses the heartbeat and proxy guard. StopAndRemoveServiceAsync polls
        /// it to wait for a running setup.
        /// </summary>
        private bool isWorking = false;
        /// <summary>
        /// Volatile because the UI thread sets it while worker threads read it inside
        /// ApplyProfileInternal and ProbeBlockedReachabilitySync. It stays true after a stop until
        /// ExecuteSetupAsync clears it again.
        /// </summary>
        private volatile bool stopRequested = false;
        /// <summary>
        /// Written on a worker thread by ApplyProfileInternal and read after the await in
        /// ExecuteSetupAsync. True means the service was not alive 350 ms after start, so the
        /// tunnel was used instead.
        /// </summary>
        private volatile bool lastEngineBlocked = false;
        /// <summary>
        /// Set when the registry holds any ProfileIndex, even one out of range. It keeps the
        /// server-recommended profile from replacing the user's choice.
        /// </summary>
        private bool hasSavedProfilePref = false;
        /// <summary>
        /// Mirror of the WasActive registry value. A --tray launch with this set runs setup again
        /// without a click.
        /// </summary>
        private bool wasActiveLastSession = false;
        /// <summary>
        /// Radians in 0..2π. At 0.11 per 32 ms tick, one pulse cycle takes about 57 ticks, roughly
        /// 1.8 s.
        /// </summary>
        private float pulsePhase = 0f;
        /// <summary>
        /// Centre of the sweep strip as a fraction of the card width. It runs from -0.2 to 1.2 so
        /// the strip slides fully in and out. At 0.045 per tick, one pass is about 31 ticks,
        /// roughly 1 s.
        /// </summary>
        private float progressPos = 0f;
        private readonly Timer uiAnimTimer;
        private readonly Timer heartbeatTimer;
        private readonly Timer proxyGuardTimer;
        /// <summary>
        /// One proxy instance for the form's lifetime. Setup, stop, close, exit, self-update and
        /// the proxy guard all act on it through IsRunning, Port and PacRevision.
        /// </summary>
        private readonly LocalWsTunnelProxy tunnelProxy = new LocalWsTunnelProxy();

        private WindowControlButton btnClose;
        private WindowControlButton btnMin;
        private WindowControlButton btnLang;
        private ProfileSelectorGrid profileGrid;
        private ModernToggle toggleCdnOptimizer;
        private ModernToggle toggleAntiCrash;
        private ModernButton btnMainAction;
        private ModernButton btnStopService;
        private ModernButton btnQuickTest;
        private ModernCheckRow autoStartRow;
        private UpdateBadgeButton btnUpdateBadge;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem menuOpenUi;
        private ToolStripMenuItem menuStartApply;
        private ToolStripMenuItem menuCheckUpdates;
        private ToolStripMenuItem menuAutoStart;
        private ToolStripMenuItem menuStop;
        private ToolStripMenuItem menuExit;

        /// <summary>
        /// Values of -1 or 0 mean no measurement. A positive value is shown beside the status title
        /// and turns the latency label green.
        /// </summary>
        private int lastLatencyMs = -1;
        /// <summary>
        /// Single line under the status title. OnPaint clips it with an ellipsis at maxStatusWidth.
        /// </summary>
        private string statusDetailText = "";
        /// <summary>
        /// Already cut to at most 26 characters by DetectClientIspAsync. It is drawn right-aligned
        /// beside the profile header.
        /// </summary>
        private string rawIspName = "";
        /// <summary>
        /// When non-blank, it replaces the default footer text and turns the footer orange.
        /// </summary>
        private string remoteAnnouncement = "";
        /// <summary>
        /// Twelve hex characters created once and kept in the registry. It is sent with telemetry
        /// pings and manifest requests.
        /// </summary>
        private string clientId = "";

        /// <summary>
        /// Built-in values used until a manifest passes its regex checks. The DoH domain is
        /// resolved at setup to get the IP used for hosts entries and the tunnel CDN override, and
        /// fallbackCdnIp is used when resolution fails.
        /// </summary>
        private string dohLookupDomain = "a1831.dscd.akamai.net";
        private string fallbackCdnIp = "184.24.77.42";
        private List<string> cdnDomains = new List<string> { "tr.rbxcdn.com", "trns1.rbxcdn.com", "traws.rbxcdn.com" };
        /// <summary>
        /// Handed to the tunnel proxy and to the system proxy settings. It is only ever replaced as
        /// a whole list, not changed in place, so the proxy guard can pass the current reference to
        /// a worker task.
        /// </summary>
        private List<string> extraTunnelDomains = new List<string>();
        /// <summary>
        /// The last manifest that parsed. PerformSelfUpdateAsync returns at once while this is
        /// null.
        /// </summary>
        private RemoteManifest latestManifest = null;
        /// <summary>
        /// Folder under CommonApplicationData named after REG_RUN_VALUE. The engine, driver files
        /// and licence are extracted here.
        /// </summary>
        private readonly string engineDir;

        /// <summary>
        /// The order of these calls matters. engineDir must be set before extraction. InitializeUI
        /// must create the grid and toggles before LoadUserPreferences writes into them.
        /// RefreshServiceStatus then updates texts on controls that now exist.
        /// </summary>
        public MainForm()
        {
            engineDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), REG_RUN_VALUE);
            SystemProxyManager.CleanupStaleProxyOnStartup();
            // Extract embedded native drivers / binaries on first UI spawn
            ExtractEmbeddedResources();
            InitializeUI();
            LoadUserPreferences();
            ApplyRoundedWindowCorners();
            RefreshServiceStatus(false);
            // When nothing is active at launch, the firewall rule is removed on a worker, so a
            // slow netsh (up to 4 s) does not hold up the window.
            if (!isServiceRunning) Task.Run(() => RemoveQuicBlockRule());
            StartSingleInstanceListener();
            // Closing stops the tunnel and restores the system proxy. The firewall rule is removed
            // only when no engine process or service is still alive, because the service keeps
            // running without the UI. Errors are swallowed so they cannot block the close.
            FormClosing += (s, e) =>
            {
                try
                {
                    if (tunnelProxy.IsRunning)
                    {
                        tunnelProxy.Stop();
                        SystemProxyManager.RestoreOrClearProxy();
                    }
                    if (!IsEngineServiceAlive()) RemoveQuicBlockRule();
                }
                catch { }
            };
            // The tick does nothing while the form is hidden, minimized or idle. It repaints only
            // the status band: the region (20,76,420,82) covers the card at (24,80,412,72) with a
            // 4-pixel margin on each side, scaled.
            uiAnimTimer = new Timer { Interval = 32 };
            uiAnimTimer.Tick += (s, e) =>
            {
                if (!this.Visible || WindowState == FormWindowState.Minimized) return;
                if (!isServiceRunning && !isWorking) return;
                pulsePhase += 0.11f;
                if (pulsePhase > (float)(Math.PI * 2.0)) pulsePhase -= (float)(Math.PI * 2.0);
                if (isWorking)
                {
                    progressPos += 0.045f;
                    if (progressPos > 1.2f) progressPos = -0.2f;
                }
                this.Invalidate(new Rectangle(UiUtils.S(20), UiUtils.S(76), UiUtils.S(420), UiUtils.S(82)));
            };
            uiAnimTimer.Start();

            // 180000 ms is three minutes. A heartbeat is sent only while a session is active and
            // no setup or stop is in progress.
            heartbeatTimer = new Timer { Interval = 180000 };
            heartbeatTimer.Tick += (s, e) =>
            {
                if (isServiceRunning && !isWorking)
                {
                    SendTelemetryPing("heartbeat");
                }
            };
            heartbeatTimer.Start();

            // Every 5 s the system proxy settings are re-asserted for the running tunnel. Port,
            // PAC revision, PAC mode and the domain list are read on the UI thread, and only the
            // registry and system calls run on the worker.
            proxyGuardTimer = new Timer { Interval = 5000 };
            proxyGuardTimer.Tick += (s, e) =>
            {
                if (isServiceRunning && !isWorking && tunnelProxy.IsRunning)
                {
                    int pPort = tunnelProxy.Port;
                    int pRev = tunnelProxy.PacRevision;
                    bool selPac = !tunnelProxy.IsTunnelRoutingEnabled;
                    List<string> dynDomains = this.extraTunnelDomains;
                    Task.Run(() => SystemProxyManager.EnsureProxyHealthy(pPort, pRev, selPac, dynDomains));
                }
            };
            proxyGuardTimer.Start();

            // A --tray launch hides at once. ISP detection and the manifest fetch run one after
            // the other, so the recommended profile and remote profiles are in place before an
            // automatic resume reads profileGrid.
            Shown += async (s, e) =>
            {
                string[] args = Environment.GetCommandLineArgs();
                bool wasStartedInTray = false;
                // Index 0 of GetCommandLineArgs is the executable path, so scanning starts at 1.
                for (int i = 1; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--tray", StringComparison.OrdinalIgnoreCase))
                    {
                        wasStartedInTray = true;
                        this.Hide();
                        break;
                    }
                }
                if (isServiceRunning) SendTelemetryPing("heartbeat");
                await DetectClientIspAsync();
                await CheckRemoteManifestAsync(false);
                // Auto-resume needs all four conditions: a tray launch, an active previous
                // session, no session running now, and no work in progress.
                if (wasStartedInTray && wasActiveLastSession && !isServiceRunning && !isWorking)
                {
                    await ExecuteSetupAsync();
                }
            };
        }

        /// <summary>
        /// Used by the MouseDown handler to let the borderless form be dragged.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// A background loop blocks on the auto-reset event. Each Set from a second launch wakes it
        /// once, and it marshals Show, Normal and Activate onto the UI thread. The loop ends on the
        /// first exception, for example when the form is being torn down. It does not start when
        /// Program created no event.
        /// </summary>
        private void StartSingleInstanceListener()
        {
            if (Program.ShowWindowEvent == null) return;
            Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        Program.ShowWindowEvent.WaitOne();
                        // BeginInvoke needs a live window handle, so signals that arrive before
                        // the handle exists or after disposal are skipped.
                        if (this.IsHandleCreated && !this.IsDisposed)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                this.Show();
                                this.WindowState = FormWindowState.Normal;
                                this.Activate();
                            }));
                        }
                    }
                    catch { break; }
                }
            });
        }

        /// <summary>
        /// CreateSubKey opens or creates the key. Any exception ends the remaining reads: a
        /// non-numeric ProfileIndex makes Convert.ToInt32 throw, so the toggles and WasActive keep
        /// their current values.
        /// </summary>
        private void LoadUserPreferences()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PREFS_KEY))
                {
                    if (key == null) return;
                    object cidVal = key.GetValue("ClientId", null);
                    if (cidVal != null && !string.IsNullOrWhiteSpace(cidVal.ToString()))
                    {
                        clientId = cidVal.ToString().Trim();
                    }
                    else
                    {
                        // A "N" GUID is 32 hex digits. The first 12 are kept and written back, so
                        // later launches reuse the same id.
                        clientId = Guid.NewGuid().ToString("N").Substring(0, 12);
                        key.SetValue("ClientId", clientId, RegistryValueKind.String);
                    }
                    object pVal = key.GetValue("ProfileIndex", null);
                    if (pVal != null)
                    {
                        hasSavedProfilePref = true;
                        int idx = Convert.ToInt32(pVal);
                        // Only indexes 0..3 are applied. An out-of-range value is ignored but
                        // still sets hasSavedProfilePref.
                        if (idx >= 0 && idx < 4)
                        {
                            profileGrid.SelectedIndex = idx;
                            profileGrid.Invalidate();
                        }
                    }
                    // Both toggles default to on when their values are absent, and WasActive
                    // defaults to off.
                    toggleCdnOptimizer.Checked = Convert.ToInt32(key.GetValue("CdnOptimizer", 1)) != 0;
                    toggleAntiCrash.Checked = Convert.ToInt32(key.GetValue("AntiCrash", 1)) != 0;
                    wasActiveLastSession = Convert.ToInt32(key.GetValue("WasActive", 0)) != 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// The field is updated before the registry write, so the in-memory state changes even when
        /// the write fails.
        /// </summary>
        private void SaveActiveSessionState(bool active)
        {
            wasActiveLastSession = active;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PREFS_KEY))
                {
                    if (key != null)
                        key.SetValue("WasActive", active ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes only the grid index and the two toggles. ClientId and WasActive are handled by
        /// LoadUserPreferences and SaveActiveSessionState.
        /// </summary>
        private void SaveUserPreferences()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PREFS_KEY))
                {
                    if (key == null) return;
                    key.SetValue("ProfileIndex", profileGrid.SelectedIndex, RegistryValueKind.DWord);
                    key.SetValue("CdnOptimizer", toggleCdnOptimizer.Checked ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("AntiCrash", toggleAntiCrash.Checked ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Any non-blank Run value under REG_RUN_VALUE counts as enabled, whatever path it holds.
        /// </summary>
        private bool IsAutoStartEnabled()
        {
            try
            {
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(REG_RUN_KEY, false))
                {
                    if (runKey == null) return false;
                    object val = runKey.GetValue(REG_RUN_VALUE);
                    return val != null && !string.IsNullOrWhiteSpace(val.ToString());
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Flips the current Run entry. It then reads the registry again so the tray menu check and
        /// the settings row show the real result even when the write failed.
        /// </summary>
        private void ToggleAutoStart()
        {
            try
            {
                bool enabled = IsAutoStartEnabled();
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(REG_RUN_KEY, true))
                {
                    if (runKey == null) return;
                    if (enabled)
                    {
                        runKey.DeleteValue(REG_RUN_VALUE, false);
                    }
                    else
                    {
                        string exePath = Application.ExecutablePath;
                        // The path is quoted so a folder with spaces still parses. --tray makes
                        // the Shown handler hide the window at login.
                        runKey.SetValue(REG_RUN_VALUE, "\"" + exePath + "\" --tray");
                    }
                }
                bool newState = IsAutoStartEnabled();
                if (menuAutoStart != null) menuAutoStart.Checked = newState;
                if (autoStartRow != null) autoStartRow.Checked = newState;
            }
            catch { }
        }

        /// <summary>
        /// First asks DWM for rounded corners (attribute 33, value 2). A non-zero HRESULT or an
        /// exception falls back to clipping the form to a 12-pixel rounded Region. Reading
        /// this.Handle creates the handle if it does not exist yet.
        /// </summary>
        private void ApplyRoundedWindowCorners()
        {
            try
            {
                int opt = 2; // DWMWCP_ROUND (supported on Windows 11 DWM)
                int hr = DwmSetWindowAttribute(this.Handle, 33, ref opt, 4);
                if (hr != 0)
                {
                    this.Region = new Region(UiUtils.RoundedRect(new Rectangle(0, 0, this.Width, this.Height), UiUtils.S(12)));
                }
            }
            catch
            {
                this.Region = new Region(UiUtils.RoundedRect(new Rectangle(0, 0, this.Width, this.Height), UiUtils.S(12)));
            }
        }

        /// <summary>
        /// Creates engineDir if needed and copies the four embedded files. Failures are silent. If
        /// the engine file ends up missing, ApplyProfileInternal picks the tunnel path instead.
        /// </summary>
        private void ExtractEmbeddedResources()
        {
            try
            {
                if (!Directory.Exists(engineDir)) Directory.CreateDirectory(engineDir);
                
                ExtractResourceToFile(ENGINE_EXE, Path.Combine(engineDir, ENGINE_EXE));
                ExtractResourceToFile("WinDivert.dll", Path.Combine(engineDir, "WinDivert.dll"));
                ExtractResourceToFile("WinDivert64.sys", Path.Combine(engineDir, "WinDivert64.sys"));
                ExtractResourceToFile("LICENSE.txt", Path.Combine(engineDir, "LICENSE.txt"));
            }
            catch { }
        }

        /// <summary>
        /// A resource absent from the assembly is skipped. An existing file whose length equals the
        /// resource length is left as it is. Otherwise the file is overwritten. A locked target,
        /// such as a running engine, throws and is skipped.
        /// </summary>
        private void ExtractResourceToFile(string resourceName, string targetPath)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return;
                    if (File.Exists(targetPath))
                    {
                        FileInfo fi = new FileInfo(targetPath);
                        if (fi.Length == stream.Length) return;
                    }
                    using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fs);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reassigns every localized string on the controls and menu items. The status line is
        /// rebuilt only when no work is running, because the setup and stop flows own it then.
        /// </summary>
        private void ApplyLanguageToControls()
        {
            btnClose.SetTooltipText(Loc.Pick("Saatin Yanına Küçült", "Minimize to System Tray"));
            btnMin.SetTooltipText(Loc.Pick("Görev Çubuğuna Küçült", "Minimize to Taskbar"));
            // The button shows the code of the language a click will switch to.
            btnLang.Text = Loc.IsTurkish ? "EN" : "TR";
            btnLang.SetTooltipText(Loc.Pick("Switch to English", "Türkçe'ye Geç"));
            btnLang.Invalidate();

            btnUpdateBadge.RefreshTooltip();
            if (btnUpdateBadge.Visible && !string.IsNullOrEmpty(btnUpdateBadge.Text))
            {
                // Keeps the version number across a language switch by stripping everything before
                // the first digit. For example, "UPDATE v1.9.0" becomes "1.9.0", which is then
                // prefixed with the other language's label.
                string verPart = Regex.Replace(btnUpdateBadge.Text, @"^[^\d]*", "");
                btnUpdateBadge.Text = Loc.Pick("GÜNCELLE v", "UPDATE v") + verPart;
                btnUpdateBadge.Invalidate();
            }

            btnQuickTest.Text = Loc.Pick("Test Et", "Test");
            btnQuickTest.Invalidate();

            profileGrid.RefreshLocalizedLabels();

            toggleCdnOptimizer.Title = Loc.Pick("Oyun Görsellerini Düzelt", "Fix Missing Game Visuals");
            toggleCdnOptimizer.Subtitle = Loc.Pick("Yüklenmeyen oyun resimlerini ve kaplamaları açar", "Repairs blank textures and stalled CDN assets");
            toggleCdnOptimizer.Invalidate();

            toggleAntiCrash.Title = Loc.Pick("Oyundan Atma Sorununu Çöz", "Fix Sudden Game Crashes");
            toggleAntiCrash.Subtitle = Loc.Pick("Anlık kapanma hatasını ve bozuk önbelleği temizler", "Clears corrupted temporary cache that causes freezes");
            toggleAntiCrash.Invalidate();

            autoStartRow.LabelText = Loc.Pick("Windows açılışında başlat", "Launch at Windows startup");
            autoStartRow.HintText = Loc.Pick("Sistem tepsisinde", "Minimized to tray");
            autoStartRow.Invalidate();

            btnStopService.Text = Loc.Pick("DURDUR", "STOP");
            btnStopService.Invalidate();

            menuOpenUi.Text = Loc.Pick("SolraDor Arayüzünü Aç", "Open SolraDor");
            menuStartApply.Text = Loc.Pick("Başlat / Yeniden Uygula", "Start / Reapply");
            menuCheckUpdates.Text = Loc.Pick("Güncellemeleri Denetle", "Check for Updates");
            menuAutoStart.Text = Loc.Pick("Windows ile Başlat", "Launch at Startup");
            menuStop.Text = Loc.Pick("Durdur", "Stop");
            menuExit.Text = Loc.Pick("Çıkış", "Exit");

            if (!isWorking)
            {
                RefreshServiceStatus(false);
                // Keep detailed status (with latency number) in sync with language switch
                if (isServiceRunning && lastLatencyMs > 0)
                {
                    statusDetailText = Loc.Pick(
                        string.Format("Erişim doğrulandı ({0} ms) • Oyuna girebilirsiniz", lastLatencyMs),
                        string.Format("Connection verified ({0} ms) • Ready to play", lastLatencyMs));
                }
            }
            this.Invalidate();
        }

        /// <summary>
        /// AutoScaleMode is None because every size and position goes through UiUtils.S. The window
        /// controls are placed relative to this.Width, so the Size must be set first.
        /// </summary>
        private void InitializeUI()
        {
            this.AutoScaleMode = AutoScaleMode.None;
            this.Text = "SolraDor";
            this.Size = new Size(UiUtils.S(460), UiUtils.S(596));
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 15, 18);
            this.DoubleBuffered = true;
            statusDetailText = Loc.Pick("Kontrol ediliyor...", "Checking status...");

            // The shield icon stays in use when the executable's associated icon cannot be read.
            // The same icon is reused for the tray.
            Icon appIcon = SystemIcons.Shield;
            try
            {
                appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                this.Icon = appIcon;
            }
            catch { }

            // The close button saves preferences and hides to the tray. Only the tray Exit item or
            // the form closing ends the process.
            btnClose = new WindowControlButton(2, Loc.Pick("Saatin Yanına Küçült", "Minimize to System Tray")) { Location = new Point(this.Width - UiUtils.S(42), UiUtils.S(14)) };
            btnClose.Click += (s, e) =>
            {
                SaveUserPreferences();
                this.Hide();
                trayIcon.ShowBalloonTip(1500, "SolraDor", Loc.Pick("SolraDor sağ alt sistem tepsisinde çalışmaya devam ediyor.", "SolraDor is still running in the system tray."), ToolTipIcon.Info);
            };
            this.Controls.Add(btnClose);

            btnMin = new WindowControlButton(0, Loc.Pick("Görev Çubuğuna Küçült", "Minimize to Taskbar")) { Location = new Point(this.Width - UiUtils.S(78), UiUtils.S(14)) };
            btnMin.Click += (s, e) => this.WindowState = FormWindowState.Minimized;
            this.Controls.Add(btnMin);

            btnLang = new WindowControlButton(3, Loc.Pick("Switch to English", "Türkçe'ye Geç"))
            {
                Text = Loc.IsTurkish ? "EN" : "TR",
                Location = new Point(this.Width - UiUtils.S(118), UiUtils.S(14))
            };
            btnLang.Click += (s, e) =>
            {
                Loc.SaveLanguage(!Loc.IsTurkish);
                ApplyLanguageToControls();
            };
            this.Controls.Add(btnLang);

            btnUpdateBadge = new UpdateBadgeButton
            {
                Location = new Point(this.Width - UiUtils.S(228), UiUtils.S(15))
            };
            btnUpdateBadge.Click += async (s, e) => await PerformSelfUpdateAsync();
            this.Controls.Add(btnUpdateBadge);

            btnQuickTest = new ModernButton(Loc.Pick("Test Et", "Test"), Color.FromArgb(28, 28, 34), Color.FromArgb(40, 40, 48), 10.6f)
            {
                Location = new Point(UiUtils.S(358), UiUtils.S(103)),
                Size = new Size(UiUtils.S(64), UiUtils.S(26)),
                TextColor = Color.FromArgb(220, 220, 232),
                BorderColor = Color.FromArgb(52, 52, 62),
                BackColor = Color.FromArgb(21, 21, 25),
                Visible = false
            };
            // The button is disabled during the probe so clicks cannot overlap. The probe result
            // is applied only if a session is still active when it returns.
            btnQuickTest.Click += async (s, e) =>
            {
                if (isWorking || !isServiceRunning) return;
                btnQuickTest.Enabled = false;
                statusDetailText = Loc.Pick("Erişim test ediliyor...", "Testing connection...");
                Invalidate(new Rectangle(UiUtils.S(20), UiUtils.S(76), UiUtils.S(420), UiUtils.S(82)));
                await VerifyConnectionReachabilityAsync();
                btnQuickTest.Enabled = true;
            };
            this.Controls.Add(btnQuickTest);

            profileGrid = new ProfileSelectorGrid { Location = new Point(UiUtils.S(24), UiUtils.S(194)) };
            // Each change to a profile or toggle is written to the registry at once, so nothing
            // depends on a clean exit.
            profileGrid.SelectionChanged += (s, e) => SaveUserPreferences();
            this.Controls.Add(profileGrid);

            toggleCdnOptimizer = new ModernToggle(
                Loc.Pick("Oyun Görsellerini Düzelt", "Fix Missing Game Visuals"),
                Loc.Pick("Yüklenmeyen oyun resimlerini ve kaplamaları açar", "Repairs blank textures and stalled CDN assets"),
                true, 0)
            { Location = new Point(UiUtils.S(24), UiUtils.S(322)) };
            toggleCdnOptimizer.CheckedChanged += (s, e) => SaveUserPreferences();
            this.Controls.Add(toggleCdnOptimizer);

            toggleAntiCrash = new ModernToggle(
                Loc.Pick("Oyundan Atma Sorununu Çöz", "Fix Sudden Game Crashes"),
                Loc.Pick("Anlık kapanma hatasını ve bozuk önbelleği temizler", "Clears corrupted temporary cache that causes freezes"),
                true, 1)
            { Location = new Point(UiUtils.S(24), UiUtils.S(394)) };
            toggleAntiCrash.CheckedChanged += (s, e) => SaveUserPreferences();
            this.Controls.Add(toggleAntiCrash);

            // The initial check state comes from the Run key, and ToggleAutoStart keeps this row
            // and the tray menu item in step.
            autoStartRow = new ModernCheckRow(Loc.Pick("Windows açılışında başlat", "Launch at Windows startup"), Loc.Pick("Sistem tepsisinde", "Minimized to tray"), IsAutoStartEnabled())
            { Location = new Point(UiUtils.S(24), UiUtils.S(464)) };
            autoStartRow.Toggled += (s, e) => ToggleAutoStart();
            this.Controls.Add(autoStartRow);

            btnMainAction = new ModernButton(Loc.Pick("BAĞLANTIYI BAŞLAT", "START CONNECTION"), Color.FromArgb(255, 107, 0), Color.FromArgb(255, 130, 41), 13.3f)
            {
                Location = new Point(UiUtils.S(24), UiUtils.S(498)),
                Size = new Size(UiUtils.S(276), UiUtils.S(46)),
                TextColor = Color.FromArgb(9, 9, 12)
            };
            btnMainAction.Click += async (s, e) => await ExecuteSetupAsync();
            this.Controls.Add(btnMainAction);

            btnStopService = new ModernButton(Loc.Pick("DURDUR", "STOP"), Color.FromArgb(22, 22, 26), Color.FromArgb(36, 36, 42), 12.6f)
            {
                Location = new Point(UiUtils.S(310), UiUtils.S(498)),
                Size = new Size(UiUtils.S(126), UiUtils.S(46)),
                TextColor = Color.FromArgb(210, 210, 220),
                BorderColor = Color.FromArgb(42, 42, 50)
            };
            btnStopService.Click += async (s, e) => await StopAndRemoveServiceAsync();
            this.Controls.Add(btnStopService);

            trayMenu = new ContextMenuStrip();

            menuOpenUi = new ToolStripMenuItem(Loc.Pick("SolraDor Arayüzünü Aç", "Open SolraDor"), null, (s, e) =>
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            });

            menuStartApply = new ToolStripMenuItem(Loc.Pick("Başlat / Yeniden Uygula", "Start / Reapply"), null, async (s, e) =>
            {
                await ExecuteSetupAsync();
            });

            menuCheckUpdates = new ToolStripMenuItem(Loc.Pick("Güncellemeleri Denetle", "Check for Updates"), null, async (s, e) =>
            {
                await CheckRemoteManifestAsync(true);
            });

            // Set from the registry at build time and refreshed by ToggleAutoStart after each
            // change.
            menuAutoStart = new ToolStripMenuItem(Loc.Pick("Windows ile Başlat", "Launch at Startup")) { Checked = IsAutoStartEnabled() };
            menuAutoStart.Click += (s, e) => ToggleAutoStart();

            menuStop = new ToolStripMenuItem(Loc.Pick("Durdur", "Stop"), null, async (s, e) =>
            {
                await StopAndRemoveServiceAsync();
            });

            // Does the same cleanup as FormClosing, then sends the stop ping synchronously with
            // 2.5 s timeouts, since a background ping could be cut off by Application.Exit. Hiding
            // the tray icon first keeps a stale icon from lingering in the notification area.
            menuExit = new ToolStripMenuItem(Loc.Pick("Çıkış", "Exit"), null, (s, e) =>
            {
                SaveUserPreferences();
                if (tunnelProxy.IsRunning)
                {
                    tunnelProxy.Stop();
                    SystemProxyManager.RestoreOrClearProxy();
                }
                if (!IsEngineServiceAlive())
                {
                    RemoveQuicBlockRule();
                }
                if (isServiceRunning) SendTelemetryPingSync("stop");
                trayIcon.Visible = false;
                Application.Exit();
            });

            trayMenu.Items.Add(menuOpenUi);
            trayMenu.Items.Add(menuStartApply);
            trayMenu.Items.Add(menuCheckUpdates);
            trayMenu.Items.Add(menuAutoStart);
            trayMenu.Items.Add(menuStop);
            // A "-" item is created as a separator in the menu.
            trayMenu.Items.Add("-");
            trayMenu.Items.Add(menuExit);

            trayIcon = new NotifyIcon
            {
                Text = Loc.Pick("SolraDor — Bağlantı ve Oyun Onarım Aracı", "SolraDor — Connection & Game Repair"),
                Icon = appIcon,
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            trayIcon.DoubleClick += (s, e) =>
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            };

            // A left click anywhere on the bare form releases mouse capture and sends a title-bar
            // click message (0xA1 with 0x2), so Windows moves the borderless window.
            this.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(this.Handle, 0xA1, 0x2, 0); }
            };
        }

        /// <summary>
        /// Fetches JSON from the backend on a worker, with no proxy and a timestamp query, then
        /// pulls two fields out with regexes instead of a serializer. A failed request or a reply
        /// without the fields changes nothing.
        /// </summary>
        private async Task DetectClientIspAsync()
        {
            try
            {
                string ispJson = null;
                try
                {
                    ispJson = await Task.Run(() =>
                    {
                        try
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            using (WebClient wc = new WebClient())
                            {
                                wc.Proxy = null;
                                wc.Encoding = Encoding.UTF8;
                                wc.Headers.Add("User-Agent", "SolraDor/" + MainForm.APP_VERSION);
                                return wc.DownloadString("https://app-backend.example/api/isp?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                            }
                        }
                        catch { return null; }
                    });
                }
                catch { }

                if (!string.IsNullOrWhiteSpace(ispJson))
                {
                    try
                    {
                        var ispMatch = Regex.Match(ispJson, @"""isp""\s*:\s*""([^""]+)""");
                        if (ispMatch.Success)
                        {
                            string cleanName = ispMatch.Groups[1].Value.Trim();
                            // Names over 26 characters become 25 characters plus an ellipsis. A
                            // 30-character name is shown as 26 glyphs.
                            if (cleanName.Length > 26) cleanName = cleanName.Substring(0, 25) + "…";
                            rawIspName = cleanName;
                            Invalidate(new Rectangle(0, UiUtils.S(165), this.Width, UiUtils.S(26)));
                        }

                        // Optional server-assigned default profile. We hint it to the user but
                        // never override a saved preference or an active session.
                        var recoMatch = Regex.Match(ispJson, @"""recommendedProfile""\s*:\s*(\d+)");
                        if (recoMatch.Success)
                        {
                            int reco = Convert.ToInt32(recoMatch.Groups[1].Value);
                            // Any index outside 0..3 becomes 0. It is always stored as a hint, but
                            // it becomes the selection only when there is no saved choice and
                            // nothing is running or working.
                            int safeReco = (reco >= 0 && reco < 4) ? reco : 0;
                            profileGrid.RecommendedIndex = safeReco;
                            if (!hasSavedProfilePref && !isServiceRunning && !isWorking)
                            {
                                profileGrid.SelectedIndex = safeReco;
                            }
                            profileGrid.Invalidate();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends a GET with the action, platform, selected profile index, client id and timestamp.
        /// The response body is ignored. Proxy is null so the request goes direct rather than
        /// through the local tunnel. The 2.5 s timeouts limit how long exit waits, and every error
        /// is swallowed.
        /// </summary>
        private void SendTelemetryPingSync(string action)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string platform = "win";
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create("https://app-backend.example/api/solrador-ping?action=" + action + "&platform=" + platform + "&profile=" + profileGrid.SelectedIndex + "&cid=" + clientId + "&t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                webReq.Proxy = null;
                webReq.Method = "GET";
                webReq.Timeout = 2500;
                webReq.ReadWriteTimeout = 2500;
                webReq.UserAgent = "SolraDor/" + MainForm.APP_VERSION;
                webReq.KeepAlive = false;
                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse()) { }
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget wrapper, so the UI thread does not wait for the request.
        /// </summary>
        private void SendTelemetryPing(string action)
        {
            Task.Run(() => SendTelemetryPingSync(action));
        }

        /// <summary>
        /// Returns a latency in milliseconds or -1. Targets are tried in order, and the first that
        /// answers ends the loop. Each target can use up its own timeout, so with 2800 ms a full
        /// failure can take about 8.4 s, unless stopRequested cuts the loop short before the next
        /// target.
        /// </summary>
        private int ProbeBlockedReachabilitySync(bool useTunnelProxy, int timeoutMs = 3000)
        {
            if (useTunnelProxy && tunnelProxy.IsRunning)
            {
                // When the tunnel is to be used, the system proxy settings are re-asserted first,
                // so the probe runs under the same configuration the game traffic will use.
                SystemProxyManager.EnsureProxyHealthy(tunnelProxy.Port, tunnelProxy.PacRevision, !tunnelProxy.IsTunnelRoutingEnabled, extraTunnelDomains);
            }

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string[] targets = new[]
            {
                "https://discord.com/robots.txt",
                "https://pastebin.com/robots.txt",
                "https://www.roblox.com/robots.txt"
            };

            foreach (var target in targets)
            {
                if (stopRequested) return -1;
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(target);
                    if (useTunnelProxy && tunnelProxy.IsRunning)
                        req.Proxy = new WebProxy("127.0.0.1", tunnelProxy.Port);
                    else
                        req.Proxy = null;
                    req.Method = "HEAD";
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = timeoutMs;
                    req.UserAgent = "Mozilla/5.0";
                    // Redirects are not followed, so each target is judged by its first response
                    // only.
                    req.AllowAutoRedirect = false;

                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        sw.Stop();
                        // A normal response returns the elapsed time, at least 1 ms, so a value
                        // above zero always means success.
                        return (int)Math.Max(1L, sw.ElapsedMilliseconds);
                    }
                }
                catch (WebException wex)
                {
                    // An HTTP error status still proves the host was reached, so it counts as
                    // success with a fixed 25 ms. Timeouts, resets and DNS failures have no
                    // Response and move on to the next target.
                    if (wex.Response != null)
                    {
                        try { wex.Response.Close(); } catch { }
                        return 25;
                    }
                }
                catch { }
            }

            return -1;
        }

        /// <summary>
        /// The tunnel flag is read on the UI thread before the probe. Results are applied only if a
        /// session is still active and idle when the probe returns, because a stop or setup may
        /// have started in the meantime.
        /// </summary>
        private async Task VerifyConnectionReachabilityAsync()
        {
            try
            {
                bool useTunnel = tunnelProxy.IsRunning;
                int latency = await Task.Run(() => ProbeBlockedReachabilitySync(useTunnel, 3500));

                if (isServiceRunning && !isWorking)
                {
                    lastLatencyMs = latency;
                    if (latency > 0)
                    {
                        statusDetailText = Loc.Pick(
                            string.Format("Erişim doğrulandı ({0} ms) • Oyuna girebilirsiniz", latency),
                            string.Format("Connection verified ({0} ms) • Ready to play", latency));
                    }
                    else
                    {
                        // Suggests the next preset to try: 1 leads to 2, 2 leads to 3, and 0 or 3
                        // lead to 1. With preset 3 selected, a failed probe suggests Titles[1].
                        int nextIdx = (profileGrid.SelectedIndex == 1) ? 2 : (profileGrid.SelectedIndex == 2) ? 3 : 1;
                        statusDetailText = Loc.Pick(
                            "Yanıt gecikti • " + profileGrid.Titles[nextIdx] + " modunu deneyebilirsiniz",
                            "Response delayed • Try switching to " + profileGrid.Titles[nextIdx]);
                    }
                    Invalidate(new Rectangle(UiUtils.S(20), UiUtils.S(76), UiUtils.S(420), UiUtils.S(82)));
                }
            }
            catch { }
        }

        /// <summary>
        /// Downloads the manifest on a worker and deserializes it with JavaScriptSerializer. Each
        /// field is then checked on its own, so an invalid field leaves its earlier value and the
        /// other fields still apply. A parse exception is swallowed, even on a manual check.
        /// </summary>
        private async Task CheckRemoteManifestAsync(bool manualCheck = false)
        {
            try
            {
                string json = await Task.Run(() =>
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        using (WebClient client = new WebClient())
                        {
                            client.Proxy = null;
                            client.Encoding = Encoding.UTF8;
                            client.Headers.Add("Cache-Control", "no-cache");
                            client.Headers.Add("User-Agent", "SolraDor/" + MainForm.APP_VERSION);
                            return client.DownloadString(MANIFEST_URL + "?cid=" + clientId + "&t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        }
                    }
                    catch { return null; }
                });

                if (string.IsNullOrWhiteSpace(json))
                {
                    // The unreachable message appears only for a manual check from the tray.
                    // Background checks fail silently.
                    if (manualCheck)
                    {
                        MessageBox.Show(Loc.Pick("Güncelleme sunucusuna şu anda ulaşılamadı. Yerleşik profiller kullanılıyor.", "Update server is currently unreachable. Using built-in presets."), "SolraDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                var serializer = new JavaScriptSerializer();
                RemoteManifest manifest = serializer.Deserialize<RemoteManifest>(json);
                if (manifest == null) return;

                latestManifest = manifest;

                if (manifest.profiles != null && manifest.profiles.Count > 0)
                {
                    profileGrid.ApplyRemoteProfiles(manifest.profiles);
                }

                if (!string.IsNullOrWhiteSpace(manifest.dohLookupDomain))
                {
                    string safeDomain = manifest.dohLookupDomain.Trim().ToLowerInvariant();
                    // Accepts only lowercase letters, digits, dots and hyphens after trimming and
                    // lowercasing. Anything else keeps the previous lookup domain.
                    if (Regex.IsMatch(safeDomain, @"^[a-z0-9\.\-]+$"))
                        dohLookupDomain = safeDomain;
                }

                if (!string.IsNullOrWhiteSpace(manifest.fallbackCdnIp))
                {
                    string safeIp = manifest.fallbackCdnIp.Trim();
                    // Only the dotted four-group shape of up to three digits each is checked here.
                    if (Regex.IsMatch(safeIp, @"^\d{1,3}(\.\d{1,3}){3}$"))
                        fallbackCdnIp = safeIp;
                }

                if (manifest.cdnDomains != null && manifest.cdnDomains.Count > 0)
                {
                    List<string> newDomains = new List<string>();
                    foreach (string d in manifest.cdnDomains)
                    {
                        if (!string.IsNullOrWhiteSpace(d))
                        {
                            string safeD = d.Trim().ToLowerInvariant();
                            if (Regex.IsMatch(safeD, @"^[a-z0-9\.\-]+$"))
                                newDomains.Add(safeD);
                        }
                    }
                    // The CDN list is replaced only when at least one entry survives the filter,
                    // so an all-invalid list keeps the old domains.
                    if (newDomains.Count > 0) cdnDomains = newDomains;
                }

                if (manifest.extraTunnelDomains != null && manifest.extraTunnelDomains.Count > 0)
                {
                    List<string> safeExtra = new List<string>();
                    foreach (string d in manifest.extraTunnelDomains)
                    {
                        if (!string.IsNullOrWhiteSpace(d))
                        {
                            // Leading dots are stripped, so ".example.org" and "example.org" end
                            // up as the same entry.
                            string safeD = d.Trim().ToLowerInvariant().TrimStart('.');
                            if (Regex.IsMatch(safeD, @"^[a-z0-9\.\-]+$"))
                                safeExtra.Add(safeD);
                        }
                    }
                    // Unlike the CDN list, this list is replaced even when no entry survives, so a
                    // manifest of only invalid entries empties it.
                    extraTunnelDomains = safeExtra;
                    tunnelProxy.SetExtraDomains(extraTunnelDomains);
                    // When the tunnel already runs, the proxy settings are pushed now instead of
                    // waiting up to 5 s for the proxy guard.
                    if (tunnelProxy.IsRunning)
                    {
                        // Runtime push for PAC caching clients
                        SystemProxyManager.ApplyLocalProxy(tunnelProxy.Port, tunnelProxy.PacRevision, !tunnelProxy.IsTunnelRoutingEnabled, extraTunnelDomains);
                    }
                }

                if (manifest.edgeIps != null && manifest.edgeIps.Count > 0)
                {
                    tunnelProxy.SetEdgeIps(manifest.edgeIps);
                }

                // Announcement from cloud
                remoteAnnouncement = (manifest.announcement ?? "").Trim();
                Invalidate(new Rectangle(0, UiUtils.S(555), this.Width, UiUtils.S(36)));

                // A newer version shows the badge. forceUpdate only raises a Yes/No prompt, and
                // the download starts only after Yes.
                if (!string.IsNullOrWhiteSpace(manifest.version) && IsNewerVersion(manifest.version, MainForm.APP_VERSION))
                {
                    btnUpdateBadge.Text = Loc.Pick("GÜNCELLE v", "UPDATE v") + manifest.version;
                    btnUpdateBadge.Visible = true;
                    btnUpdateBadge.Invalidate();

                    if (manifest.forceUpdate)
                    {
                        DialogResult dr = MessageBox.Show(Loc.Pick("SolraDor'nun yeni sürümü (v" + manifest.version + ") yayınlandı.\nŞimdi otomatik güncellensin mi?", "A new version of SolraDor (v" + manifest.version + ") is available.\nUpdate automatically now?"), Loc.Pick("SolraDor Güncelleme", "SolraDor Update"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (dr == DialogResult.Yes)
                        {
                            await PerformSelfUpdateAsync();
                        }
                    }
                }
                else if (manualCheck)
                {
                    MessageBox.Show(Loc.Pick("SolraDor güncel (v" + MainForm.APP_VERSION + "). Bulut profilleri senkronize edildi.", "SolraDor is up to date (v" + MainForm.APP_VERSION + "). Cloud presets synced."), "SolraDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares as System.Version after NormalizeVersion. For example, "1.10" becomes 1.10.0,
        /// which is greater than 1.8.2. If either string cannot be parsed, any textual difference
        /// after trimming counts as newer.
        /// </summary>
        private bool IsNewerVersion(string remoteVer, string localVer)
        {
            try
            {
                Version rv = new Version(NormalizeVersion(remoteVer));
                Version lv = new Version(NormalizeVersion(localVer));
                return rv > lv;
            }
            catch
            {
                return !string.Equals(remoteVer.Trim(), localVer.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Removes everything except digits and dots, then pads to three parts: "v2" becomes
        /// "2.0.0" and "2.1" becomes "2.1.0". A string with no digits yields an empty result, so
        /// the Version constructor throws and the caller falls back to text comparison.
        /// </summary>
        private string NormalizeVersion(string v)
        {
            string clean = Regex.Replace(v ?? "1.0.0", @"[^0-9\.]", "");
            string[] parts = clean.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1) return parts[0] + ".0.0";
            if (parts.Length == 2) return parts[0] + "." + parts[1] + ".0";
            return string.Join(".", parts);
        }

        /// <summary>
        /// The download URL must start with the backend prefix, or the fixed default is used. The
        /// manifest must carry a 64-hex-digit SHA-256, or the update stops before anything is
        /// downloaded.
        /// </summary>
        private async Task PerformSelfUpdateAsync()
        {
            if (latestManifest == null || isWorking) return;
            string dlUrl = string.IsNullOrWhiteSpace(latestManifest.downloadUrl) ? "https://app-backend.example/solrador/SolraDor.exe" : latestManifest.downloadUrl.Trim();
            if (!dlUrl.StartsWith("https://app-backend.example/", StringComparison.OrdinalIgnoreCase))
            {
                dlUrl = "https://app-backend.example/solrador/SolraDor.exe";
            }

            string expectedHash = (latestManifest.sha256 ?? "").Trim();
            if (!Regex.IsMatch(expectedHash, @"^[a-fA-F0-9]{64}$"))
            {
                MessageBox.Show(Loc.Pick("Güncelleme paketi imzası (SHA-256) doğrulanamadı.", "Could not verify update package SHA-256 signature."), "SolraDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            isWorking = true;
            progressPos = 0f;
            btnUpdateBadge.Enabled = false;
            btnMainAction.Enabled = false;
            btnStopService.Enabled = false;
            statusDetailText = Loc.Pick("Yeni sürüm (v" + latestManifest.version + ") indiriliyor...", "Downloading v" + latestManifest.version + "...");
            Invalidate();

            string currentExe = Application.ExecutablePath;
            string tempNewExe = currentExe + ".new";
            string oldExe = currentExe + ".old";

            // The worker downloads to ".new" and rejects files under 50000 bytes. It hashes the
            // file and deletes it on a mismatch. It then renames the running executable to ".old"
            // and moves the new file into its place. Windows allows a running executable to be
            // renamed but not overwritten.
            bool success = await Task.Run(() =>
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (WebClient client = new WebClient())
                    {
                        client.Proxy = null;
                        client.Headers.Add("Cache-Control", "no-cache");
                        client.Headers.Add("User-Agent", "SolraDor/" + MainForm.APP_VERSION);
                        client.DownloadFile(dlUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), tempNewExe);
                    }
                    if (!File.Exists(tempNewExe) || new FileInfo(tempNewExe).Length < 50000) return false;

                    using (SHA256 sha256 = SHA256.Create())
                    using (FileStream fs = File.OpenRead(tempNewExe))
                    {
                        byte[] hashBytes = sha256.ComputeHash(fs);
                        StringBuilder sb = new StringBuilder();
                        // The lowercase hex string is compared case-insensitively, so an uppercase
                        // hash in the manifest also matches.
                        foreach (byte b in hashBytes) sb.Append(b.ToString("x2"));
                        string computedHash = sb.ToString();
                        
                        if (!string.Equals(computedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(tempNewExe);
                            return false;
                        }
                    }

                    if (File.Exists(oldExe))
                    {
                        try { File.Delete(oldExe); } catch { }
                    }
                    File.Move(currentExe, oldExe);
                    File.Move(tempNewExe, currentExe);
                    return true;
                }
                catch
                {
                    try { if (File.Exists(tempNewExe)) File.Delete(tempNewExe); } catch { }
                    // On failure the temporary file is removed, and ".old" is moved back only when
                    // the current path no longer exists, which means the first Move succeeded and
                    // the second did not.
                    try { if (!File.Exists(currentExe) && File.Exists(oldExe)) File.Move(oldExe, currentExe); } catch { }
                    return false;
                }
            });

            // On success the same cleanup as Exit runs, then the replaced executable starts with
            // the "runas" verb, which asks for elevation, and this process exits.
            if (success)
            {
                SaveUserPreferences();
                if (tunnelProxy.IsRunning)
                {
                    tunnelProxy.Stop();
                    SystemProxyManager.RestoreOrClearProxy();
                }
                if (!IsEngineServiceAlive()) RemoveQuicBlockRule();
                trayIcon.Visible = false;

                Process.Start(new ProcessStartInfo
                {
                    FileName = currentExe,
                    UseShellExecute = true,
                    Verb = "runas"
                });
                Application.Exit();
            }
            else
            {
                // On failure the buttons are restored and the status is recomputed before the user
                // is offered the download page.
                isWorking = false;
                btnUpdateBadge.Enabled = true;
                btnMainAction.Enabled = true;
                btnStopService.Enabled = true;
                RefreshServiceStatus(false);
                DialogResult dr = MessageBox.Show(
                    Loc.Pick(
                        string.Format("Otomatik güncelleme (v{0}) Windows Defender veya bir güvenlik yazılımı tarafından engellendi.\n\nTarayıcı üzerinden indirip güncellemek ister misiniz?", latestManifest.version),
                        string.Format("Automatic update (v{0}) was blocked by security software.\n\nOpen the download page in your browser instead?", latestManifest.version)),
                    "SolraDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr == DialogResult.Yes)
                {
                    try
                    {
                        // Open the download page rather than the bare executable URL.
                        Process.Start(new ProcessStartInfo("https://app-backend.example/solrador")
                        {
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Draws everything that is not a child control: the window border, logo, title, status
        /// card with sweep and pulsing dot, profile header with the ISP name, and footer. All
        /// coordinates are in unscaled units passed through UiUtils.S and SF.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (GraphicsPath border = UiUtils.RoundedRect(new Rectangle(0, 0, this.Width - 1, this.Height - 1), UiUtils.S(12)))
            using (Pen borderPen = new Pen(Color.FromArgb(38, 38, 45), 1.0f))
            {
                g.DrawPath(borderPen, border);
            }

            Rectangle iconCardRect = new Rectangle(UiUtils.S(24), UiUtils.S(20), UiUtils.S(40), UiUtils.S(40));
            using (GraphicsPath roundRect = UiUtils.RoundedRect(iconCardRect, UiUtils.S(10)))
            {
                using (LinearGradientBrush cardBrush = new LinearGradientBrush(iconCardRect,
                    Color.FromArgb(28, 28, 36), Color.FromArgb(14, 14, 18), LinearGradientMode.ForwardDiagonal))
                    g.FillPath(cardBrush, roundRect);
                using (Pen strokePen = new Pen(Color.FromArgb(215, 255, 107, 0), UiUtils.SF(1.4f)))
                    g.DrawPath(strokePen, roundRect);
            }

            float centerX = UiUtils.SF(44f);
            float centerY = UiUtils.SF(40f);
            float arcRadius = UiUtils.SF(12.5f);
            using (Pen arcPen = new Pen(Color.FromArgb(235, 255, 107, 0), UiUtils.SF(2.1f)))
            {
                arcPen.StartCap = LineCap.Round;
                arcPen.EndCap = LineCap.Round;
                // Two 124° arcs starting at -62° and 118° leave two opposite 56° gaps, at the top
                // and the bottom of the ring.
                g.DrawArc(arcPen, centerX - arcRadius, centerY - arcRadius, arcRadius * 2, arcRadius * 2, -62, 124);
                g.DrawArc(arcPen, centerX - arcRadius, centerY - arcRadius, arcRadius * 2, arcRadius * 2, 118, 124);
            }

            using (SolidBrush lockWhiteBrush = new SolidBrush(Color.White))
            {
                g.FillRectangle(lockWhiteBrush, centerX - UiUtils.SF(7.5f), centerY - UiUtils.SF(7.0f), UiUtils.SF(3.0f), UiUtils.SF(14.0f));
                g.FillRectangle(lockWhiteBrush, centerX + UiUtils.SF(4.5f), centerY - UiUtils.SF(7.0f), UiUtils.SF(3.0f), UiUtils.SF(14.0f));
            }

            PointF[] boltPts = new PointF[]
            {
                new PointF(centerX + UiUtils.SF(2.2f), centerY - UiUtils.SF(9.8f)),
                new PointF(centerX - UiUtils.SF(4.6f), centerY + UiUtils.SF(1.0f)),
                new PointF(centerX - UiUtils.SF(0.4f), centerY + UiUtils.SF(1.0f)),
                new PointF(centerX - UiUtils.SF(2.2f), centerY + UiUtils.SF(9.8f)),
                new PointF(centerX + UiUtils.SF(4.6f), centerY - UiUtils.SF(1.0f)),
                new PointF(centerX + UiUtils.SF(0.4f), centerY - UiUtils.SF(1.0f))
            };
            using (SolidBrush boltBrush = new SolidBrush(Color.FromArgb(255, 115, 15)))
            {
                g.FillPolygon(boltBrush, boltPts);
            }

            using (Font titleFont = UiUtils.PxFont("Segoe UI", 20f, FontStyle.Bold))
            using (Font subFont = UiUtils.PxFont("Segoe UI", 11.6f, FontStyle.Regular))
            using (SolidBrush titleWhiteBrush = new SolidBrush(Color.White))
            using (SolidBrush titleAccentBrush = new SolidBrush(Color.FromArgb(255, 107, 0)))
            using (SolidBrush subGrayBrush = new SolidBrush(Color.FromArgb(150, 150, 162)))
            {
                StringFormat tf = StringFormat.GenericTypographic;
                float tx = UiUtils.SF(74f);
                float ty = UiUtils.SF(16f);

                // The title is drawn as two differently coloured runs. GenericTypographic removes
                // padding, so placing the second run at the measured width of the first makes them
                // touch.
                SizeF part1Size = g.MeasureString("Huri", titleFont, PointF.Empty, tf);
                g.DrawString("Huri", titleFont, titleWhiteBrush, new PointF(tx, ty), tf);
                g.DrawString("Zero", titleFont, titleAccentBrush, new PointF(tx + part1Size.Width, ty), tf);

                string subText = Loc.Pick("Bağlantı ve Oyun Onarım Aracı", "Connection & Game Repair Utility");
                g.DrawString(subText, subFont, subGrayBrush, new PointF(tx, UiUtils.SF(43f)), tf);
            }

            Rectangle cardRect = new Rectangle(UiUtils.S(24), UiUtils.S(80), UiUtils.S(412), UiUtils.S(72));
            Color bgColor = Color.FromArgb(21, 21, 25);
            Color borderColor = isServiceRunning ? Color.FromArgb(64, 64, 76) : Color.FromArgb(38, 38, 45);
            using (GraphicsPath cardPath = UiUtils.RoundedRect(cardRect, UiUtils.S(10)))
            using (SolidBrush bgBrush = new SolidBrush(bgColor))
            using (Pen borderPen = new Pen(borderColor, 1.0f))
            {
                g.FillPath(bgBrush, cardPath);

                // Indeterminate working sweep (accent strip clipped inside the card) — only during apply
                if (isWorking)
                {
                    // The previous clip is saved and restored so the strip stays inside the
                    // rounded card while later drawing is not clipped. At scale 1 with progressPos
                    // 0.5, sweepX = 24 + 206 - 70 = 160.
                    Region savedClip = g.Clip;
                    g.SetClip(cardPath);
                    int stripW = UiUtils.S(140);
                    int stripH = Math.Max(2, UiUtils.S(3));
                    int sweepX = cardRect.X + (int)(progressPos * cardRect.Width) - stripW / 2;
                    using (SolidBrush barBrush = new SolidBrush(Color.FromArgb(255, 107, 0)))
                    {
                        g.FillRectangle(barBrush, sweepX, cardRect.Bottom - stripH, stripW, stripH);
                    }
                    g.Clip = savedClip;
                }

                g.DrawPath(borderPen, cardPath);
            }

            float dotSize = UiUtils.SF(14f);
            float dotX = UiUtils.SF(44f);
            float dotY = UiUtils.SF(109f);

            if (isServiceRunning)
            {
                // Maps sin to 0..1. The glow alpha then ranges from 28 to 80 and its extra radius
                // from 3.5 to 6.7 scaled pixels.
                float pulseIntensity = (float)(Math.Sin(pulsePhase) * 0.5 + 0.5);
                int glowAlpha = (int)(28f + pulseIntensity * 52f);
                float glowSize = UiUtils.SF(3.5f + pulseIntensity * 3.2f);
                using (SolidBrush glowBrush = new SolidBrush(Color.FromArgb(glowAlpha, 16, 185, 129)))
                {
                    g.FillEllipse(glowBrush, dotX - glowSize, dotY - glowSize, dotSize + (glowSize * 2f), dotSize + (glowSize * 2f));
                }
            }

            // Working orange takes precedence over active green, which takes precedence over idle
            // grey.
            Color dotActiveColor = isWorking ? Color.FromArgb(255, 107, 0) : isServiceRunning ? Color.FromArgb(16, 185, 129) : Color.FromArgb(105, 105, 115);
            using (SolidBrush dotBrush = new SolidBrush(dotActiveColor))
            {
                g.FillEllipse(dotBrush, dotX, dotY, dotSize, dotSize);
            }

            string statusTitle = isWorking ? Loc.Pick("Ayarlar Uygulanıyor...", "Applying Settings...") : isServiceRunning ? Loc.Pick("Bağlantı Aktif", "Connection Active") : Loc.Pick("Bağlantı Kapalı", "Connection Idle");
            // While the Test button is visible (active and idle), the status line is capped at
            // 70+278 = 348, just left of the button at 358. Otherwise it uses the wider width.
            float maxStatusWidth = (isServiceRunning && !isWorking) ? UiUtils.SF(278f) : UiUtils.SF(348f);
            using (StringFormat ellipsisFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            using (Font statusTitleFont = UiUtils.PxFont("Segoe UI Semibold", 14.6f, FontStyle.Bold))
            using (Font descFont = UiUtils.PxFont("Segoe UI", 11.3f, FontStyle.Regular))
            using (Font latencyFont = UiUtils.PxFont("Segoe UI Semibold", 10.3f, FontStyle.Bold))
            using (SolidBrush statusTitleBrush = new SolidBrush(Color.FromArgb(250, 250, 252)))
            using (SolidBrush descBrush = new SolidBrush(Color.FromArgb(148, 148, 160)))
            using (SolidBrush latencyBrush = new SolidBrush(lastLatencyMs > 0 ? Color.FromArgb(16, 185, 129) : Color.FromArgb(135, 135, 148)))
            {
                g.DrawString(statusTitle, statusTitleFont, statusTitleBrush, new PointF(UiUtils.SF(70f), UiUtils.SF(93f)));

                if (isServiceRunning && !isWorking)
                {
                    // The label says TUNNEL when the local proxy runs and DPI otherwise, and it
                    // appends the latency only once one has been measured.
                    string engineType = tunnelProxy.IsRunning ? Loc.Pick("TÜNEL", "TUNNEL") : "DPI";
                    string latencyText = lastLatencyMs > 0 ? string.Format("{0} • {1} ms", engineType, lastLatencyMs) : engineType;
                    SizeF titleSize = g.MeasureString(statusTitle, statusTitleFont);
                    g.DrawString(latencyText, latencyFont, latencyBrush, new PointF(UiUtils.SF(70f) + titleSize.Width + UiUtils.SF(4f), UiUtils.SF(97f)));
                }

                g.DrawString(statusDetailText, descFont, descBrush, new RectangleF(UiUtils.SF(70f), UiUtils.SF(118f), maxStatusWidth, UiUtils.SF(20f)), ellipsisFormat);
            }

            using (Font profileHeaderFont = UiUtils.PxFont("Segoe UI Semibold", 10.6f, FontStyle.Bold))
            using (Font ispFont = UiUtils.PxFont("Segoe UI", 10.6f, FontStyle.Regular))
            using (SolidBrush grayBrush = new SolidBrush(Color.FromArgb(145, 145, 158)))
            using (SolidBrush ispBrush = new SolidBrush(Color.FromArgb(120, 120, 134)))
            {
                string profileHeaderText = Loc.Pick("BAĞLANTI PROFİLİ", "CONNECTION PRESET");
                g.DrawString(profileHeaderText, profileHeaderFont, grayBrush, new PointF(UiUtils.SF(24f), UiUtils.SF(170f)));

                if (!string.IsNullOrWhiteSpace(rawIspName))
                {
                    string ispText = Loc.Pick("Ağ: ", "ISP: ") + rawIspName;
                    using (StringFormat rFormat = new StringFormat { Alignment = StringAlignment.Far, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                        g.DrawString(ispText, ispFont, ispBrush, new RectangleF(UiUtils.SF(190f), UiUtils.SF(170f), UiUtils.SF(246f), UiUtils.SF(18f)), rFormat);
                }
            }

            using (Font footerFont = UiUtils.PxFont("Segoe UI", 10.3f, FontStyle.Regular))
            {
                // With an announcement, the footer shows the version constant followed by the
                // announcement text. Otherwise it shows a fixed localized hint.
                string footerText = !string.IsNullOrWhiteSpace(remoteAnnouncement) ? "SolraDor v" + APP_VERSION + " • " + remoteAnnouncement : Loc.Pick("SolraDor v1.8.2 • Kapat tuşu uygulamayı sağ alt sistem tepsisine küçültür", "SolraDor v1.8.2 • Close button minimizes the app to the system tray");

                Color footerColor;
                if (!string.IsNullOrWhiteSpace(remoteAnnouncement))
                {
                    footerColor = Color.FromArgb(255, 145, 65);
                }
                else
                {
                    footerColor = Color.FromArgb(95, 95, 108);
                }

                using (SolidBrush footerBrush = new SolidBrush(footerColor))
                {
                    using (StringFormat cFormat = new StringFormat { Alignment = StringAlignment.Center })
                        g.DrawString(footerText, footerFont, footerBrush, new RectangleF(0, UiUtils.SF(562f), this.Width, UiUtils.SF(22f)), cFormat);
                }
            }
        }

        /// <summary>
        /// Works out whether a session is active from the service status, or, when
        /// ServiceController throws (for example, the service does not exist), from either engine
        /// process name. The running tunnel proxy also counts. The same call updates the status
        /// line, main button text, Test button and tray tooltip.
        /// </summary>
        private void RefreshServiceStatus(bool showSuccessToast = false)
        {
            bool svcRunning = false;
            try
            {
                using (ServiceController sc = new ServiceController(SERVICE_NAME))
                {
                    svcRunning = (sc.Status == ServiceControllerStatus.Running);
                }
            }
            catch
            {
                svcRunning = (Process.GetProcessesByName("SolraDorEngine").Length > 0 || Process.GetProcessesByName("goodbyedpi").Length > 0);
            }

            bool localActive = tunnelProxy.IsRunning;
            bool running = svcRunning || localActive;

            isServiceRunning = running;
            if (btnQuickTest != null)
            {
                btnQuickTest.Visible = running && !isWorking;
                btnQuickTest.Enabled = running && !isWorking;
            }

            if (running)
            {
                if (localActive)
                {
                    // showSuccessToast only chooses the wording: "ready to play" after a setup,
                    // "running in background" otherwise.
                    statusDetailText = showSuccessToast ? Loc.Pick("Bağlantı aktif (Port " + tunnelProxy.Port + ") • Oyuna girebilirsiniz", "Active on port " + tunnelProxy.Port + " • Ready to play") : Loc.Pick("Arka planda çalışıyor (Port " + tunnelProxy.Port + ")", "Running in background (Port " + tunnelProxy.Port + ")");
                }
                else
                {
                    statusDetailText = showSuccessToast ? Loc.Pick("Ayarlar uygulandı • Oyuna girebilirsiniz", "Settings applied • Ready to play") : Loc.Pick("Servis arka planda çalışıyor • Oyuna hazır", "Service running in background • Ready");
                }

                if (btnMainAction != null)
                {
                    btnMainAction.Text = Loc.Pick("AYARLARI YENİDEN UYGULA", "REAPPLY SETTINGS");
                    btnMainAction.Invalidate();
                }

                if (trayIcon != null && profileGrid != null)
                {
                    string activeProfile = profileGrid.Titles[profileGrid.SelectedIndex] ?? Loc.Pick("Aktif", "Active");
                    string tTip = Loc.Pick("SolraDor — Bağlantı Aktif (", "SolraDor — Active (") + activeProfile + ")";
                    // The tooltip is cut to 63 characters, the most NotifyIcon.Text accepts.
                    trayIcon.Text = (tTip.Length > 63) ? tTip.Substring(0, 63) : tTip;
                }
            }
            else
            {
                statusDetailText = Loc.Pick("Başlatmak için aşağıdaki butona tıklayın", "Click the button below to start");
                if (btnMainAction != null)
                {
                    btnMainAction.Text = Loc.Pick("BAĞLANTIYI BAŞLAT", "START CONNECTION");
                    btnMainAction.Invalidate();
                }
                if (trayIcon != null)
                {
                    trayIcon.Text = Loc.Pick("SolraDor — Bağlantı Kapalı", "SolraDor — Idle");
                }
            }

            this.Invalidate();
        }

        /// <summary>
        /// Returns the grid's argument string for the index, or "-5" when the index is out of range
        /// or the entry is blank.
        /// </summary>
        private string GetSelectedEngineArgs(int index)
        {
            if (index >= 0 && index < profileGrid.EngineArgs.Length)
            {
                if (!string.IsNullOrWhiteSpace(profileGrid.EngineArgs[index]))
                {
                    return profileGrid.EngineArgs[index];
                }
            }
            return "-5";
        }

        /// <summary>
        /// Unlike RefreshServiceStatus, this ignores the tunnel and checks the engine process
        /// before the service. Any exception counts as not alive. Callers use it to decide whether
        /// the firewall rule can be removed.
        /// </summary>
        private bool IsEngineServiceAlive()
        {
            try
            {
                if (Process.GetProcessesByName("SolraDorEngine").Length > 0) return true;
                using (ServiceController sc = new ServiceController(SERVICE_NAME))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a display name for the first conflict found, or null. It checks in this order:
        /// another process with this app's name, the listed process names, then an HTTP proxy set
        /// in the system proxy settings. Setup only shows the result as a notice and continues.
        /// </summary>
        private string DetectConflictingNetworkTool()
        {
            try
            {
                int ownPid = Process.GetCurrentProcess().Id;
                Process[] oldApps = Process.GetProcessesByName(REG_RUN_VALUE);
                for (int i = 0; i < oldApps.Length; i++)
                {
                    if (oldApps[i].Id != ownPid) return Loc.Pick("Eski SolraDor Sürümü", "Legacy SolraDor");
                }

                string[] knownProcs = new[] { "winws", "warp-svc", "Cloudflare WARP", "wireguard", "openvpn" };
                // Parallel to knownProcs by index. Two process names map to the same label.
                string[] names = new[] { "Zapret (winws)", "Cloudflare WARP", "Cloudflare WARP", "WireGuard VPN", "OpenVPN" };

                for (int i = 0; i < knownProcs.Length; i++)
                {
                    if (Process.GetProcessesByName(knownProcs[i]).Length > 0) return names[i];
                }

                // Detect an external proxy holding the system proxy setting
                if (SystemProxyManager.QueryCurrentSystemProxy(out int currentProxyFlags, out string currentHttpProxy, out string currentSocksProxy))
                {
                    if ((currentProxyFlags & 0x02) != 0 && !string.IsNullOrEmpty(currentHttpProxy))
                    {
                        if (currentHttpProxy.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            return Loc.Pick("Harici Proxy (", "External Proxy (") + currentHttpProxy + ")";
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs on a worker thread. It stops and deletes the older and current services, stops the
        /// WinDivert services, kills both engine process names and removes the firewall rule before
        /// installing anything, so each profile starts from the same state. It returns whether the
        /// tunnel path was taken.
        /// </summary>
        private bool ApplyProfileInternal(int selectedIdx)
        {
            lastEngineBlocked = false;
            string rawArgs = GetSelectedEngineArgs(selectedIdx);
            // Strip the local-tunnel token "__TUNNEL__" from the profile arguments and
            // fall back to -6 when nothing else remains. The tunnel runs for profiles holding the
            // token, and for all of them when the engine file is missing.
            string exePath = Path.Combine(engineDir, ENGINE_EXE);
            // For example, "-5 __TUNNEL__" turns the tunnel on and leaves engineArgs as "-5".
            // Underscores count as word characters, so the token only matches when it is not
            // joined to other letters, digits or underscores.
            bool lwsShouldRun = Regex.IsMatch(rawArgs, @"\b__TUNNEL__\b", RegexOptions.IgnoreCase) || !File.Exists(exePath);
            string engineArgs = Regex.Replace(rawArgs, @"\b__TUNNEL__\b", "", RegexOptions.IgnoreCase);
            engineArgs = Regex.Replace(engineArgs, @"\s+", " ").Trim();
            if (string.IsNullOrWhiteSpace(engineArgs)) engineArgs = "-6";

            RunCommand("sc.exe", "stop GoodbyeDPI");
            RunCommand("sc.exe", "delete GoodbyeDPI");
            RunCommand("sc.exe", string.Format("stop {0}", SERVICE_NAME));
            RunCommand("sc.exe", string.Format("delete {0}", SERVICE_NAME));
            RunCommand("sc.exe", "stop WinDivert");
            RunCommand("sc.exe", "stop WinDivert1.4");
            foreach (var p in Process.GetProcessesByName("goodbyedpi")) { try { p.Kill(); } catch { } }
            foreach (var p in Process.GetProcessesByName("SolraDorEngine")) { try { p.Kill(); } catch { } }
            RemoveQuicBlockRule();

            if (!lwsShouldRun)
            {
                // Escaped quotes keep an engine path with spaces intact inside the binPath value.
                // For example, sc.exe receives binPath=
                // "\"C:\ProgramData\SolraDor\SolraDorEngine.exe\" -5", and the space after
                // "binPath=" is required by sc.exe.
                string binPathArg = string.Format("\\\"{0}\\\" {1}", exePath, engineArgs);
                RunCommand("sc.exe", string.Format("create {0} binPath= \"{1}\" start= \"auto\" DisplayName= \"SolraDor Service\"", SERVICE_NAME, binPathArg));
                RunCommand("sc.exe", string.Format("start {0}", SERVICE_NAME));

                // Allows 350 ms for the service to come up. If neither the process nor the service
                // is alive by then, the run is marked blocked and falls through to the tunnel.
                System.Threading.Thread.Sleep(350);
                if (!IsEngineServiceAlive())
                {
                    // DPI driver did not load; fall back to the tunnel below.
                    lastEngineBlocked = true;
                    lwsShouldRun = true;
                }
            }

            // A stop arriving during teardown skips starting the tunnel. Preset 1 uses edge offset
            // 1, and presets 2 and 3 use routing strategy 2. The proxy settings are applied only
            // when the proxy is already running or Start succeeds.
            if (lwsShouldRun && !stopRequested)
            {
                int preferredEdgeOffset = (selectedIdx == 1) ? 1 : 0;
                int routingStrategy = (selectedIdx == 2 || selectedIdx == 3) ? 2 : 0;
                tunnelProxy.SetExtraDomains(this.extraTunnelDomains);
                tunnelProxy.SetRoutingMode(true, preferredEdgeOffset, routingStrategy);
                if (tunnelProxy.IsRunning || tunnelProxy.Start())
                {
                    SystemProxyManager.ApplyLocalProxy(tunnelProxy.Port, tunnelProxy.PacRevision, false, extraTunnelDomains);
                }
            }
            return lwsShouldRun;
        }

        /// <summary>
        /// Runs one complete setup. The UI-thread values are copied first. A worker then extracts
        /// files, applies or removes the hosts override, runs the crash fixes, applies the profile
        /// and flushes DNS. Reachability is probed next, then the flow may switch to preset 3 or
        /// race the other presets, and finally the status is set.
        /// </summary>
        private async Task ExecuteSetupAsync()
        {
            SaveUserPreferences();
            stopRequested = false;
            isWorking = true;
            progressPos = 0f;
            btnMainAction.Enabled = false;
            btnStopService.Enabled = false;

            int initialIdx = profileGrid.SelectedIndex;
            bool doCdn = toggleCdnOptimizer.Checked;
            bool doCrash = toggleAntiCrash.Checked;

            // Checked before any teardown so the notice reflects what was running before this
            // setup touched the system.
            string conflict = DetectConflictingNetworkTool();
            statusDetailText = string.IsNullOrEmpty(conflict)
                ? Loc.Pick("Bağlantı ve DNS yapılandırılıyor...", "Configuring routing and DNS...")
                : Loc.Pick("Uyarı: " + conflict + " aktif • Yapılandırılıyor...", "Notice: " + conflict + " active • Configuring...");
            Invalidate();

            bool initialTunnel = await Task.Run(() =>
            {
                try
                {
                    ExtractEmbeddedResources();

                    if (doCdn)
                    {
                        string resolvedIp = ResolveDomainViaDoH(dohLookupDomain) ?? fallbackCdnIp;
                        tunnelProxy.SetCdnOverride(cdnDomains, resolvedIp, true);
                        ApplyHostsFix(resolvedIp);
                    }
                    else
                    {
                        tunnelProxy.SetCdnOverride(cdnDomains, "", false);
                        RemoveHostsFix();
                    }

                    if (doCrash)
                    {
                        ApplyAntiCrashFixes();
                    }

                    RemoveQuicBlockRule();

                    bool ret = ApplyProfileInternal(initialIdx);

                    RunCommand("ipconfig.exe", "/flushdns");

                    return ret;
                }
                catch { return false; }
            });

            // A stop that arrived during the worker ends setup here. Clearing isWorking releases
            // the polling loop in StopAndRemoveServiceAsync, which then does its own teardown.
            if (stopRequested)
            {
                isWorking = false;
                RefreshServiceStatus(false);
                btnMainAction.Enabled = true;
                btnStopService.Enabled = true;
                return;
            }

            // Marked active before probing, so the green state shows during verification.
            // RefreshServiceStatus recomputes the real state later.
            isServiceRunning = true;
            btnStopService.Enabled = true;
            statusDetailText = lastEngineBlocked
                ? Loc.Pick("DPI engellendi • Saf Tünel doğrulanıyor...", "Driver blocked • Verifying relay mode...")
                : initialTunnel
                    ? Loc.Pick("Tünel bağlantısı doğrulanıyor...", "Verifying tunnel connection...")
                    : Loc.Pick("Erişim doğrulanıyor...", "Verifying reachability...");
            Invalidate(new Rectangle(UiUtils.S(20), UiUtils.S(76), UiUtils.S(420), UiUtils.S(82)));

            int latency = await Task.Run(() => ProbeBlockedReachabilitySync(initialTunnel, 2800));

            int finalIdx = initialIdx;
            bool autoMatched = false;

            // When the driver failed and the tunnel is already up, only the selection moves to
            // preset 3 and is saved. No profile is reapplied here.
            if (lastEngineBlocked && initialIdx != 3)
            {
                // Driver engine could not load; switch to the last preset.
                finalIdx = 3;
                profileGrid.SelectedIndex = 3;
                profileGrid.Invalidate();
                SaveUserPreferences();
            }
            else if (latency <= 0 && !stopRequested && !lastEngineBlocked)
            {
                // Fallback profile race.
                int[] candidates;
                // Each starting preset tries the other three in a fixed order. For example,
                // starting from 2 tries 1, then 3, then 0.
                if (initialIdx == 0) candidates = new[] { 1, 2, 3 };
                else if (initialIdx == 1) candidates = new[] { 2, 3, 0 };
                else if (initialIdx == 2) candidates = new[] { 1, 3, 0 };
                else candidates = new[] { 1, 2, 0 };

                foreach (int candIdx in candidates)
                {
                    if (stopRequested) break;
                    statusDetailText = Loc.Pick(string.Format("Yanıt yok • Otomatik deneniyor: {0}...", profileGrid.Titles[candIdx]), string.Format("No reply • Trying {0}...", profileGrid.Titles[candIdx]));
                    Invalidate(new Rectangle(UiUtils.S(20), UiUtils.S(76), UiUtils.S(420), UiUtils.S(82)));

                    // Each candidate goes through the full teardown and apply cycle, so the
                    // machine is left on whichever candidate was applied last.
                    bool candTunnel = await Task.Run(() => ApplyProfileInternal(candIdx));
                    if (stopRequested) break;

                    int candLatency = await Task.Run(() => ProbeBlockedReachabilitySync(candTunnel, 2800));

                    if (candLatency > 0)
                    {
                        latency = candLatency;
                        // If the candidate's driver failed and the tunnel answered instead, preset
                        // 3 is recorded rather than the candidate.
                        finalIdx = lastEngineBlocked ? 3 : candIdx;
                        autoMatched = true;
                        profileGrid.SelectedIndex = finalIdx;
                        profileGrid.Invalidate();
                        SaveUserPreferences();
                        break;
                    }

                    if (lastEngineBlocked)
                    {
                        // Driver engine cannot load on this system; stop the race.
                        break;
                    }
                }

                // Nothing answered: reapply the originally selected profile.
                if (latency <= 0 && !stopRequested && initialIdx != 3 && !lastEngineBlocked)
                {
                    await Task.Run(() => ApplyProfileInternal(initialIdx));
                }
            }

            // isWorking is cleared before RefreshServiceStatus so the Test button visibility is
            // computed for the idle state.
            isWorking = false;
            RefreshServiceStatus(true);

            // WasActive is set only when setup finished and a session runs, so a later --tray
            // launch resumes. Message precedence is: driver blocked, then auto-matched, then
            // verified, then no reply with or without a conflict name.
            if (!stopRequested && isServiceRunning)
            {
                SaveActiveSessionState(true);
                lastLatencyMs = latency;
                if (lastEngineBlocked && latency > 0)
                {
                    // Driver could not start; running over the tunnel.
                    statusDetailText = Loc.Pick(
                        string.Format("DPI engellendi • Saf Tünel aktif ({0} ms)", latency),
                        string.Format("Driver blocked • Relay active ({0} ms)", latency));
                }
                else if (autoMatched && latency > 0)
                {
                    statusDetailText = Loc.Pick(
                        string.Format("Otomatik eşleşti: {0} ({1} ms)", profileGrid.Titles[finalIdx], latency),
                        string.Format("Auto-matched: {0} ({1} ms)", profileGrid.Titles[finalIdx], latency));
                }
                else if (latency > 0)
                {
                    statusDetailText = Loc.Pick(
                        string.Format("Erişim doğrulandı ({0} ms) • Oyuna girebilirsiniz", latency),
                        string.Format("Connection verified ({0} ms) • Ready to play", latency));
                }
                else
                {
                    if (!string.IsNullOrEmpty(conflict))
                    {
                        statusDetailText = Loc.Pick(
                            string.Format("Yanıt yok • Çakışma olabilir: {0}", conflict),
                            string.Format("No reply • Possible conflict: {0}", conflict));
                    }
                    else
                    {
                        statusDetailText = Loc.Pick("Yanıt alınamadı • Alternatif bir mod deneyin", "No reply • Try switching to another mode");
                    }
                }
                Invalidate(new Rectangle(UiUtils.S(20), UiUtils.S(76), UiUtils.S(420), UiUtils.S(82)));
                SendTelemetryPing("start");
            }

            btnMainAction.Enabled = true;
            btnStopService.Enabled = true;
        }

        /// <summary>
        /// Sets stopRequested and clears WasActive first, then polls every 80 ms until any running
        /// setup or update clears isWorking. Only then does it claim isWorking and tear everything
        /// down on a worker.
        /// </summary>
        private async Task StopAndRemoveServiceAsync()
        {
            stopRequested = true;
            SaveActiveSessionState(false);
            while (isWorking)
            {
                await Task.Delay(80);
            }

            isWorking = true;
            isServiceRunning = false;
            lastLatencyMs = -1;
            if (btnQuickTest != null) btnQuickTest.Visible = false;
            progressPos = 0f;
            btnMainAction.Enabled = false;
            btnStopService.Enabled = false;
            statusDetailText = Loc.Pick("Bağlantı ve geçici ayarlar temizleniyor...", "Restoring default network settings...");
            Invalidate();

            await Task.Run(() =>
            {
                // The stop ping is sent before the teardown and goes direct with no proxy, so
                // removing the tunnel does not affect it.
                SendTelemetryPingSync("stop");
                tunnelProxy.SetCdnOverride(cdnDomains, "", false);
                tunnelProxy.Stop();
                SystemProxyManager.RestoreOrClearProxy();

                RunCommand("sc.exe", "stop GoodbyeDPI");
                RunCommand("sc.exe", "delete GoodbyeDPI");
                RunCommand("sc.exe", string.Format("stop {0}", SERVICE_NAME));
                RunCommand("sc.exe", string.Format("delete {0}", SERVICE_NAME));
                foreach (var p in Process.GetProcessesByName("goodbyedpi")) { try { p.Kill(); } catch { } }
                foreach (var p in Process.GetProcessesByName("SolraDorEngine")) { try { p.Kill(); } catch { } }
                RunCommand("sc.exe", "stop WinDivert");
                RunCommand("sc.exe", "stop WinDivert1.4");
                RemoveHostsFix();
                RemoveQuicBlockRule();
                RunCommand("ipconfig.exe", "/flushdns");
            });

            isWorking = false;
            RefreshServiceStatus(false);
            btnMainAction.Enabled = true;
            btnStopService.Enabled = true;
        }

        /// <summary>
        /// Runs netsh without a window and waits up to 4 s. A netsh that is still running after
        /// that is left running, and all errors are swallowed.
        /// </summary>
        private static void RunNetshHidden(string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netsh.exe", arguments)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi))
                {
                    if (p != null) p.WaitForExit(4000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes any rule with the same name first, so repeated calls do not stack duplicate
        /// rules. The new rule blocks outbound UDP to remote port 443.
        /// </summary>
        public static void EnsureQuicBlockRule()
        {
            RunNetshHidden("advfirewall firewall delete rule name=\"SolraDor-Block-QUIC\"");
            RunNetshHidden("advfirewall firewall add rule name=\"SolraDor-Block-QUIC\" dir=out action=block protocol=UDP remoteport=443 enable=yes");
        }

        /// <summary>
        /// Deleting by name when no such rule exists only makes netsh fail, and that is ignored.
        /// </summary>
        public static void RemoveQuicBlockRule()
        {
            RunNetshHidden("advfirewall firewall delete rule name=\"SolraDor-Block-QUIC\"");
        }

        /// <summary>
        /// Returns an IPv4 string or null. Domains ending in the two listed suffixes are tried
        /// first through the system resolver. Then three DNS-over-HTTPS JSON endpoints are tried in
        /// order. The caller falls back to fallbackCdnIp on null.
        /// </summary>
        private string ResolveDomainViaDoH(string domain)
        {
            if (!string.IsNullOrWhiteSpace(domain) &&
                (domain.EndsWith(".akamai.net", StringComparison.OrdinalIgnoreCase) || domain.EndsWith(".edgesuite.net", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(domain.Trim());
                    for (int i = 0; i < addresses.Length; i++)
                    {
                        if (addresses[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            string ipStr = addresses[i].ToString();
                            // Addresses beginning with 0. or 127. are rejected from the system
                            // resolver, and the loop looks at the next address.
                            if (!ipStr.StartsWith("0.", StringComparison.Ordinal) && !ipStr.StartsWith("127.", StringComparison.Ordinal))
                                return ipStr;
                        }
                    }
                }
                catch { }
            }

            string[] urls = new[]
            {
                "https://app-backend.example/api/dns?name=" + Uri.EscapeDataString(domain),
                "https://dns.google/resolve?name=" + Uri.EscapeDataString(domain) + "&type=A&edns_client_subnet=88.255.0.0/16",
                "https://cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(domain) + "&type=A"
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            foreach (string url in urls)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Proxy = null;
                        wc.Headers.Add("Accept", "application/dns-json");
                        wc.Headers.Add("User-Agent", "SolraDor/" + MainForm.APP_VERSION);
                        string resp = wc.DownloadString(url);
                        
                        // Takes the first "data" value shaped like a dotted quad, so CNAME entries
                        // in the answer list are skipped.
                        var matchIp = Regex.Match(resp, @"""data""\s*:\s*""(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})""");
                        if (matchIp.Success)
                        {
                            return matchIp.Groups[1].Value;
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        private void ApplyHostsFix(string ip)
        {
            try
            {
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                string content = File.Exists(hostsPath) ? File.ReadAllText(hostsPath) : "";
                // Splitting on both CRLF and LF handles either line ending. AppendLine and the
                // final newline write the file back with Environment.NewLine endings.
                string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                StringBuilder sb = new StringBuilder();

                foreach (string line in lines)
                {
                    if (ShouldStripHostLine(line))
                    {
                        continue;
                    }
                    sb.AppendLine(line);
                }

                sb.AppendLine("# SolraDor");
                if (cdnDomains != null)
                {
                    foreach (string dom in cdnDomains)
                    {
                        if (!string.IsNullOrWhiteSpace(dom)) sb.AppendLine(string.Format("{0} {1}", ip, dom.Trim()));
                    }
                }
                // Trailing blank lines are trimmed and exactly one newline is added. The file is
                // written as ASCII, and any error, such as missing rights, is swallowed.
                File.WriteAllText(hostsPath, sb.ToString().TrimEnd() + Environment.NewLine, Encoding.ASCII);
            }
            catch { }
        }

        /// <summary>
        /// Same filtering as ApplyHostsFix but with nothing appended. It returns early when the
        /// hosts file does not exist.
        /// </summary>
        private void RemoveHostsFix()
        {
            try
            {
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                if (!File.Exists(hostsPath)) return;
                string content = File.ReadAllText(hostsPath);
                string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                StringBuilder sb = new StringBuilder();
                foreach (string line in lines)
                {
                    if (ShouldStripHostLine(line))
                    {
                        continue;
                    }
                    sb.AppendLine(line);
                }
                File.WriteAllText(hostsPath, sb.ToString().TrimEnd() + Environment.NewLine, Encoding.ASCII);
            }
            catch { }
        }

        // Matches our own marker lines and any line that names one of the CDN domains.
        private bool ShouldStripHostLine(string line)
        {
            // The match is a case-insensitive substring test, so any line that mentions a CDN
            // domain is removed, including user entries and comments.
            if (line.Contains("# Roblox CDN DNS Fix") || line.Contains("# SolraDor")) return true;
            if (cdnDomains != null)
            {
                foreach (string host in cdnDomains)
                {
                    if (!string.IsNullOrWhiteSpace(host) && line.IndexOf(host.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Three independent steps, each with its own error handling. It deletes
        /// compatibility-layer values whose name (an executable path) contains a fixed substring,
        /// kills processes with two fixed names, and deletes a named folder under the temp
        /// directory.
        /// </summary>
        private void ApplyAntiCrashFixes()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", true))
                {
                    if (key != null)
                    {
                        string[] valueNames = key.GetValueNames();
                        foreach (string valueName in valueNames)
                        {
                            if (valueName.IndexOf("Roblox", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                key.DeleteValue(valueName, false);
                            }
                        }
                    }
                }
            }
            catch { }

            string[] tempProcs = new[] { "amdow", "AMDRSSrcExt" };
            foreach (string proc in tempProcs)
            {
                foreach (Process p in Process.GetProcessesByName(proc))
                {
                    try { p.Kill(); } catch { }
                }
            }

            try
            {
                string robloxTempDir = Path.Combine(Path.GetTempPath(), "Roblox");
                if (Directory.Exists(robloxTempDir)) Directory.Delete(robloxTempDir, true);
            }
            catch { }
        }

        /// <summary>
        /// Starts a process without a window and waits up to 4 s. Output is not captured, the exit
        /// code is not checked, and any exception is swallowed.
        /// </summary>
        private void RunCommand(string file, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo { FileName = file, Arguments = args, CreateNoWindow = true, UseShellExecute = false };
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit(4000);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Entry point. One instance per user session: a second launch signals ShowWindowEvent, on
    /// which the running MainForm brings its window back, and exits.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Names without a Global\ prefix live in the session namespace, so each logged-on user can
        /// run their own instance.
        /// </summary>
        private const string MUTEX_NAME = "SolraDor.SingleInstance";
        private const string SHOW_EVENT_NAME = "SolraDor.ShowWindow";

        public static System.Threading.EventWaitHandle ShowWindowEvent { get; private set; }

        [STAThread]
        public static void Main()
        {
            bool createdNew;
            // The mutex is taken at creation and held inside the using block for the whole
            // Application.Run, so any later launch in the session sees createdNew false.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, MUTEX_NAME, out createdNew))
            {
                if (!createdNew)
                {
                    try
                    {
                        // The second launch signals the first instance and exits. If the first has
                        // not created the event yet, OpenExisting throws and the second process
                        // just exits.
                        using (System.Threading.EventWaitHandle running = System.Threading.EventWaitHandle.OpenExisting(SHOW_EVENT_NAME)) running.Set();
                    }
                    catch { }
                    return;
                }
                // Auto-reset, so each Set wakes the listener loop exactly once.
                ShowWindowEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, SHOW_EVENT_NAME);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
