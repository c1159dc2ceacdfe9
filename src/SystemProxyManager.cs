/*
 * Reads and writes the current user's WinINet per-connection proxy settings through native calls.
 * It points them either at a fixed local proxy address or at a PAC script served from that
 * address, always with a bypass list built from fixed domain tables. ApplyLocalProxy saves the
 * user's earlier settings to a registry key once, then writes its own. EnsureProxyHealthy
 * re-queries them and reapplies when they drift. RestoreOrClearProxy writes the saved settings
 * back and deletes the key, or else clears settings that still contain the local address;
 * CleanupStaleProxyOnStartup runs it when a backup or such settings survive from an earlier run.
 * Every write goes through SetPerConnectionProxy, and the registry value SavedBySolraDor is the
 * shared state saying a backup is held and must not be overwritten.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace SolraDor
{
    /// <summary>
    /// Holds only constants and tables in memory; everything kept between calls and between runs
    /// lives under BACKUP_KEY in HKEY_CURRENT_USER.
    /// </summary>
    public static class SystemProxyManager
    {
        /// <summary>
        /// Holds SavedBySolraDor (1 when a backup exists), PrevFlags, ProxyServer, ProxyOverride
        /// and AutoConfigUrl, and is deleted as a whole after a restore.
        /// </summary>
        private const string BACKUP_KEY = @"SOFTWARE\SolraDor\PrevProxy";

        /// <summary>
        /// Sent with no buffer by NotifyWinInet after every write.
        /// </summary>
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;
        /// <summary>
        /// Used with an INTERNET_PER_CONN_OPTION_LIST buffer, so several per-connection values are
        /// read or written in one call.
        /// </summary>
        private const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;

        // INTERNET_PER_CONN_* flags
        private const int INTERNET_PER_CONN_FLAGS = 1;
        /// <summary>
        /// Both query and set place these at buffer indexes 0 to 3 in the order flags, server,
        /// bypass, autoconfig URL, and the read-back offsets rely on that order.
        /// </summary>
        private const int INTERNET_PER_CONN_PROXY_SERVER = 2;
        private const int INTERNET_PER_CONN_PROXY_BYPASS = 3;
        private const int INTERNET_PER_CONN_AUTOCONFIG_URL = 4;

        // PROXY_TYPE_* flags
        private const int PROXY_TYPE_DIRECT = 0x00000001;
        /// <summary>
        /// Always combined with PROXY_TYPE_DIRECT when applying; EnsureProxyHealthy tests single
        /// bits, so other bits in the flags do not affect its checks.
        /// </summary>
        private const int PROXY_TYPE_PROXY = 0x00000002;
        private const int PROXY_TYPE_AUTO_PROXY_URL = 0x00000004;

        // Each entry is bypassed both as the root domain and as its subdomains.
        // Domains passed as forced tunnel domains are excluded by BuildBypassList().
        private static readonly string[] BYPASS_ROOT_AND_SUB = new[]
{
    "youtube.com","youtu.be",
    "google.com",
    "netflix.com",
    "twitch.tv","spotify.com",
    "steampowered.com","steamcommunity.com",
    "epicgames.com","fortnite.com",
    "riotgames.com","leagueoflegends.com","valorant.com",
    "microsoft.com","windows.com","live.com","office.com",
    "github.com",
    "apple.com","icloud.com",
    "instagram.com","whatsapp.com","tiktok.com",
    "trendyol.com","hepsiburada.com","sahibinden.com"
};

        // Wildcard vendor/CDN domains stay direct for games/launchers/updaters.
        // Only the subdomain wildcard form is added for these.
        private static readonly string[] BYPASS_WILDCARD_ONLY = new[]
        {
   "googlevideo.com","ytimg.com","ggpht.com","gstatic.com","googleapis.com","googleusercontent.com","1e100.net","gvt1.com","gvt2.com",
   "nflxvideo.net","nflximg.net",
   "ttvnw.net","jtvnw.net","live-video.net","scdn.co",
   "steamstatic.com","steamcontent.com","unrealengine.com",
   "riotcdn.net","pvp.net","windowsupdate.com","microsoftonline.com","msftconnecttest.com","azureedge.net","githubusercontent.com",
   "cdn-apple.com","cdninstagram.com","whatsapp.net","tiktokcdn.com","dsmcdn.com"
};

        // localhost;127.*;10.*;172.16.*...172.31.*;192.168.*;169.254.*;*.local;*.tr;vendor domains
        private const string BYPASS_PREFIX =
   "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;169.254.*;*.local;*.tr;vendor-main.example;*.vendor-main.example;vendor-alt.example;*.vendor-alt.example;vendor-profile.example;*.vendor-profile.example;";

        /// <summary>
        /// Returns one semicolon-separated string: the fixed prefix, then "d;*.d;" for each root
        /// entry, then "*.d;" for each wildcard entry, then "&lt;local&gt;". Forced domains only
        /// remove table entries they match exactly after normalising, and the prefix is never
        /// filtered. Example: forced [" .GitHub.com "] becomes "github.com", so
        /// "github.com;*.github.com;" is dropped while "*.githubusercontent.com;" stays. A null or
        /// empty list yields the full list.
        /// </summary>
        public static string BuildBypassList(List<string> forcedTunnelDomains)
        {
            // Duplicate forced entries collapse into one; entries are also lower-cased below, so
            // matching ignores case either way.
            HashSet<string> forced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (forcedTunnelDomains != null)
            {
                for (int i = 0; i < forcedTunnelDomains.Count; i++)
                {
                    // Null, empty and whitespace-only entries are skipped.
                    if (string.IsNullOrWhiteSpace(forcedTunnelDomains[i])) continue;
                    // Trim runs before TrimStart('.'), so " .github.com" still loses its leading
                    // dot.
                    forced.Add(forcedTunnelDomains[i].Trim().ToLowerInvariant().TrimStart('.'));
                }
            }

            // The capacity is only a starting size; the builder grows if the list is longer.
            StringBuilder sb = new StringBuilder(1536);
            sb.Append(BYPASS_PREFIX);

            for (int i = 0; i < BYPASS_ROOT_AND_SUB.Length; i++)
            {
                string d = BYPASS_ROOT_AND_SUB[i];
                if (forced.Contains(d)) continue;
                // For "google.com" this appends "google.com;*.google.com;".
                sb.Append(d).Append(";*.").Append(d).Append(';');
            }

            for (int i = 0; i < BYPASS_WILDCARD_ONLY.Length; i++)
            {
                string d = BYPASS_WILDCARD_ONLY[i];
                if (forced.Contains(d)) continue;
                sb.Append("*.").Append(d).Append(';');
            }

            // Every earlier entry ends with ';', so "<local>" closes the list and no separator is
            // left trailing.
            sb.Append("<local>");
            return sb.ToString();
        }

        /// <summary>
        /// Exceptions are swallowed, so a failed notification never turns a completed write into an
        /// error; SetPerConnectionProxy calls this after every InternetSetOption, whether or not it
        /// succeeded.
        /// </summary>
        private static void NotifyWinInet()
        {
            try
            {
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                UIntPtr r;
                // The string parameter carries the Internet Settings registry path and the timeout
                // is 1000 ms; the result in r is never read.
                SendMessageTimeout(
                    new IntPtr(0xffff),
                    0x001A,
                    UIntPtr.Zero,
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    0x0002,
                    1000,
                    out r);
            }
            catch { }
        }

        // ---------------- WinINET native per-connection API ----------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct INTERNET_PER_CONN_OPTION
        {
            public int dwOption;
            /// <summary>
            /// Which union member is meaningful depends on dwOption: dwValue for the flags option,
            /// pszValue for the three string options.
            /// </summary>
            public INTERNET_PER_CONN_OPTION_Union Value;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct INTERNET_PER_CONN_OPTION_LIST
        {
            /// <summary>
            /// Both callers set this from Marshal.SizeOf before marshalling the list.
            /// </summary>
            public int dwSize;
            public IntPtr pszConnection;
            public int dwOptionCount;
            /// <summary>
            /// Never read back after a call.
            /// </summary>
            public int dwOptionError;
            /// <summary>
            /// Points to dwOptionCount options laid out back to back in unmanaged memory, each
            /// optSize bytes apart.
            /// </summary>
            public IntPtr pOptions;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct INTERNET_PER_CONN_OPTION_Union
        {
            /// <summary>
            /// All three members share offset 0, so writing one overwrites the others, and the
            /// union is as large as its largest member.
            /// </summary>
            [FieldOffset(0)] public int dwValue;
            [FieldOffset(0)] public IntPtr pszValue;
            [FieldOffset(0)] public System.Runtime.InteropServices.ComTypes.FILETIME ftValue;
        }

        /// <summary>
        /// Called with a zero handle throughout; the last-error code is recorded but never read.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InternetSetOption(
            IntPtr hInternet,
            int dwOption,
            IntPtr lpBuffer,
            int dwBufferLength);

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InternetQueryOption(
            IntPtr hInternet,
            int dwOption,
            IntPtr lpBuffer,
            ref int lpdwBufferLength);

        /// <summary>
        /// Frees each non-null string pointer that a query returned, after it has been copied into
        /// a managed string.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Same query with the autoconfig URL discarded.
        /// </summary>
        public static bool QueryCurrentSystemProxy(out int flags, out string server, out string bypass)
        {
            string autoConfigUrl;
            return QueryCurrentSystemProxy(out flags, out server, out bypass, out autoConfigUrl);
        }

        /// <summary>
        /// Out values start as direct with empty strings, so a failed query still hands callers
        /// non-null strings; CleanupStaleProxyOnStartup ignores the result and relies on these
        /// defaults. It returns false when the native call fails or anything throws.
        /// </summary>
        public static bool QueryCurrentSystemProxy(out int flags, out string server, out string bypass, out string autoConfigUrl)
        {
            flags = PROXY_TYPE_DIRECT;
            server = "";
            bypass = "";
            autoConfigUrl = "";

            IntPtr optionsPtr = IntPtr.Zero;
            IntPtr listPtr = IntPtr.Zero;

            try
            {
                const int optionCount = 4;
                INTERNET_PER_CONN_OPTION[] options = new INTERNET_PER_CONN_OPTION[optionCount];
                options[0].dwOption = INTERNET_PER_CONN_FLAGS;
                options[1].dwOption = INTERNET_PER_CONN_PROXY_SERVER;
                options[2].dwOption = INTERNET_PER_CONN_PROXY_BYPASS;
                options[3].dwOption = INTERNET_PER_CONN_AUTOCONFIG_URL;

                int optSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION));
                // Freed in the finally block on every path.
                optionsPtr = Marshal.AllocCoTaskMem(optSize * optionCount);
                for (int i = 0; i < optionCount; i++)
                {
                    // fDeleteOld is false because the block is freshly allocated and holds no
                    // structures to release.
                    Marshal.StructureToPtr(options[i], new IntPtr(optionsPtr.ToInt64() + i * optSize), false);
                }

                INTERNET_PER_CONN_OPTION_LIST list = new INTERNET_PER_CONN_OPTION_LIST();
                list.dwSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION_LIST));
                list.pszConnection = IntPtr.Zero; // current LAN/RAS connection
                list.dwOptionCount = optionCount;
                list.dwOptionError = 0;
                list.pOptions = optionsPtr;

                // Passed by reference, so the native call may update it.
                int listSize = list.dwSize;
                listPtr = Marshal.AllocCoTaskMem(listSize);
                Marshal.StructureToPtr(list, listPtr, false);

                // WinINet fills the options array in place: an integer for the flags option, newly
                // allocated strings for the others.
                bool ok = InternetQueryOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, listPtr, ref listSize);
                // Returning here still runs the finally block, which frees both buffers.
                if (!ok) return false;

                // Read values back from the same buffer.
                INTERNET_PER_CONN_OPTION o0 = (INTERNET_PER_CONN_OPTION)Marshal.PtrToStructure(optionsPtr, typeof(INTERNET_PER_CONN_OPTION));
                // Offsets are i * optSize, matching how the options were written.
                INTERNET_PER_CONN_OPTION o1 = (INTERNET_PER_CONN_OPTION)Marshal.PtrToStructure(new IntPtr(optionsPtr.ToInt64() + optSize), typeof(INTERNET_PER_CONN_OPTION));
                INTERNET_PER_CONN_OPTION o2 = (INTERNET_PER_CONN_OPTION)Marshal.PtrToStructure(new IntPtr(optionsPtr.ToInt64() + 2 * optSize), typeof(INTERNET_PER_CONN_OPTION));
                INTERNET_PER_CONN_OPTION o3 = (INTERNET_PER_CONN_OPTION)Marshal.PtrToStructure(new IntPtr(optionsPtr.ToInt64() + 3 * optSize), typeof(INTERNET_PER_CONN_OPTION));

                flags = o0.Value.dwValue;
                // A null pointer means the option is unset, and its out value stays "".
                if (o1.Value.pszValue != IntPtr.Zero)
                {
                    server = Marshal.PtrToStringUni(o1.Value.pszValue) ?? "";
                    // Copied into a managed string first, then freed.
                    GlobalFree(o1.Value.pszValue);
                }
                if (o2.Value.pszValue != IntPtr.Zero)
                {
                    bypass = Marshal.PtrToStringUni(o2.Value.pszValue) ?? "";
                    GlobalFree(o2.Value.pszValue);
                }
                if (o3.Value.pszValue != IntPtr.Zero)
                {
                    autoConfigUrl = Marshal.PtrToStringUni(o3.Value.pszValue) ?? "";
                    GlobalFree(o3.Value.pszValue);
                }
                return true;
            }
            catch
            {
                // Out values keep whatever was assigned before the exception; after an early
                // failure they are still the defaults.
                return false;
            }
            finally
            {
                // Frees only the two buffers allocated here; strings from WinINet were freed
                // above.
                if (listPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(listPtr);
                if (optionsPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(optionsPtr);
            }
        }

        /// <summary>
        /// Writes all four options in one call, so flags, server, bypass and autoconfig URL change
        /// together, and null strings become empty. It returns the InternetSetOption result, which
        /// no caller in this class reads.
        /// </summary>
        private static bool SetPerConnectionProxy(int flags, string proxyServer, string proxyBypass, string autoConfigUrl)
        {
            IntPtr serverPtr = IntPtr.Zero;
            IntPtr bypassPtr = IntPtr.Zero;
            IntPtr autoUrlPtr = IntPtr.Zero;
            IntPtr optionsPtr = IntPtr.Zero;
            IntPtr listPtr = IntPtr.Zero;

            try
            {
                // These copies must outlive the InternetSetOption call, since the unions only hold
                // their pointers; they are freed in the finally block.
                serverPtr = Marshal.StringToHGlobalUni(proxyServer ?? "");
                bypassPtr = Marshal.StringToHGlobalUni(proxyBypass ?? "");
                autoUrlPtr = Marshal.StringToHGlobalUni(autoConfigUrl ?? "");

                const int optionCount = 4;
                INTERNET_PER_CONN_OPTION[] options = new INTERNET_PER_CONN_OPTION[optionCount];

                options[0].dwOption = INTERNET_PER_CONN_FLAGS;
                // In PAC mode ApplyLocalProxy passes PROXY_TYPE_DIRECT |
                // PROXY_TYPE_AUTO_PROXY_URL, which is 0x5.
                options[0].Value.dwValue = flags;
                options[1].dwOption = INTERNET_PER_CONN_PROXY_SERVER;
                options[1].Value.pszValue = serverPtr;
                options[2].dwOption = INTERNET_PER_CONN_PROXY_BYPASS;
                options[2].Value.pszValue = bypassPtr;
                options[3].dwOption = INTERNET_PER_CONN_AUTOCONFIG_URL;
                options[3].Value.pszValue = autoUrlPtr;

                int optSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION));
                optionsPtr = Marshal.AllocCoTaskMem(optSize * optionCount);
                for (int i = 0; i < optionCount; i++)
                {
                    Marshal.StructureToPtr(options[i], new IntPtr(optionsPtr.ToInt64() + i * optSize), false);
                }

                INTERNET_PER_CONN_OPTION_LIST list = new INTERNET_PER_CONN_OPTION_LIST();
                list.dwSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION_LIST));
                list.pszConnection = IntPtr.Zero; // current LAN/RAS
                list.dwOptionCount = optionCount;
                list.dwOptionError = 0;
                list.pOptions = optionsPtr;

                listPtr = Marshal.AllocCoTaskMem(list.dwSize);
                Marshal.StructureToPtr(list, listPtr, false);

                // The length is the list struct's size alone; the options array is reached through
                // pOptions.
                bool ok = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, listPtr, list.dwSize);
                // Runs even when the set failed.
                NotifyWinInet();
                return ok;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (listPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(listPtr);
                if (optionsPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(optionsPtr);
                if (serverPtr != IntPtr.Zero) Marshal.FreeHGlobal(serverPtr);
                if (bypassPtr != IntPtr.Zero) Marshal.FreeHGlobal(bypassPtr);
                if (autoUrlPtr != IntPtr.Zero) Marshal.FreeHGlobal(autoUrlPtr);
            }
        }

        /// <summary>
        /// Restores or clears when a backup flag exists or the current server or autoconfig URL
        /// contains the local marker. Any exception is swallowed.
        /// </summary>
        public static void CleanupStaleProxyOnStartup()
        {
            try
            {
                bool hadBackup = false;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BACKUP_KEY, false))
                {
                    if (k != null && Convert.ToInt32(k.GetValue("SavedBySolraDor", 0)) == 1) hadBackup = true;
                }

                int flags; string server; string bypass; string auto;
                // The result is ignored: on failure the defaults are empty strings, so only the
                // backup flag can trigger the restore.
                QueryCurrentSystemProxy(out flags, out server, out bypass, out auto);

                bool currentIsSolraDor =
                    (server.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (auto.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) >= 0);

                if (hadBackup || currentIsSolraDor)
                {
                    RestoreOrClearProxy();
                }
            }
            catch { }
        }

        public static void ApplyLocalProxy(int port)
        {
            // Revision 1, full proxy mode, no forced domains.
            ApplyLocalProxy(port, 1, false, null);
        }

        public static void ApplyLocalProxy(int port, int pacRevision)
        {
            ApplyLocalProxy(port, pacRevision, false, null);
        }

        public static void ApplyLocalProxy(int port, int pacRevision, bool selectivePacOnly, List<string> forcedTunnelDomains)
        {
            try
            {
                int prevFlags; string prevServer; string prevBypass; string prevAuto;

                // If the query fails no backup is written, but the new settings are still applied.
                if (QueryCurrentSystemProxy(out prevFlags, out prevServer, out prevBypass, out prevAuto))
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BACKUP_KEY))
                    {
                        bool backupLooksLikeSolraDor =
                            prevServer.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            prevAuto.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) >= 0;

                        // The backup is written at most once: it is skipped when the flag is
                        // already 1, so repeated applies and reapplies from EnsureProxyHealthy
                        // keep the user's settings, and skipped when the current settings already
                        // contain the local marker.
                        if (k != null && Convert.ToInt32(k.GetValue("SavedBySolraDor", 0)) == 0 && !backupLooksLikeSolraDor)
                        {
                            // The flag marks the four values below as valid for
                            // RestoreOrClearProxy.
                            k.SetValue("SavedBySolraDor", 1, RegistryValueKind.DWord);
                            k.SetValue("PrevFlags", prevFlags, RegistryValueKind.DWord);
                            k.SetValue("ProxyServer", prevServer, RegistryValueKind.String);
                            k.SetValue("ProxyOverride", prevBypass, RegistryValueKind.String);
                            k.SetValue("AutoConfigUrl", prevAuto, RegistryValueKind.String);
                        }
                    }
                }

                string bypass = BuildBypassList(forcedTunnelDomains);
                if (selectivePacOnly)
                {
                    string pacUrl = "http://127.0.0.1:" + port + "/proxy.pac?r=" + pacRevision;
                    // The server is left empty, but the bypass list is still written.
                    SetPerConnectionProxy(PROXY_TYPE_DIRECT | PROXY_TYPE_AUTO_PROXY_URL, "", bypass, pacUrl);
                }
                else
                {
                    SetPerConnectionProxy(PROXY_TYPE_DIRECT | PROXY_TYPE_PROXY, "127.0.0.1:" + port, bypass, "");
                }
            }
            catch { }
        }

        public static void EnsureProxyHealthy(int port, int pacRevision, bool selectivePacOnly, List<string> forcedTunnelDomains)
        {
            // A non-positive port means there is nothing to check; a failed query below also
            // leaves the settings untouched.
            if (port <= 0) return;
            try
            {
                int flags; string server; string bypass; string auto;
                if (!QueryCurrentSystemProxy(out flags, out server, out bypass, out auto)) return;

                string expected = "127.0.0.1:" + port;
                if (selectivePacOnly)
                {
                    if ((flags & PROXY_TYPE_AUTO_PROXY_URL) == 0 ||
                        auto.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        ApplyLocalProxy(port, pacRevision, true, forcedTunnelDomains);
                    }
                }
                else
                {
                    if ((flags & PROXY_TYPE_PROXY) == 0 ||
                        (flags & PROXY_TYPE_AUTO_PROXY_URL) != 0 ||
                        !string.Equals(server.Trim(), expected, StringComparison.OrdinalIgnoreCase))
                    {
                        // The backup step inside ApplyLocalProxy is skipped here, because the flag
                        // is already 1 or the current settings contain the marker.
                        ApplyLocalProxy(port, pacRevision, false, forcedTunnelDomains);
                    }
                }
            }
            catch { }
        }

        public static void RestoreOrClearProxy()
        {
            try
            {
                bool restoredFromBackup = false;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BACKUP_KEY, false))
                {
                    if (k != null && Convert.ToInt32(k.GetValue("SavedBySolraDor", 0)) == 1)
                    {
                        // Missing values fall back to direct with empty strings.
                        int prevFlags = Convert.ToInt32(k.GetValue("PrevFlags", PROXY_TYPE_DIRECT));
                        string prevServer = Convert.ToString(k.GetValue("ProxyServer", "") ?? "");
                        string prevBypass = Convert.ToString(k.GetValue("ProxyOverride", "") ?? "");
                        string prevAuto = Convert.ToString(k.GetValue("AutoConfigUrl", "") ?? "");

                        bool looksLikeSolraDor =
                            prevServer.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            prevAuto.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) >= 0;

                        // A backup that holds the local marker is replaced by a plain direct
                        // setting instead of being restored.
                        if (looksLikeSolraDor)
                        {
                            prevFlags = PROXY_TYPE_DIRECT;
                            prevServer = "";
                            prevBypass = "";
                            prevAuto = "";
                        }

                        // The result is not checked; the key is deleted below either way.
                        SetPerConnectionProxy(prevFlags, prevServer, prevBypass, prevAuto);
                        restoredFromBackup = true;
                    }
                }

                if (restoredFromBackup)
                {
                    // Deleting the key lets the next ApplyLocalProxy take a fresh backup; a key
                    // that is already missing does not throw.
                    Registry.CurrentUser.DeleteSubKeyTree(BACKUP_KEY, false);
                }
                else
                {
                    // Without a backup, it clears only settings that contain the local marker and
                    // leaves other settings alone.
                    int flags; string server; string bypass; string auto;
                    if (QueryCurrentSystemProxy(out flags, out server, out bypass, out auto))
                    {
                        bool currentIsSolraDor =
                            server.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            auto.IndexOf("127.0.0.1:489", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (currentIsSolraDor)
                        {
                            SetPerConnectionProxy(PROXY_TYPE_DIRECT, "", "", "");
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called only from NotifyWinInet; lParam is marshalled as a Unicode string.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            uint Msg,
            UIntPtr wParam,
            string lParam,
            uint fuFlags,
            uint uTimeout,
            out UIntPtr lpdwResult);
    }
}
