/*
 * System proxy handling (SystemProxyManager) against the WinINet stand-in, whose settings live in
 * this test run's own HOME.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Win32;
using Xunit;

namespace SolraDor.Tests
{
    public class SystemProxyManagerTests
    {
        private const string BackupKey = @"SOFTWARE\SolraDor\PrevProxy";

        public SystemProxyManagerTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(BackupKey, false);
            SetSystemProxy(3, "proxy.corp:3128", "intranet;<local>", "");
        }

        private static void SetSystemProxy(int flags, string server, string bypass, string auto)
        {
            typeof(SystemProxyManager).GetMethod("SetPerConnectionProxy", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { flags, server, bypass, auto });
        }

        private static Tuple<int, string, string, string> Current()
        {
            int flags; string server, bypass, auto;
            Assert.True(SystemProxyManager.QueryCurrentSystemProxy(out flags, out server, out bypass, out auto));
            return Tuple.Create(flags, server, bypass, auto);
        }

        private static object Backup(string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BackupKey)) return k == null ? null : k.GetValue(name);
        }

        [Fact]
        public void ApplyLocalProxy_WritesTheLocalProxyAndBacksUpTheEarlierSettingsOnce()
        {
            SystemProxyManager.ApplyLocalProxy(48920, 1, false, null);
            Assert.Equal(Tuple.Create(3, "127.0.0.1:48920", SystemProxyManager.BuildBypassList(null), ""), Current());
            Assert.Equal("proxy.corp:3128", Backup("ProxyServer"));

            SetSystemProxy(1, "other:8080", "", "");
            SystemProxyManager.ApplyLocalProxy(48921, 2, true, null);
            Assert.Equal(Tuple.Create(5, "", SystemProxyManager.BuildBypassList(null), "http://127.0.0.1:48921/proxy.pac?r=2"), Current());
            Assert.Equal("proxy.corp:3128", Backup("ProxyServer"));
            Assert.Equal(3, Backup("PrevFlags"));
            Assert.Equal("intranet;<local>", Backup("ProxyOverride"));
        }

        [Fact]
        public void EnsureProxyHealthy_ReappliesOnDriftInProxyModeAndLeavesMatchingSettingsAlone()
        {
            SystemProxyManager.ApplyLocalProxy(48920, 1, false, null);
            SetSystemProxy(3, "127.0.0.1:48920", "edited", "");
            SystemProxyManager.EnsureProxyHealthy(48920, 1, false, null);
            Assert.Equal("edited", Current().Item3);

            SetSystemProxy(1, "", "", "");
            SystemProxyManager.EnsureProxyHealthy(48920, 1, false, null);
            Assert.Equal(Tuple.Create(3, "127.0.0.1:48920"), Tuple.Create(Current().Item1, Current().Item2));
            Assert.Equal("proxy.corp:3128", Backup("ProxyServer"));
        }

        [Fact]
        public void EnsureProxyHealthy_ReappliesThePacWhenItsUrlDrifted()
        {
            SystemProxyManager.ApplyLocalProxy(48920, 4, true, null);
            SetSystemProxy(5, "", "", "http://elsewhere/proxy.pac");
            SystemProxyManager.EnsureProxyHealthy(48920, 4, true, null);
            Assert.Equal("http://127.0.0.1:48920/proxy.pac?r=4", Current().Item4);
        }

        [Fact]
        public void RestoreOrClearProxy_WritesTheBackupBackAndDeletesIt()
        {
            SystemProxyManager.ApplyLocalProxy(48920, 1, false, null);
            SystemProxyManager.RestoreOrClearProxy();
            Assert.Equal(Tuple.Create(3, "proxy.corp:3128", "intranet;<local>", ""), Current());
            Assert.Null(Registry.CurrentUser.OpenSubKey(BackupKey));
        }

        [Fact]
        public void RestoreOrClearProxy_ClearsABackupHoldingTheLocalAddressAndOnlyLocalSettingsWithoutOne()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BackupKey))
            {
                k.SetValue("SavedBySolraDor", 1);
                k.SetValue("PrevFlags", 3);
                k.SetValue("ProxyServer", "127.0.0.1:48920");
            }
            SystemProxyManager.RestoreOrClearProxy();
            Assert.Equal(Tuple.Create(1, "", "", ""), Current());

            SetSystemProxy(3, "proxy.corp:3128", "", "");
            SystemProxyManager.RestoreOrClearProxy();
            Assert.Equal("proxy.corp:3128", Current().Item2);

            SetSystemProxy(5, "", "", "http://127.0.0.1:48920/proxy.pac?r=1");
            SystemProxyManager.RestoreOrClearProxy();
            Assert.Equal(Tuple.Create(1, "", "", ""), Current());
        }

        [Fact]
        public void CleanupStaleProxyOnStartup_RestoresALeftOverBackup()
        {
            SystemProxyManager.ApplyLocalProxy(48920, 1, false, null);
            SystemProxyManager.CleanupStaleProxyOnStartup();
            Assert.Equal("proxy.corp:3128", Current().Item2);
            Assert.Null(Registry.CurrentUser.OpenSubKey(BackupKey));
        }

        [Fact]
        public void BuildBypassList_LeavesOutOnlyTheForcedDomains()
        {
            string list = SystemProxyManager.BuildBypassList(new List<string> { " .GitHub.com ", null, "googlevideo.com" });
            Assert.DoesNotContain("github.com;*.github.com;", list);
            Assert.DoesNotContain("*.googlevideo.com;", list);
            Assert.Contains("*.githubusercontent.com;", list);
            Assert.Contains("google.com;*.google.com;", list);
            Assert.EndsWith(";<local>", list);
        }

        [Fact]
        public void DetectConflictingNetworkTool_NamesAnExternalProxy()
        {
            object form = FormatterServices.GetUninitializedObject(typeof(MainForm));
            MethodInfo detect = typeof(MainForm).GetMethod("DetectConflictingNetworkTool", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal("External Proxy (proxy.corp:3128)", detect.Invoke(form, null));
            SetSystemProxy(3, "127.0.0.1:48920", "", "");
            Assert.Null(detect.Invoke(form, null));
        }
    }
}
