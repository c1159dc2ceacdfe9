/*
 * The window's jobs, driven through MainForm as Program creates it: start, presets, toggles,
 * launch at startup, language, window buttons, tray, manifest, self-update, ISP and pings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SolraDor.Tests
{
    public class MainFormTests : IDisposable
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private MainForm form;

        public MainFormTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Prefs.Key, false);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true)) run.DeleteValue("SolraDor", false);
        }

        public void Dispose()
        {
            if (form != null) Ui.Close(form);
        }

        private MainForm Open()
        {
            if (form != null) Ui.Close(form);
            form = Ui.NewForm();
            // The manifest is the last thing the Shown handler fetches.
            Ui.WaitFor(() => Ui.Field<object>(form, "latestManifest") != null);
            return form;
        }

        [Fact]
        public void Start_OpensTheWindowWithEveryControlDrawn()
        {
            Open();
            Assert.True(Ui.Run(() => form.Visible));
            foreach (string name in new[] { "btnClose", "btnMin", "btnLang", "profileGrid", "toggleCdnOptimizer", "toggleAntiCrash", "autoStartRow", "btnMainAction", "btnStopService" })
            {
                Control c = Ui.Field<Control>(form, name);
                Assert.True(Ui.Run(() => c.Visible && form.ClientRectangle.Contains(c.Bounds)), name);
            }
            Assert.Equal("START CONNECTION", Ui.Field<Control>(form, "btnMainAction").Text);
            Control start = Ui.Field<Control>(form, "btnMainAction");
            using (Bitmap shot = Ui.Run(() => { var b = new Bitmap(start.Width, start.Height); start.DrawToBitmap(b, new Rectangle(0, 0, start.Width, start.Height)); return b; }))
            {
                // The start button's accent face is painted.
                Assert.Equal(Color.FromArgb(255, 107, 0).ToArgb(), shot.GetPixel(10, start.Height / 2).ToArgb());
            }
        }

        [Fact]
        public void PresetClick_SelectsAndSavesTheProfileForTheNextStart()
        {
            Open();
            ProfileSelectorGrid grid = Ui.Field<ProfileSelectorGrid>(form, "profileGrid");
            Ui.Run(() => typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, grid.Height - 10, 0) }));
            Assert.Equal(2, Ui.Run(() => grid.SelectedIndex));
            Assert.Equal(2, Prefs.Get("ProfileIndex"));
            Open();
            Assert.Equal(2, Ui.Run(() => Ui.Field<ProfileSelectorGrid>(form, "profileGrid").SelectedIndex));
        }

        [Fact]
        public void IspAnswer_ShowsTheNameAndSelectsTheRecommendedPresetOnlyWhenNoneWasSaved()
        {
            Open();
            ProfileSelectorGrid grid = Ui.Field<ProfileSelectorGrid>(form, "profileGrid");
            Assert.Equal("Loopback Telekom", Ui.Field<string>(form, "rawIspName"));
            Assert.Equal(1, Ui.Run(() => grid.RecommendedIndex));
            Assert.Equal(1, Ui.Run(() => grid.SelectedIndex));

            Prefs.Set("ProfileIndex", 3);
            Open();
            grid = Ui.Field<ProfileSelectorGrid>(form, "profileGrid");
            Assert.Equal(1, Ui.Run(() => grid.RecommendedIndex));
            Assert.Equal(3, Ui.Run(() => grid.SelectedIndex));
        }

        [Fact]
        public void Toggles_AreSavedAndLoaded()
        {
            Open();
            Ui.Click(form, "toggleCdnOptimizer");
            Assert.Equal(0, Prefs.Get("CdnOptimizer"));
            Assert.Equal(1, Prefs.Get("AntiCrash"));
            Open();
            Assert.False(Ui.Run(() => Ui.Field<ModernToggle>(form, "toggleCdnOptimizer").Checked));
            Assert.True(Ui.Run(() => Ui.Field<ModernToggle>(form, "toggleAntiCrash").Checked));
        }

        [Fact]
        public void LaunchAtStartup_WritesTheRunValueAndRemovesItOnTheNextToggle()
        {
            Open();
            Ui.Click(form, "autoStartRow");
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", run.GetValue("SolraDor"));
            Assert.True(Ui.Field<ToolStripMenuItem>(form, "menuAutoStart").Checked);
            Ui.MenuClick(form, "menuAutoStart");
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Null(run.GetValue("SolraDor"));
            Assert.False(Ui.Run(() => Ui.Field<ModernCheckRow>(form, "autoStartRow").Checked));
        }

        [Fact]
        public void LanguageButton_RelabelsEveryControlAndIsKeptForTheNextStart()
        {
            bool wasTurkish = Loc.IsTurkish;
            try
            {
                Loc.SaveLanguage(false);
                Open();
                Ui.Click(form, "btnLang");
                Assert.True(Loc.IsTurkish);
                Assert.Equal("DURDUR", Ui.Field<Control>(form, "btnStopService").Text);
                Assert.Equal("BAĞLANTIYI BAŞLAT", Ui.Field<Control>(form, "btnMainAction").Text);
                Assert.Equal("EN", Ui.Field<Control>(form, "btnLang").Text);
                Assert.Equal("Çıkış", Ui.Field<ToolStripMenuItem>(form, "menuExit").Text);
                Assert.Equal("Saf Tünel", Ui.Field<ProfileSelectorGrid>(form, "profileGrid").Titles[3]);
                Assert.Equal("tr", Prefs.Get("Language"));
            }
            finally { Loc.SaveLanguage(wasTurkish); }
        }

        [Fact]
        public void WindowButtons_HideToTrayMinimizeReopenAndDragWithoutError()
        {
            Open();
            Ui.Run(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 200, 160, 0) }));
            Ui.Click(form, "btnClose");
            Assert.False(Ui.Run(() => form.Visible));
            Ui.MenuClick(form, "menuOpenUi");
            Assert.True(Ui.Run(() => form.Visible));
            Ui.Click(form, "btnMin");
            Ui.WaitFor(() => form.WindowState == FormWindowState.Minimized, 5000);
        }

        [Fact]
        public void Manifest_AppliesPresetsDomainsEdgesAnnouncementAndTheUpdateBadge()
        {
            using (Backend.Manifest(m =>
            {
                m["version"] = "9.1.0";
                m["announcement"] = "Maintenance tonight";
                m["cdnDomains"] = new[] { "cdn-target.example" };
                m["extraTunnelDomains"] = new[] { "forced.example" };
                ((System.Collections.IDictionary)((System.Collections.ArrayList)m["profiles"])[0])["nameEn"] = "Cloud Standard";
            }))
            {
                Open();
            }
            Assert.Equal("Cloud Standard", Ui.Field<ProfileSelectorGrid>(form, "profileGrid").Titles[0]);
            Assert.Equal(new[] { "cdn-target.example" }, Ui.Field<System.Collections.Generic.List<string>>(form, "cdnDomains"));
            Assert.Equal(new[] { "forced.example" }, Ui.Field<System.Collections.Generic.List<string>>(form, "extraTunnelDomains"));
            Assert.Equal("127.0.0.1", Ui.Field<string>(form, "fallbackCdnIp"));
            Assert.Equal("Maintenance tonight", Ui.Field<string>(form, "remoteAnnouncement"));
            Control badge = Ui.Field<Control>(form, "btnUpdateBadge");
            Assert.True(Ui.Run(() => badge.Visible));
            Assert.Equal("UPDATE v9.1.0", badge.Text);
        }

        [Fact]
        public void ForcedUpdate_AsksAndLeavesTheBadgeWhenDeclined()
        {
            using (Backend.Manifest(m => { m["version"] = "9.1.0"; m["forceUpdate"] = true; }))
            {
                form = Ui.NewForm();
                string text = Ui.AnswerMessageBox(DialogResult.No);
                Assert.Contains("(v9.1.0) is available", text);
            }
            Assert.True(Ui.Run(() => Ui.Field<Control>(form, "btnUpdateBadge").Visible));
        }

        [Fact]
        public void CheckForUpdates_SaysUpToDateOrUnreachable()
        {
            Open();
            Ui.Post(() => Ui.Field<ToolStripMenuItem>(form, "menuCheckUpdates").PerformClick());
            Assert.Contains("is up to date (v1.8.2)", Ui.AnswerMessageBox(DialogResult.OK));
            using (Backend.Manifest(null))
            {
                Ui.Post(() => Ui.Field<ToolStripMenuItem>(form, "menuCheckUpdates").PerformClick());
                Assert.Contains("currently unreachable", Ui.AnswerMessageBox(DialogResult.OK));
            }
        }

        [Fact]
        public void SelfUpdate_WithAChangedDownload_LeavesTheExeAloneAndWarns()
        {
            string update = Backend.UpdateFile;
            Directory.CreateDirectory(Path.GetDirectoryName(update));
            File.WriteAllBytes(update, new byte[60000]);
            try
            {
                using (Backend.Manifest(m => m["version"] = "9.1.0")) Open();
                // The file changes after the manifest gave its hash.
                File.WriteAllBytes(update, Enumerable.Repeat((byte)7, 60000).ToArray());
                string exe = Application.ExecutablePath;
                long size = new FileInfo(exe).Length;
                Ui.Post(() => Ui.Click(form, "btnUpdateBadge"));
                Assert.Contains("was blocked by security software", Ui.AnswerMessageBox(DialogResult.No));
                Assert.Equal(size, new FileInfo(exe).Length);
                Assert.False(File.Exists(exe + ".new"));
                Assert.False(File.Exists(exe + ".old"));
            }
            finally { File.Delete(update); }
        }
    }
}
