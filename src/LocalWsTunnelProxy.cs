using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolraDor
{
    public class LocalWsTunnelProxy
    {
        private const int IO_BUF_SIZE = 32768;
        private const int MAX_POOLED_BUFFERS = 128;
        private const int TARGET_WARM_TLS = 16;
        private volatile string[] edgeIps = DEFAULT_EDGE_IPS;
        private volatile string[] rankedEdgeIps = DEFAULT_EDGE_IPS;
        private volatile bool running = false;
        private int activePort = 0;
        private int edgeCounter = 0;
        private int maskSeed = Environment.TickCount ^ 0x5A17C9E3;
        private int pacRevision = 1;
        private volatile byte[] cachedPacBytes = null;
        private volatile bool tunnelRoutingEnabled = true;
        private volatile int edgeStartOffset = 0;
        private volatile int routingStrategy = 0; /* 2 = full tunnel, 3 = off */
        private volatile bool cdnOverrideEnabled = false;
        private volatile string cdnOverrideIp = "";
        private volatile List<string> cdnOverrideDomains = new List<string>();
        private readonly object lockObj = new object();
        private volatile List<string> extraDomains = new List<string>();
        private readonly ConcurrentDictionary<string, long> forceTunnelUntil = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, long> verifiedDirectUntil = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentQueue<WarmTlsEntry> warmTlsQueue = new ConcurrentQueue<WarmTlsEntry>();
        private int warmRefillActive = 0;
        private sealed class WarmTlsEntry
        {
            public TcpClient Tcp;
            public SslStream Ssl;
            public long CreatedTicks;
        }
        private TcpListener listener;

        /* Shared lock-free buffer pool for the I/O paths */
        private static readonly ConcurrentBag<byte[]> bufferPool = new ConcurrentBag<byte[]>();
        private static int pooledBufferCount = 0;

        private static byte[] RentBuffer()
        {
            byte[] buf;
            if (bufferPool.TryTake(out buf))
            {
                Interlocked.Decrement(ref pooledBufferCount);
                return buf;
            }
            return new byte[IO_BUF_SIZE];
        }

        private static void ReturnBuffer(byte[] buf)
        {
            if (buf == null || buf.Length != IO_BUF_SIZE) return;
            if (Interlocked.Increment(ref pooledBufferCount) <= MAX_POOLED_BUFFERS)
            {
                bufferPool.Add(buf);
            }
            else
            {
                Interlocked.Decrement(ref pooledBufferCount);
            }
        }

        /* Fast lock-free XOR-shift pseudo random generator for WebSocket frame obfuscation masks */
        private uint NextFastMask()
        {
            int raw = Interlocked.Add(ref maskSeed, 1013904223);
            uint x = (uint)(raw == 0 ? unchecked((int)0x9E3779B9) : raw);
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            return x;
        }

        private void BumpPacCache()
        {
            Interlocked.Increment(ref pacRevision);
            cachedPacBytes = null;
        }

        public bool IsRunning { get { return running; } }
        public int Port { get { return activePort; } }
        public int PacRevision { get { return pacRevision; } }

        public void SetRoutingMode(bool enableTunnel, int preferredEdgeOffset)
        {
            SetRoutingMode(enableTunnel, preferredEdgeOffset, enableTunnel ? 0 : 3);
        }

        public bool IsTunnelRoutingEnabled { get { return tunnelRoutingEnabled; } }

        public void SetRoutingMode(bool enableTunnel, int preferredEdgeOffset, int strategy)
        {
            tunnelRoutingEnabled = enableTunnel;
            edgeStartOffset = Math.Max(0, preferredEdgeOffset);
            this.routingStrategy = enableTunnel ? Math.Max(0, Math.Min(2, strategy)) : 3;
            forceTunnelUntil.Clear();
            verifiedDirectUntil.Clear();
            BumpPacCache();
            if (running && enableTunnel)
            {
                TriggerWarmTlsRefill();
            }
        }

        public void SetCdnOverride(List<string> domains, string ip, bool enabled)
        {
            List<string> cleaned = new List<string>();
            if (domains != null)
            {
                foreach (string d in domains)
                {
                    if (!string.IsNullOrWhiteSpace(d))
                    {
                        string t = d.Trim().ToLowerInvariant().TrimStart('.');
                        if (Regex.IsMatch(t, "^[a-z0-9\\.\\-]+$")) cleaned.Add(t);
                    }
                }
            }
            cdnOverrideDomains = cleaned;
            cdnOverrideIp = (!string.IsNullOrWhiteSpace(ip) && Regex.IsMatch(ip.Trim(), "^\\d{1,3}(\\.\\d{1,3}){3}$")) ? ip.Trim() : "";
            cdnOverrideEnabled = enabled && !string.IsNullOrEmpty(cdnOverrideIp) && cleaned.Count > 0;
            BumpPacCache();
        }

        private static bool IsDomainInList(string host, List<string> domains)
        {
            if (string.IsNullOrWhiteSpace(host) || domains == null || domains.Count == 0) return false;
            string temp = host.Trim().ToLowerInvariant().TrimEnd('.');
            for (int i = 0; i < domains.Count; i++)
            {
                string d = domains[i];
                if (temp == d || temp.EndsWith("." + d, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public void SetExtraDomains(List<string> domains)
        {
            List<string> cleaned = new List<string>();
            if (domains != null)
            {
                foreach (string d in domains)
                {
                    if (!string.IsNullOrWhiteSpace(d))
                    {
                        string t = d.Trim().ToLowerInvariant().TrimStart('.');
                        if (Regex.IsMatch(t, "^[a-z0-9\\.\\-]+$")) cleaned.Add(t);
                    }
                }
            }
            extraDomains = cleaned;
            BumpPacCache();
        }

        public void SetEdgeIps(List<string> ips)
        {
            List<string> cleaned = new List<string>();
            if (ips != null)
            {
                foreach (string ip in ips)
                {
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        string trimmed = ip.Trim();
                        if (Regex.IsMatch(trimmed, "^\\d{1,3}(\\.\\d{1,3}){3}$") && !trimmed.StartsWith("104.16.", StringComparison.Ordinal)) cleaned.Add(trimmed);
                    }
                }
            }
            if (cleaned.Count > 0)
            {
                string[] entries = cleaned.ToArray();
                edgeIps = entries;
                rankedEdgeIps = entries;
                if (running)
                {
                    Task.Run(() => RankEdgesAndWarmPool());
                }
            }
        }

        public bool Start()
        {
            lock (lockObj)
            {
                if (running && listener != null) return true;

                try
                {
                    int minWorker, minIocp;
                    ThreadPool.GetMinThreads(out minWorker, out minIocp);
                    if (minWorker < 384 || minIocp < 384)
                    {
                        ThreadPool.SetMinThreads(Math.Max(minWorker, 384), Math.Max(minIocp, 384));
                    }
                    if (ServicePointManager.DefaultConnectionLimit < 512)
                    {
                        ServicePointManager.DefaultConnectionLimit = 512;
                    }
                }
                catch { }

                for (int port = 48920; port <= 48930; port++)
                {
                    try
                    {
                        TcpListener l = new TcpListener(IPAddress.Loopback, port);
                        l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                        l.Start(512);
                        listener = l;
                        activePort = port;
                        running = true;
                        BumpPacCache();

                        Task.Run(() => AcceptLoopAsync(l));
                        Task.Run(() => PreWarmStartupState());
                        Task.Run(() => KeepWarmPoolLoopAsync());
                        return true;
                    }
                    catch
                    {
                        /* Another process may already own loopback:port; keep probing. */
                    }
                }
                return false;
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                running = false;
                activePort = 0;
                if (listener != null)
                {
                    try { listener.Stop(); } catch { }
                    listener = null;
                }
            }
            DrainWarmTlsPool();
        }

        private void DrainWarmTlsPool()
        {
            WarmTlsEntry stale;
            while (warmTlsQueue.TryDequeue(out stale))
            {
                if (stale != null)
                {
                    try { if (stale.Ssl != null) stale.Ssl.Dispose(); } catch { }
                    try { if (stale.Tcp != null) stale.Tcp.Close(); } catch { }
                }
            }
        }

        private void PreWarmStartupState()
        {
            RankEdgesAndWarmPool();
        }

        private async Task KeepWarmPoolLoopAsync()
        {
            TimeSpan maxAge = TimeSpan.FromSeconds(45);  /* pool-side discard */
            while (running)
            {
                await Task.Delay(18000).ConfigureAwait(false);
                if (!running) break;
                if (!tunnelRoutingEnabled || routingStrategy == 3)
                {
                    continue;
                }
                try
                {
                    long now = DateTime.UtcNow.Ticks;
                    int drained = warmTlsQueue.Count;
                    for (int i = 0; i < drained; i++)
                    {
                        WarmTlsEntry e;
                        if (!warmTlsQueue.TryDequeue(out e)) break;
                        bool keep = false;
                        if (e != null && e.Tcp != null && e.Ssl != null
                            && now - e.CreatedTicks < maxAge.Ticks
                            && e.Tcp.Connected)
                        {
                            try
                            {
                                Socket s = e.Tcp.Client;
                                /* A readable socket with no data means the peer has closed it. */
                                keep = s != null && (!s.Poll(0, SelectMode.SelectRead) || s.Available != 0);
                            }
                            catch { keep = false; }
                        }
                        if (keep) warmTlsQueue.Enqueue(e);
                        else if (e != null)
                        {
                            try { if (e.Ssl != null) e.Ssl.Dispose(); } catch { }
                            try { if (e.Tcp != null) e.Tcp.Close(); } catch { }
                        }
                    }
                    TriggerWarmTlsRefill();
                }
                catch { }
            }
        }

        private void RankEdgesAndWarmPool()
        {
            try
            {
                string[] sourceEdges = edgeIps;
                if (sourceEdges == null || sourceEdges.Length == 0) sourceEdges = DEFAULT_EDGE_IPS;
                int count = sourceEdges.Length;
                long[] latencies = new long[count];
                var tasks = new Task[count];
                for (int idx = 0; idx < count; idx++)
                {
                    int captureIdx = idx;
                    string ip = sourceEdges[captureIdx];
                    tasks[captureIdx] = Task.Run(delegate()
                    {
                        TcpClient tcp = null;
                        try
                        {
                            Stopwatch sw = Stopwatch.StartNew();
                            tcp = new TcpClient();
                            tcp.NoDelay = true;
                            IAsyncResult ar = tcp.BeginConnect(ip, 443, null, null);
                            if (ar.AsyncWaitHandle.WaitOne(1800, false) && tcp.Connected)
                            {
                                tcp.EndConnect(ar);
                                sw.Stop();
                                latencies[captureIdx] = Math.Max(1L, sw.ElapsedMilliseconds);
                            }
                            else
                            {
                                latencies[captureIdx] = 99999L;
                            }
                        }
                        catch { latencies[captureIdx] = 99999L; }
                        finally { if (tcp != null) { try { tcp.Close(); } catch { } } }
                    });
                }
                try { Task.WaitAll(tasks, 2200); } catch { }
                string[] ordered = (string[])sourceEdges.Clone();
                long[] sortedLatencies = (long[])latencies.Clone();
                Array.Sort(sortedLatencies, ordered);
                rankedEdgeIps = ordered;
            }
            catch { }
            if (running && tunnelRoutingEnabled)
            {
                TriggerWarmTlsRefill();
            }
        }

        private void TriggerWarmTlsRefill()
        {
            if (!running || !tunnelRoutingEnabled || routingStrategy == 3) return;
            if (Interlocked.CompareExchange(ref warmRefillActive, 1, 0) != 0) return;
            Task.Run(delegate
            {
                try
                {
                    int deficit = TARGET_WARM_TLS - warmTlsQueue.Count;
                    if (deficit <= 0) return;
                    int toMake = Math.Min(4, deficit);
                    var parts = new Task[toMake];
                    for (int i = 0; i < toMake; i++)
                    {
                        parts[i] = Task.Run(delegate
                        {
                            while (running && tunnelRoutingEnabled && routingStrategy != 3 && warmTlsQueue.Count < TARGET_WARM_TLS)
                            {
                                WarmTlsEntry e = CreateConnectedTlsSocket();
                                if (e == null) return;
                                warmTlsQueue.Enqueue(e);
                            }
                        });
                    }
                    Task.WaitAll(parts, 8000);
                }
                catch { }
                finally { Interlocked.Exchange(ref warmRefillActive, 0); }
            });
        }

        private WarmTlsEntry CreateConnectedTlsSocket()
        {
            string[] sourceEdges = rankedEdgeIps;
            if (sourceEdges == null || sourceEdges.Length == 0) sourceEdges = DEFAULT_EDGE_IPS;
            int startIndex = edgeStartOffset % sourceEdges.Length;
            for (int i = 0; i < sourceEdges.Length; i++)
            {
                if (!running) return null;
                string ip = sourceEdges[(startIndex + i) % sourceEdges.Length];
                TcpClient tcp = null;
                SslStream ssl = null;
                try
                {
                    tcp = new TcpClient();
                    tcp.NoDelay = true;
                    tcp.ReceiveBufferSize = 65536;
                    tcp.SendBufferSize = 65536;
                    tcp.ReceiveTimeout = 60000;
                    tcp.SendTimeout = 60000;
                    IAsyncResult ar = tcp.BeginConnect(ip, 443, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(2800, false) || !tcp.Connected)
                    {
                        try { tcp.Close(); } catch { }
                        continue;
                    }
                    tcp.EndConnect(ar);
                    ssl = new SslStream(tcp.GetStream(), false);
                    ssl.AuthenticateAsClient("relay-gateway.example", null, System.Security.Authentication.SslProtocols.Tls12, false);
                    return new WarmTlsEntry
                    {
                        Tcp = tcp,
                        Ssl = ssl,
                        CreatedTicks = DateTime.UtcNow.Ticks
                    };
                }
                catch
                {
                    if (ssl != null) { try { ssl.Dispose(); } catch { } }
                    if (tcp != null) { try { tcp.Close(); } catch { } }
                }
            }
            return null;
        }

        /* Takes the first still-usable warm connection from the pool; stale ones are closed. */
        private WarmTlsEntry PopFreshWarmTlsSocket()
        {
            long maxAgeTicks = TimeSpan.FromSeconds(45).Ticks;
            long now = DateTime.UtcNow.Ticks;
            WarmTlsEntry e;
            while (warmTlsQueue.TryDequeue(out e))
            {
                if (e == null || e.Tcp == null || e.Ssl == null) continue;
                bool fresh = now - e.CreatedTicks < maxAgeTicks && e.Tcp.Connected;
                if (fresh)
                {
                    try
                    {
                        Socket s = e.Tcp.Client;
                        if (s != null && (!s.Poll(0, SelectMode.SelectRead) || s.Available != 0))
                        {
                            TriggerWarmTlsRefill();
                            return e;
                        }
                    }
                    catch { }
                }
                try { e.Ssl.Dispose(); } catch { }
                try { e.Tcp.Close(); } catch { }
            }
            TriggerWarmTlsRefill();
            return null;
        }

        private async Task AcceptLoopAsync(TcpListener activeListener)
        {
            while (running)
            {
                TcpClient captured = null;
                bool error = false;
                try
                {
                    captured = await activeListener.AcceptTcpClientAsync().ConfigureAwait(false);
                    captured.NoDelay = true;
                    captured.ReceiveBufferSize = 262144;
                    captured.SendBufferSize = 262144;
                    Task.Run(() => HandleClient(captured));
                }
                catch
                {
                    if (captured != null) { try { captured.Close(); } catch { } }
                    if (!running) break;
                    error = true;
                }
                if (error) await Task.Delay(15).ConfigureAwait(false);
            }
        }

        private byte[] GetOrBuildPacScriptBytes()
        {
            byte[] cached = cachedPacBytes;
            if (cached != null && cached.Length > 0) return cached;

            int activePortValue = activePort;
            bool useTunnel = tunnelRoutingEnabled && routingStrategy != 3;
            StringBuilder sb = new StringBuilder(4096);
            if (!useTunnel)
            {
                List<string> direct = new List<string>();
                List<string> cdnD = cdnOverrideDomains;
                if (cdnOverrideEnabled && cdnD != null)
                {
                    for (int i = 0; i < cdnD.Count; i++) direct.Add(cdnD[i]);
                }
                sb.Append("var C=[");
                for (int i = 0; i < direct.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('\"').Append(direct[i]).Append('\"');
                }
                sb.Append("];\n");
                sb.Append("function FindProxyForURL(url,host){\n");
                sb.Append("if(!host)return \"DIRECT\";\n");
                sb.Append("var h=host.toLowerCase();\n");
                sb.Append("if(h.charAt(h.length-1)===\".\")h=h.substring(0,h.length-1);\n");
                sb.Append("for(var i=0;i<C.length;i++){var d=C[i];if(h===d||(h.length>d.length&&h.substring(h.length-d.length-1)===\".\"+d))return \"PROXY 127.0.0.1:").Append(activePortValue).Append("\";}\n");
                sb.Append("return \"DIRECT\";\n}\n");
            }
            else
            {
                HashSet<string> userExtras = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<string> ud = extraDomains;
                if (ud != null)
                {
                    for (int i = 0; i < ud.Count; i++) userExtras.Add(ud[i]);
                }

                sb.Append("var D={");
                bool first = true;
                for (int i = 0; i < DIRECT_BYPASS_SUFFIXES.Length; i++)
                {
                    string s = DIRECT_BYPASS_SUFFIXES[i];
                    if (userExtras.Contains(s)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('\"').Append(s).Append("\":1");
                }
                sb.Append("};\n");
                sb.Append("function FindProxyForURL(url,host){\n");
                sb.Append("if(!host)return \"DIRECT\";\n");
                sb.Append("var h=host.toLowerCase();\n");
                sb.Append("if(h.charAt(h.length-1)===\".\")h=h.substring(0,h.length-1);\n");
                sb.Append("if(h===\"localhost\"||h===\"::1\"||isPlainHostName(h))return \"DIRECT\";\n");
                sb.Append("if(/^(127\\.|10\\.|192\\.168\\.|169\\.254\\.|172\\.(1[6-9]|2[0-9]|3[0-1])\\.)/.test(h))return \"DIRECT\";\n");
                sb.Append("if(h.length>3&&h.substring(h.length-3)===\".tr\")return \"DIRECT\";\n");
                sb.Append("if(h.length>6&&(h.substring(h.length-6)===\".local\"||h.substring(h.length-5)===\".arpa\"))return \"DIRECT\";\n");
                sb.Append("var p=h;\n");
                sb.Append("while(true){if(D[p]===1)return \"DIRECT\";var idx=p.indexOf(\".\");if(idx<0)break;p=p.substring(idx+1);}\n");
                sb.Append("return \"PROXY 127.0.0.1:").Append(activePortValue).Append("\";\n}\n");
            }
            byte[] bytes = Encoding.ASCII.GetBytes(sb.ToString());
            cachedPacBytes = bytes;
            return bytes;
        }

        private static bool IsLoopbackOrPrivateHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return true;
            string n = host.Trim().ToLowerInvariant().TrimEnd('.');
            if (n == "localhost" || n == "::1" || n.EndsWith(".local", StringComparison.Ordinal) || n.EndsWith(".internal", StringComparison.Ordinal) || n == "relay-gateway.example" || n.EndsWith(".relay-gateway.example", StringComparison.Ordinal)) return true;
            IPAddress ip;
            if (IPAddress.TryParse(n, out ip))
            {
                if (IPAddress.IsLoopback(ip)) return true;
                byte[] b = ip.GetAddressBytes();
                if (b.Length == 4)
                {
                    if (b[0] == 10 || b[0] == 127 || b[0] == 0) return true;
                    if (b[0] == 192 && b[1] == 168) return true;
                    if (b[0] == 169 && b[1] == 254) return true;
                    if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
                }
            }
            return false;
        }

        private static readonly string[] DEFAULT_EDGE_IPS = { "104.21.62.43", "172.67.219.246", "104.21.48.1", "172.67.160.1" };
        private static readonly int[] ALLOWED_TUNNEL_PORTS = { 80, 443, 2053, 2083, 2087, 2096, 8080, 8443, 8880 };

        private static readonly string[] DIRECT_BYPASS_SUFFIXES = {
            // OWN production domains (always DIRECT)
            "relay-gateway.example", "short-links.example", "profile-links.example", "mirror-links.example",
            // Google services (YouTube, Search, Cloud)
            "youtube.com", "googlevideo.com", "ytimg.com", "ggpht.com", "youtu.be",
            "youtube-nocookie.com", "google.com", "gstatic.com", "googleapis.com",
            "googleusercontent.com", "gvt1.com", "gvt2.com", "1e100.net",
            // Netflix / streaming
            "netflix.com", "nflxvideo.net", "nflximg.net", "nflxso.net", "nflxext.com",
            "twitch.tv", "ttvnw.net", "jtvnw.net", "live-video.net",
            // Spotify / audio
            "spotify.com", "scdn.co", "spotifycdn.com",
            // Disney / Amazon / Prime
            "disneyplus.com", "bamgrid.com", "primevideo.com", "pv-cdn.net", "aiv-cdn.net",
            // Steam / Valve Games
            "steampowered.com", "steamcommunity.com", "steamstatic.com", "steamcontent.com",
            "steamserver.net", "steamusercontent.com", "valve.net",
            // Epic Games / Unreal / Fortnite
            "epicgames.com", "unrealengine.com", "fortnite.com", "easyanticheat.net",
            // Riot Games / League / Valorant
            "riotgames.com", "riotcdn.net", "leagueoflegends.com", "valorant.com", "pvp.net",
            // EA Games / Origin
            "ea.com", "origin.com", "tnt-ea.com",
            // Ubisoft / Blizzard / Activision
            "ubisoft.com", "ubi.com", "battle.net", "blizzard.com",
            // Xbox / PlayStation / Nintendo
            "xbox.com", "xboxlive.com", "gamepass.com", "playstation.com", "playstation.net", "sonyentertainmentnetwork.com",
            // Microsoft
            "microsoft.com", "windows.com", "windowsupdate.com", "microsoftonline.com", "live.com",
            "office.com", "office365.com", "bing.com", "msn.com", "msftconnecttest.com", "msftncsi.com",
            "azure.com", "azureedge.net", "visualstudio.com", "aka.ms",
            // Developer tools / Git
            "github.com", "githubusercontent.com", "githubassets.com", "npmjs.org", "npmjs.com", "nuget.org",
            // Apple / iCloud
            "apple.com", "icloud.com", "mzstatic.com", "cdn-apple.com", "aaplimg.com",
            // Social / Messaging / Certificates
            "whatsapp.com", "whatsapp.net", "facebook.com", "fbcdn.net", "instagram.com", "cdninstagram.com",
            "tiktok.com", "tiktokcdn.com", "byteoversea.com", "ibytedtos.com",
            // Turkish e-commerce / finance / payments (lag-prone)
            "trendyol.com", "dsmcdn.com", "hepsiburada.com", "hbrcdn.com", "sahibinden.com", "n11.com",
            "yemeksepeti.com", "getir.com", "ciceksepeti.com", "papara.com", "enpara.com", "akbank.com",
            // Certificates (important for Firefox certificate validation)
            "digicert.com", "sectigo.com", "letsencrypt.org", "lencr.org", "verisign.com", "globalsign.com"
        };

        private static bool IsDirectBypassDomain(string host, List<string> dynamicForced)
        {
            if (string.IsNullOrWhiteSpace(host)) return true;
            string h = host.Trim().ToLowerInvariant().TrimEnd('.');
            if (IsLoopbackOrPrivateHost(h)) return true;
            
            /* Turkish government and core infrastructure domains must always bypass the tunnel (break-exempt) */
            if (h.EndsWith(".tr", StringComparison.Ordinal)) return true;
            
            /* User-listed domains always go through the tunnel */
            if (dynamicForced != null)
            {
                for (int i = 0; i < dynamicForced.Count; i++)
                {
                    string d = dynamicForced[i];
                    if (h == d || h.EndsWith("." + d, StringComparison.Ordinal)) return false;
                }
            }
            
            for (int i = 0; i < DIRECT_BYPASS_SUFFIXES.Length; i++)
            {
                string d = DIRECT_BYPASS_SUFFIXES[i];
                if (h == d || h.EndsWith("." + d, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private bool IsHostMarkedTunnel(string host)
        {
            if (String.IsNullOrEmpty(host)) return false;
            long until;
            if (forceTunnelUntil.TryGetValue(host, out until))
            {
                return until > DateTime.UtcNow.Ticks;
            }
            return false;
        }

        private void HandleClient(TcpClient localClient)
        {
            if (localClient == null) return;
            byte[] headerBuf = RentBuffer();
            try
            {
                localClient.ReceiveTimeout = 60000;
                localClient.SendTimeout = 60000;
                NetworkStream localStream = localClient.GetStream();

                int totalRead = 0;
                int headerEnd = -1;
                while (totalRead < 16384)
                {
                    int n = localStream.Read(headerBuf, totalRead, 16384 - totalRead);
                    if (n <= 0) { localClient.Close(); return; }
                    totalRead += n;
                    headerEnd = FindHeaderEnd(headerBuf, totalRead);
                    if (headerEnd >= 0) break;
                }
                if (headerEnd < 0) { localClient.Close(); return; }

                string headerText = Encoding.ASCII.GetString(headerBuf, 0, headerEnd);
                string[] lines = headerText.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (lines.Length == 0) { localClient.Close(); return; }

                string[] requestLine = lines[0].Split(' ');
                if (requestLine.Length < 2) { localClient.Close(); return; }
                string method = requestLine[0].Trim().ToUpperInvariant();
                string target = requestLine[1].Trim();

                /* Bytes the client sent right after the headers in the same read are forwarded upstream verbatim. */
                int extraOffset = headerEnd + 4;
                int extraLen = totalRead - extraOffset;

                /* Simple proxy PAC endpoint for browser compatibility */
                if (method == "GET" && (target.StartsWith("/proxy.pac", StringComparison.OrdinalIgnoreCase) || target.IndexOf("/proxy.pac", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    byte[] bodyBytes = GetOrBuildPacScriptBytes();
                    string resp = "HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\nCache-Control: no-cache, no-store\r\nContent-Length: " + bodyBytes.Length + "\r\nConnection: close\r\n\r\n";
                    byte[] respBytes = Encoding.ASCII.GetBytes(resp);
                    localStream.Write(respBytes, 0, respBytes.Length);
                    localStream.Write(bodyBytes, 0, bodyBytes.Length);
                    localClient.Close();
                    return;
                }

                if (method == "CONNECT")
                {
                    string host; int port;
                    ParseHostPort(target, 443, out host, out port);
                    if (String.IsNullOrEmpty(host)) { localClient.Close(); return; }

                    /* Loopback / private targets are refused; only the relay's own domain is connected directly. */
                    if (IsLoopbackOrPrivateHost(host))
                    {
                        if (string.Equals(host, "relay-gateway.example", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".relay-gateway.example", StringComparison.OrdinalIgnoreCase))
                        {
                            HandleDirectConnect(localClient, localStream, host, port, headerBuf, extraOffset, extraLen);
                        }
                        else
                        {
                            localClient.Close();
                        }
                        return;
                    }

                    if (port == 443 && cdnOverrideEnabled && IsDomainInList(host, cdnOverrideDomains))
                    {
                        if (tunnelRoutingEnabled && routingStrategy != 3 && (routingStrategy == 2 || IsHostMarkedTunnel(host)))
                        {
                            HandleWsTunnelConnect(localClient, localStream, host, port, headerBuf, extraOffset, extraLen, false);
                        }
                        else
                        {
                            HandleCdnConnectWithFallback(localClient, localStream, host, cdnOverrideIp, headerBuf, extraOffset, extraLen);
                        }
                    }
                    else if (tunnelRoutingEnabled && routingStrategy != 3 && Array.IndexOf(ALLOWED_TUNNEL_PORTS, port) >= 0 && !IsDirectBypassDomain(host, extraDomains))
                    {
                        HandleWsTunnelConnect(localClient, localStream, host, port, headerBuf, extraOffset, extraLen, false);
                    }
                    else
                    {
                        HandleDirectConnect(localClient, localStream, host, port, headerBuf, extraOffset, extraLen);
                    }
                }
                else
                {
                    HandleDirectHttp(localClient, localStream, lines, headerBuf, extraOffset, extraLen);
                }
            }
            catch
            {
                try { localClient.Close(); } catch { }
            }
            finally
            {
                ReturnBuffer(headerBuf);
            }
        }

        private static int FindHeaderEnd(byte[] buf, int len)
        {
            for (int i = 0; i <= len - 4; i++)
            {
                if (buf[i] == 0x0D && buf[i + 1] == 0x0A && buf[i + 2] == 0x0D && buf[i + 3] == 0x0A) return i;
            }
            return -1;
        }

        private static void ParseHostPort(string raw, int defaultPort, out string host, out int port)
        {
            host = ""; port = defaultPort;
            if (String.IsNullOrWhiteSpace(raw)) return;
            string t = raw.Trim();
            if (t.StartsWith("["))
            {
                int close = t.IndexOf(']');
                if (close > 1) {
                    host = t.Substring(1, close - 1);
                    if (close + 2 < t.Length && t[close + 1] == ':')
                    {
                        int p;
                        if (Int32.TryParse(t.Substring(close + 2), out p) && p > 0 && p <= 65535) port = p;
                    }
                }
            }
            else
            {
                int colon = t.LastIndexOf(':');
                if (colon > 0) {
                    int p;
                    if (Int32.TryParse(t.Substring(colon + 1), out p) && p > 0 && p <= 65535) { host = t.Substring(0, colon); port = p; return; }
                }
                host = t;
            }
        }

        /* Reads the complete client's initial payload. If the data begins with a TLS ClientHello,
         * keep reading until the complete TLS record is available. This ensures the subsequent CDN route receives exactly
         * the first encrypted segment and retains access to ALPN and SNI routing. */
        private static int ReadCompleteInitialPayload(NetworkStream localStream, byte[] preBuf, int preOffset, int preLen, byte[] destBuf)
        {
            int totalRead = 0;
            if (preLen > 0)
            {
                int copyLen = Math.Min(preLen, destBuf.Length);
                Buffer.BlockCopy(preBuf, preOffset, destBuf, 0, copyLen);
                totalRead = copyLen;
            }

            int origRt = localStream.ReadTimeout;
            localStream.ReadTimeout = 12000;
            try
            {
                while (totalRead == 0)
                {
                    int n = localStream.Read(destBuf, 0, destBuf.Length);
                    if (n <= 0) return 0;
                    totalRead += n;
                }

                if (totalRead >= 5 && destBuf[0] == 0x16 && destBuf[1] == 0x03)
                {
                    int recLen = (destBuf[3] << 8) | destBuf[4];
                    int needed = 5 + recLen;
                    if (recLen > 0 && needed <= destBuf.Length)
                    {
                        while (totalRead < needed)
                        {
                            int n2 = localStream.Read(destBuf, totalRead, needed - totalRead);
                            if (n2 <= 0) break;
                            totalRead += n2;
                        }
                    }
                }
            }
            finally
            {
                localStream.ReadTimeout = origRt;
            }
            return totalRead;
        }

        private static int FindCaseInsensitiveAscii(byte[] hay, int start, int len, byte[] lowerNeedle)
        {
            if (lowerNeedle == null || lowerNeedle.Length == 0 || len < lowerNeedle.Length) return -1;
            int limit = start + len - lowerNeedle.Length;
            for (int i = start; i <= limit; i++)
            {
                bool ok = true;
                for (int k = 0; k < lowerNeedle.Length; k++)
                {
                    byte b = hay[i + k];
                    if (b >= (byte)'A' && b <= (byte)'Z') b = (byte)(b + 32);
                    if (b != lowerNeedle[k]) { ok = false; break; }
                }
                if (ok) return i;
            }
            return -1;
        }

        private static void WriteTlsRecordSegment(Socket sock, byte maj, byte min, byte[] payload, int off, int segLen)
        {
            if (segLen <= 0) return;
            byte[] rec = new byte[5 + segLen];
            rec[0] = 0x16;
            rec[1] = maj;
            rec[2] = min;
            rec[3] = (byte)((segLen >> 8) & 0xFF);
            rec[4] = (byte)(segLen & 0xFF);
            Buffer.BlockCopy(payload, off, rec, 5, segLen);
            sock.Send(rec, 0, rec.Length, SocketFlags.None);
        }

        /* Sends the ClientHello so that the host name is not carried in one piece: either as two TLS records
         * split inside the host name, or as one record written in several TCP sends split at the same point. */
        private static void SendDesyncedClientHello(Socket remoteSock, string targetHost, byte[] helloBuf, int helloLen, bool aggressiveTlsSplit)
        {
            if (helloLen > 12 && helloBuf[0] == 0x16 && helloBuf[1] == 0x03)
            {
                int recLen = (helloBuf[3] << 8) | helloBuf[4];
                if (recLen > 8 && 5 + recLen <= helloLen)
                {
                    byte maj = helloBuf[1];
                    byte min = helloBuf[2];
                    int hsPayloadOffset = 5;
                    byte[] needle = Encoding.ASCII.GetBytes(targetHost.ToLowerInvariant());
                    int hostInPayload = FindCaseInsensitiveAscii(helloBuf, hsPayloadOffset, recLen, needle);
                    int splitInPayload = (hostInPayload > hsPayloadOffset + 5)
                        ? (hostInPayload - hsPayloadOffset + Math.Max(1, needle.Length / 2))
                        : Math.Min(recLen / 2, 32);
                    if (splitInPayload < 6) splitInPayload = Math.Min(recLen - 1, 6);
                    if (aggressiveTlsSplit && splitInPayload >= 6 && splitInPayload < recLen)
                    {
                        WriteTlsRecordSegment(remoteSock, maj, min, helloBuf, hsPayloadOffset, splitInPayload);
                        WriteTlsRecordSegment(remoteSock, maj, min, helloBuf, hsPayloadOffset + splitInPayload, recLen - splitInPayload);
                        int rest = helloLen - (5 + recLen);
                        if (rest > 0) remoteSock.Send(helloBuf, 5 + recLen, rest, SocketFlags.None);
                        return;
                    }
                    int cut = hsPayloadOffset + splitInPayload;
                    if (cut >= helloLen) cut = Math.Max(3, helloLen / 2);
                    remoteSock.Send(helloBuf, 0, 2, SocketFlags.None);
                    if (cut > 260) {
                        remoteSock.Send(helloBuf, 2, 200, SocketFlags.None);
                        remoteSock.Send(helloBuf, 202, cut - 202, SocketFlags.None);
                    } else {
                        remoteSock.Send(helloBuf, 2, cut - 2, SocketFlags.None);
                    }
                    remoteSock.Send(helloBuf, cut, helloLen - cut, SocketFlags.None);
                    return;
                }
            }
            remoteSock.Send(helloBuf, 0, helloLen, SocketFlags.None);
        }

        /* Returns true when an unencrypted TLS alert record (0x15) appears before any application data record (0x17). */
        private static bool HasUnencryptedTlsAlert(byte[] buf, int len)
        {
            int offset = 0;
            while (offset + 5 <= len)
            {
                byte rt = buf[offset];
                byte maj = buf[offset + 1];
                if (maj != 0x03) break; /* not TLS stream */
                int recLen = (buf[offset + 3] << 8) | buf[offset + 4];
                if (recLen < 0 || recLen > 18432) break; /* bogus length, bail out */
                if (rt == 0x15) return true; /* unencrypted alert */
                if (rt == 0x17) break; /* application data reached */
                offset += 5 + recLen;
            }
            return false;
        }

        /* Reads the server's first flight and accepts it only if it starts with a ServerHello and carries no alert.
         * Unless skipped, waits up to 25ms for more data to catch an alert or a reset. Returns the bytes read or -1. */
        private static int ReceiveVerifiedServerHello(Socket rawSock, byte[] peekBuf, bool skipPassiveRstGuard)
        {
            int total = rawSock.Receive(peekBuf, 0, peekBuf.Length, SocketFlags.None);
            if (total < 6) return -1;
            if (peekBuf[0] != 0x16 || peekBuf[1] != 0x03) return -1; /* not a handshake record */
            if (peekBuf[5] != 0x02) return -1; /* not a ServerHello */
            if (HasUnencryptedTlsAlert(peekBuf, total)) return -1;

            if (!skipPassiveRstGuard)
            {
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 25 && total < peekBuf.Length - 4096)
                {
                    int rem = (int)(25 - sw.ElapsedMilliseconds);
                    if (rem <= 0) break;
                    if (!rawSock.Poll(rem * 1000, SelectMode.SelectRead)) break;
                    int got = rawSock.Receive(peekBuf, total, peekBuf.Length - total, SocketFlags.None);
                    if (got <= 0) return -1;
                    total += got;
                    if (HasUnencryptedTlsAlert(peekBuf, total)) return -1;
                }
            }
            return total;
        }

        /* Routes the host (and the optional key) through the tunnel for the next 30 minutes. */
        private void MarkHostForTunnel(string host, string ipKey)
        {
            long until = (DateTime.UtcNow + TimeSpan.FromMinutes(30)).Ticks;
            if (!String.IsNullOrEmpty(host))
            {
                long removed;
                verifiedDirectUntil.TryRemove(host, out removed);
                forceTunnelUntil[host] = until;
            }
            if (!String.IsNullOrEmpty(ipKey))
            {
                forceTunnelUntil[ipKey] = until;
            }
        }

        private void HandleCdnConnectWithFallback(TcpClient localClient, NetworkStream localStream, string originalHost, string targetIp, byte[] extraBuf, int extraOffset, int extraLen)
        {
            localStream.Write(CONNECT_OK_BYTES, 0, CONNECT_OK_BYTES.Length);

            byte[] helloBuf = RentBuffer();
            try
            {
                int helloLen = ReadCompleteInitialPayload(localStream, extraBuf, extraOffset, extraLen, helloBuf);
                if (helloLen <= 0) { localClient.Close(); return; }

                long vUntil;
                bool skipRstGuard = verifiedDirectUntil.TryGetValue(originalHost, out vUntil) && vUntil > DateTime.UtcNow.Ticks;

                TcpClient directTcp = null;
                byte[] peekBuf = RentBuffer();
                try
                {
                    try
                    {
                        directTcp = new TcpClient();
                        directTcp.NoDelay = true;
                        directTcp.ReceiveBufferSize = 262144;
                        directTcp.SendBufferSize = 262144;
                        IAsyncResult ar = directTcp.BeginConnect(targetIp, 443, null, null);
                        if (ar.AsyncWaitHandle.WaitOne(1400, false) && directTcp.Connected)
                        {
                            directTcp.EndConnect(ar);
                            Socket remoteSock = directTcp.Client;
                            remoteSock.ReceiveTimeout = 1400;
                            remoteSock.SendTimeout = 5000;
                            SendDesyncedClientHello(remoteSock, originalHost, helloBuf, helloLen, false);
                            int got = ReceiveVerifiedServerHello(remoteSock, peekBuf, skipRstGuard);
                            if (got > 0)
                            {
                                verifiedDirectUntil[originalHost] = (DateTime.UtcNow + TimeSpan.FromMinutes(30)).Ticks;
                                remoteSock.ReceiveTimeout = 60000;
                                remoteSock.SendTimeout = 60000;
                                localStream.Write(peekBuf, 0, got);
                                ReturnBuffer(peekBuf); peekBuf = null;
                                ReturnBuffer(helloBuf); helloBuf = null;
                                BridgeStreamsMonitored(localClient, localStream, directTcp, directTcp.GetStream(), originalHost, "");
                                return;
                            }
                        }
                        if (directTcp != null) { try { directTcp.Close(); } catch { } }
                        directTcp = null;
                    }
                    catch
                    {
                        if (directTcp != null)
                        {
                            try { directTcp.Close(); } catch { }
                            directTcp = null;
                        }
                    }
                }
                finally
                {
                    if (peekBuf != null) ReturnBuffer(peekBuf);
                }

                /* Direct attempt failed: remember the host for the tunnel and relay this connection through it. */
                MarkHostForTunnel(originalHost, "");
                HandleWsTunnelConnect(localClient, localStream, originalHost, 443, helloBuf, 0, helloLen, true);
            }
            finally
            {
                if (helloBuf != null) ReturnBuffer(helloBuf);
            }
        }

        private void HandleDirectConnect(TcpClient localClient, NetworkStream localStream, string host, int port, byte[] extraBuf, int extraOffset, int extraLen)
        {
            TcpClient remote = null;
            try
            {
                remote = new TcpClient();
                remote.NoDelay = true;
                remote.ReceiveBufferSize = 65536;
                remote.SendBufferSize = 65536;
                remote.ReceiveTimeout = 60000;
                remote.SendTimeout = 60000;
                IAsyncResult ar = remote.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(7000, false) || !remote.Connected)
                {
                    SendErrorAndClose(localClient, localStream, "502 Bad Gateway");
                    return;
                }
                remote.EndConnect(ar);
                NetworkStream ns = remote.GetStream();
                localStream.Write(CONNECT_OK_BYTES, 0, CONNECT_OK_BYTES.Length);
                if (extraLen > 0) ns.Write(extraBuf, extraOffset, extraLen);
                BridgeStreamsPooled(localClient, localStream, remote, ns);
            }
            catch
            {
                if (remote != null) { try { remote.Close(); } catch { } }
                SendErrorAndClose(localClient, localStream, "502 Bad Gateway");
            }
        }

        private void HandleDirectHttp(TcpClient localClient, NetworkStream localStream, string[] lines, byte[] extraBuf, int extraOffset, int extraLen)
        {
            TcpClient remote = null;
            try
            {
                string[] parts = lines[0].Split(' ');
                if (parts.Length < 3) { localClient.Close(); return; }
                Uri url;
                if (!Uri.TryCreate(parts[1], UriKind.Absolute, out url)) { localClient.Close(); return; }
                string host = url.Host;
                int port = url.Port > 0 ? url.Port : 80;
                if (IsLoopbackOrPrivateHost(host)) { localClient.Close(); return; }
                StringBuilder sb = new StringBuilder();
                sb.Append(parts[0]).Append(" ").Append(url.PathAndQuery).Append(" ").Append(parts[2]).Append("\r\n");
                for (int i = 1; i < lines.Length; i++)
                {
                    string l = lines[i];
                    if (String.IsNullOrEmpty(l)) continue;
                    if (l.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)) sb.Append("Connection:").Append(l.Substring(17)).Append("\r\n");
                    else if (!l.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase)) sb.Append(l).Append("\r\n");
                }
                sb.Append("\r\n");
                byte[] forwarded = Encoding.ASCII.GetBytes(sb.ToString());
                byte[] httpReq;
                if (tunnelRoutingEnabled && routingStrategy != 3 && port == 80 && !IsDirectBypassDomain(host, extraDomains))
                {
                    if (extraLen > 0)
                    {
                        httpReq = new byte[forwarded.Length + extraLen];
                        Buffer.BlockCopy(forwarded, 0, httpReq, 0, forwarded.Length);
                        Buffer.BlockCopy(extraBuf, extraOffset, httpReq, forwarded.Length, extraLen);
                    }
                    else
                    {
                        httpReq = forwarded;
                    }
                    HandleWsTunnelConnect(localClient, localStream, host, 80, httpReq, 0, httpReq.Length, true);
                    return;
                }

                string directDialTarget = (port == 80 && cdnOverrideEnabled && IsDomainInList(host, cdnOverrideDomains)) ? cdnOverrideIp : host;
                remote = new TcpClient();
                remote.NoDelay = true;
                IAsyncResult ar = remote.BeginConnect(directDialTarget, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(7000, false) || !remote.Connected)
                {
                    SendErrorAndClose(localClient, localStream, "502 Bad Gateway");
                    return;
                }
                remote.EndConnect(ar);
                NetworkStream remoteNs = remote.GetStream();
                remoteNs.Write(forwarded, 0, forwarded.Length);
                if (extraLen > 0) remoteNs.Write(extraBuf, extraOffset, extraLen);
                BridgeStreamsPooled(localClient, localStream, remote, remoteNs);
            }
            catch
            {
                if (remote != null) { try { remote.Close(); } catch { } }
                try { localClient.Close(); } catch { }
            }
        }

        /* Sends the WebSocket upgrade request for the target over the TLS stream and reads the response headers.
         * Returns true when the relay answered with 101. */
        private bool TryUpgradeWsStream(SslStream ssl, string targetHost, int targetPort, byte[] respBuf, out int respRead, out int respEnd)
        {
            respRead = 0; respEnd = -1;
            uint k1 = NextFastMask(), k2 = NextFastMask();
            byte[] keyBytes = new byte[16];
            for (int i = 0; i < 8; i++) keyBytes[i] = (byte)(((k1 >> ((i & 3) * 8)) & 0xFF) ^ (unchecked((byte)(i * 31))));
            for (int i = 0; i < 8; i++) keyBytes[8 + i] = (byte)(((k2 >> ((i & 3) * 8)) & 0xFF) ^ (unchecked((byte)(i * 17))));
            string key = Convert.ToBase64String(keyBytes);
            string portQuery = (targetPort != 443) ? ("&port=" + targetPort) : "";
            string req = String.Format(
                "GET /api/hz-tunnel?host={0}{1}&framed=1&fast=1 HTTP/1.1\r\n" +
                "Host: relay-gateway.example\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Key: {2}\r\n" +
                "Sec-WebSocket-Version: 13\r\n" +
                "User-Agent: SolraDor/{3}\r\n\r\n",
                Uri.EscapeDataString(targetHost), portQuery, key, MainForm.APP_VERSION);
            byte[] reqBytes = Encoding.ASCII.GetBytes(req);
            ssl.Write(reqBytes, 0, reqBytes.Length);

            while (respRead < respBuf.Length)
            {
                int n = ssl.Read(respBuf, respRead, respBuf.Length - respRead);
                if (n <= 0) break;
                respRead += n;
                respEnd = FindHeaderEnd(respBuf, respRead);
                if (respEnd >= 0) break;
            }
            if (respEnd >= 0)
            {
                string respStr = Encoding.ASCII.GetString(respBuf, 0, respEnd);
                if (respStr.IndexOf("101", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        private void HandleWsTunnelConnect(TcpClient localClient, NetworkStream localStream, string targetHost, int targetPort, byte[] extraBuf, int extraOffset, int extraLen, bool alreadySentConnectOk)
        {
            int respRead = 0;
            int respEnd = -1;
            TcpClient wsTcp = null;
            SslStream wsSsl = null;
            byte[] respBuf = new byte[4096];

            try
            {
                /* Prefer a pooled warm TLS connection */
                WarmTlsEntry warmEntry = PopFreshWarmTlsSocket();
                if (warmEntry != null)
                {
                    try
                    {
                        if (TryUpgradeWsStream(warmEntry.Ssl, targetHost, targetPort, respBuf, out respRead, out respEnd))
                        {
                            wsTcp = warmEntry.Tcp;
                            wsSsl = warmEntry.Ssl;
                        }
                        else
                        {
                            try { warmEntry.Ssl.Dispose(); } catch { }
                            try { warmEntry.Tcp.Close(); } catch { }
                        }
                    }
                    catch
                    {
                        try { warmEntry.Ssl.Dispose(); } catch { }
                        try { warmEntry.Tcp.Close(); } catch { }
                    }
                }

                /* Otherwise try the ranked edges one after another, then the relay host by name */
                if (wsTcp == null || wsSsl == null)
                {
                    string[] sourceEdges = rankedEdgeIps;
                    if (sourceEdges == null || sourceEdges.Length == 0) sourceEdges = DEFAULT_EDGE_IPS;
                    int startIdx = edgeStartOffset + (Math.Abs(Interlocked.Increment(ref edgeCounter)) % Math.Min(2, sourceEdges.Length));
                    int raceCount = Math.Min(sourceEdges.Length, 3);
                    string[] candidates = new string[raceCount + 1];
                    for (int i = 0; i < raceCount; i++) candidates[i] = sourceEdges[(startIdx + i) % sourceEdges.Length];
                    candidates[raceCount] = "relay-gateway.example"; /* resolved by name as last resort */

                    for (int i = 0; i < candidates.Length; i++)
                    {
                        TcpClient tcp = null; SslStream sslCandidate = null;
                        try
                        {
                            tcp = new TcpClient();
                            tcp.NoDelay = true;
                            tcp.ReceiveBufferSize = 65536;
                            tcp.SendBufferSize = 65536;
                            tcp.ReceiveTimeout = 60000;
                            tcp.SendTimeout = 60000;
                            IAsyncResult ar = tcp.BeginConnect(candidates[i], 443, null, null);
                            if (!ar.AsyncWaitHandle.WaitOne(3200, false) || !tcp.Connected)
                            {
                                try { tcp.Close(); } catch { }
                                continue;
                            }
                            tcp.EndConnect(ar);

                            sslCandidate = new SslStream(tcp.GetStream(), false);
                            sslCandidate.AuthenticateAsClient("relay-gateway.example", null, System.Security.Authentication.SslProtocols.Tls12, false);

                            if (TryUpgradeWsStream(sslCandidate, targetHost, targetPort, respBuf, out respRead, out respEnd))
                            {
                                wsTcp = tcp;
                                wsSsl = sslCandidate;
                                break;
                            }
                            else
                            {
                                try { sslCandidate.Dispose(); } catch { }
                                try { tcp.Close(); } catch { }
                            }
                        }
                        catch
                        {
                            if (sslCandidate != null) { try { sslCandidate.Dispose(); } catch { } }
                            if (tcp != null) { try { tcp.Close(); } catch { } }
                        }
                    }
                }

                if (wsTcp == null || wsSsl == null || respEnd < 0)
                {
                    if (!alreadySentConnectOk) SendErrorAndClose(localClient, localStream, "502 Bad Gateway");
                    else { try { localClient.Close(); } catch { } }
                    return;
                }

                if (!alreadySentConnectOk)
                {
                    localStream.Write(CONNECT_OK_BYTES, 0, CONNECT_OK_BYTES.Length);
                    
                }

                /* Pipe bridge */
                object wsWriteLock = new object();
                byte[] scratchFrame = RentBuffer();
                try
                {
                    if (extraLen > 0) WriteMaskedWsFrameFast(wsSsl, wsWriteLock, 0x02, extraBuf, extraOffset, extraLen, scratchFrame);

                    int leftoverOffset = respEnd + 4;
                    int leftoverLen = respRead - leftoverOffset;

                    Task wsToLocalTask = Task.Run(delegate()
                    {
                        PumpWsToLocalZeroCopy(wsSsl, wsWriteLock, localStream, localClient, wsTcp, respBuf, leftoverOffset, leftoverLen);
                    });

                    byte[] recvBuf = RentBuffer();
                    try
                    {
                        int n;
                        while (running && (n = localStream.Read(recvBuf, 0, 24576)) > 0)
                        {
                            WriteMaskedWsFrameFast(wsSsl, wsWriteLock, 0x02, recvBuf, 0, n, scratchFrame);
                        }
                        try { WriteMaskedWsFrameFast(wsSsl, wsWriteLock, 0x08, recvBuf, 0, 0, scratchFrame); } catch { }
                    }
                    catch { }
                    finally
                    {
                        ReturnBuffer(recvBuf);
                        try { localClient.Close(); } catch { }
                        try { wsSsl.Dispose(); } catch { }
                        try { wsTcp.Close(); } catch { }
                    }

                    try { wsToLocalTask.Wait(200); } catch { }
                }
                finally
                {
                    ReturnBuffer(scratchFrame);
                }
            }
            catch
            {
                if (wsSsl != null) { try { wsSsl.Dispose(); } catch { } }
                if (wsTcp != null) { try { wsTcp.Close(); } catch { } }
                try { localClient.Close(); } catch { }
            }
        }

        private void WriteMaskedWsFrameFast(Stream wsStream, object writeLock, byte opcode, byte[] payload, int offset, int count, byte[] scratch)
        {
            uint mFast = NextFastMask();
            byte m0 = (byte)(mFast & 0xFF);
            byte m1 = (byte)((mFast >> 8) & 0xFF);
            byte m2 = (byte)((mFast >> 16) & 0xFF);
            byte m3 = (byte)((mFast >> 24) & 0xFF);

            int hdrLen = 2 + (count < 126 ? 0 : (count <= 65535 ? 2 : 8)) + 4;
            int total = hdrLen + count;
            byte[] frame = (scratch != null && total <= scratch.Length) ? scratch : new byte[total];

            frame[0] = (byte)(0x80 | (opcode & 0x0F));
            int pos = 2;
            if (count < 126)
            {
                frame[1] = (byte)(0x80 | count);
            }
            else if (count <= 65535)
            {
                frame[1] = 0xFE;
                frame[2] = (byte)((count >> 8) & 0xFF);
                frame[3] = (byte)(count & 0xFF);
                pos = 4;
            }
            else
            {
                frame[1] = 0xFF;
                ulong l = (ulong)count;
                for (int i = 0; i < 8; i++) frame[2 + i] = (byte)((l >> (56 - i * 8)) & 0xFF);
                pos = 10;
            }

            frame[pos] = m0; frame[pos + 1] = m1; frame[pos + 2] = m2; frame[pos + 3] = m3;
            pos += 4;

            int b = 0;
            int limit = count - 3;
            while (b < limit)
            {
                frame[pos + b] = (byte)(payload[offset + b] ^ m0);
                frame[pos + b + 1] = (byte)(payload[offset + b + 1] ^ m1);
                frame[pos + b + 2] = (byte)(payload[offset + b + 2] ^ m2);
                frame[pos + b + 3] = (byte)(payload[offset + b + 3] ^ m3);
                b += 4;
            }
            while (b < count)
            {
                byte mk = ((b & 3) == 0) ? m0 : (((b & 3) == 1) ? m1 : (((b & 3) == 2) ? m2 : m3));
                frame[pos + b] = (byte)(payload[offset + b] ^ mk);
                b++;
            }

            lock (writeLock)
            {
                wsStream.Write(frame, 0, total);
            }
        }

        private void PumpWsToLocalZeroCopy(SslStream wsSsl, object wsWriteLock, NetworkStream localStream, TcpClient localClient, TcpClient wsTcp, byte[] initialBuf, int initialOffset, int initialLen)
        {
            byte[] local = RentBuffer();
            try
            {
                byte[] wsAccum = new byte[IO_BUF_SIZE * 4];
                int accumLen = 0;
                if (initialLen > 0) {
                    Buffer.BlockCopy(initialBuf, initialOffset, wsAccum, 0, initialLen);
                    accumLen = initialLen;
                }

                while (running)
                {
                    int parsed = 0;
                    bool breakOuter = false;

                    while (accumLen - parsed >= 2)
                    {
                        byte b0 = wsAccum[parsed];
                        byte b1 = wsAccum[parsed + 1];
                        int opcode = b0 & 0x0F;
                        bool masked = (b1 & 0x80) != 0;
                        long pLen = b1 & 0x7F;
                        int hdrPos = 2;

                        if (pLen == 126)
                        {
                            if (accumLen - parsed < 4) break;
                            pLen = (wsAccum[parsed + 2] << 8) | wsAccum[parsed + 3];
                            hdrPos = 4;
                        }
                        else if (pLen == 127)
                        {
                            if (accumLen - parsed < 10) break;
                            pLen = 0;
                            for (int i = 0; i < 8; i++) pLen = (pLen << 8) | wsAccum[parsed + 2 + i];
                            hdrPos = 10;
                        }

                        if (pLen < 0 || pLen > (IO_BUF_SIZE << 7)) { breakOuter = true; break; } // safety cap

                        int maskLen = masked ? 4 : 0;
                        int frameLen = hdrPos + maskLen + (int)pLen;
                        if ((accumLen - parsed) < frameLen) break;

                        int payStart = parsed + hdrPos + maskLen;
                        int payLen = (int)pLen;

                        if (masked && payLen > 0)
                        {
                            for (int i = 0; i < payLen; i++) wsAccum[payStart + i] ^= wsAccum[parsed + hdrPos + (i & 3)];
                        }

                        parsed += frameLen;

                        if (opcode == 0x08) { breakOuter = true; break; }
                        else if (opcode == 0x09) { WriteMaskedWsFrameFast(wsSsl, wsWriteLock, 0x0A, wsAccum, payStart, payLen, null); }
                        else if (opcode == 0x02 || opcode == 0x00 || opcode == 0x01)
                        {
                            if (payLen > 0)
                            {
                                localStream.Write(wsAccum, payStart, payLen);
                            }
                        }
                    }

                    if (breakOuter) break;

                    if (parsed > 0)
                    {
                        int remain = accumLen - parsed;
                        if (remain > 0) Buffer.BlockCopy(wsAccum, parsed, wsAccum, 0, remain);
                        accumLen = remain;
                    }

                    int r = wsSsl.Read(local, 0, local.Length);
                    if (r <= 0) break;
                    if (accumLen + r > wsAccum.Length)
                    {
                        int grow = Math.Max(wsAccum.Length * 2, accumLen + r + 8192);
                        byte[] bigger = new byte[grow];
                        Buffer.BlockCopy(wsAccum, 0, bigger, 0, accumLen);
                        wsAccum = bigger;
                    }
                    Buffer.BlockCopy(local, 0, wsAccum, accumLen, r);
                    accumLen += r;
                }
            }
            catch { }
            finally
            {
                ReturnBuffer(local);
                try { localClient.Close(); } catch { }
                try { wsSsl.Dispose(); } catch { }
                try { wsTcp.Close(); } catch { }
            }
        }

        /* Relays both directions; if the client sent data but almost nothing came back (a failure or an early close),
           the host is marked for the tunnel. */
        private void BridgeStreamsMonitored(TcpClient c1, NetworkStream s1, TcpClient c2, NetworkStream s2, string targetHost, string ipKey)
        {
            Stopwatch sw = Stopwatch.StartNew();
            long downBytes = 0; long upBytes = 0; int remoteFault = 0;

            Task down = Task.Run(delegate
            {
                byte[] buf = RentBuffer();
                try
                {
                    int n;
                    while ((n = s2.Read(buf, 0, buf.Length)) > 0)
                    {
                        Interlocked.Add(ref downBytes, n);
                        s1.Write(buf, 0, n);
                    }
                }
                catch
                {
                    Interlocked.Exchange(ref remoteFault, 1);
                }
                finally
                {
                    if (Interlocked.Read(ref upBytes) > 0 && Interlocked.Read(ref downBytes) < 256 &&
                        (Interlocked.CompareExchange(ref remoteFault, 0, 0) == 1 || sw.ElapsedMilliseconds < 2500))
                    {
                        MarkHostForTunnel(targetHost, ipKey);
                    }
                    ReturnBuffer(buf);
                    try { c1.Close(); } catch { }
                    try { c2.Close(); } catch { }
                }
            });

            byte[] buf2 = RentBuffer();
            try
            {
                int n;
                while ((n = s1.Read(buf2, 0, buf2.Length)) > 0)
                {
                    Interlocked.Add(ref upBytes, n);
                    s2.Write(buf2, 0, n);
                }
            }
            catch { }
            finally
            {
                ReturnBuffer(buf2);
                try { c1.Close(); } catch { }
                try { c2.Close(); } catch { }
            }

            try { down.Wait(200); } catch { }
        }

        private static void BridgeStreamsPooled(TcpClient c1, NetworkStream s1, TcpClient c2, NetworkStream s2)
        {
            Task down = Task.Run(delegate
            {
                byte[] buf = RentBuffer();
                try { int n; while ((n = s2.Read(buf, 0, buf.Length)) > 0) s1.Write(buf, 0, n); }
                catch { }
                finally { ReturnBuffer(buf); try { c1.Close(); } catch { } try { c2.Close(); } catch { } }
            });
            byte[] buf2 = RentBuffer();
            try { int n; while ((n = s1.Read(buf2, 0, buf2.Length)) > 0) s2.Write(buf2, 0, n); }
            catch { }
            finally { ReturnBuffer(buf2); try { c1.Close(); } catch { } try { c2.Close(); } catch { } }
            try { down.Wait(200); } catch { }
        }

        private static readonly byte[] CONNECT_OK_BYTES = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\nProxy-Agent: SolraDor\r\n\r\n");

        private static void SendErrorAndClose(TcpClient client, NetworkStream stream, string statusLine)
        {
            try { byte[] res = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusLine + "\r\nConnection: close\r\n\r\n"); stream.Write(res, 0, res.Length); } catch { }
            try { client.Close(); } catch { }
        }
    }
}
