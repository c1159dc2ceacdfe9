/*
 * The local proxy (LocalWsTunnelProxy) against the relay replacement, which logs each tunnel
 * request's host:port to tunnel.log. tunnel-target.example and cdn-target.example resolve to
 * loopback (test.sh), so the relay and direct dials reach servers on this machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SolraDor.Tests
{
    /// <summary>One proxy for the class: Linux keeps a closed listener's port a minute, and Start
    /// has eleven to try.</summary>
    public sealed class ProxyFixture : IDisposable
    {
        public readonly LocalWsTunnelProxy Proxy = new LocalWsTunnelProxy();

        public ProxyFixture()
        {
            Proxy.SetEdgeIps(new List<string> { "127.0.0.1" });
            Assert.True(Proxy.Start());
            // Under Mono the pool's blocking connects hold the thread pool at first; dials made
            // meanwhile can miss their timeouts, so the tests start once the pool is full.
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (WarmPoolSize() < 16 && DateTime.UtcNow < end) Thread.Sleep(100);
        }

        public int WarmPoolSize()
        {
            object queue = typeof(LocalWsTunnelProxy).GetField("warmTlsQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Proxy);
            return (int)queue.GetType().GetProperty("Count").GetValue(queue);
        }

        public void Dispose() { Proxy.Stop(); }
    }

    public class LocalWsTunnelProxyTests : IClassFixture<ProxyFixture>
    {
        private readonly ProxyFixture fixture;
        private readonly LocalWsTunnelProxy proxy;

        public LocalWsTunnelProxyTests(ProxyFixture fixture)
        {
            this.fixture = fixture;
            proxy = fixture.Proxy;
            proxy.SetRoutingMode(true, 0);
            proxy.SetExtraDomains(null);
            proxy.SetCdnOverride(null, "", false);
        }

        private TcpClient Connect(string target, out string answer)
        {
            var c = new TcpClient("127.0.0.1", proxy.Port) { ReceiveTimeout = 15000 };
            byte[] req = Encoding.ASCII.GetBytes("CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n\r\n");
            c.GetStream().Write(req, 0, req.Length);
            answer = ReadHead(c.GetStream());
            return c;
        }

        private static string ReadHead(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while (!sb.ToString().EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0) sb.Append((char)b);
            return sb.ToString();
        }

        private static string Exchange(TcpClient c, string send)
        {
            byte[] data = Encoding.ASCII.GetBytes(send);
            c.GetStream().Write(data, 0, data.Length);
            var buf = new byte[4096];
            int n = c.GetStream().Read(buf, 0, buf.Length);
            return Encoding.ASCII.GetString(buf, 0, n);
        }

        /// <summary>The subject of the certificate a TLS server sends through the connection.</summary>
        private static string TlsPeer(TcpClient c, string sni)
        {
            using (var ssl = new SslStream(c.GetStream(), false, (a, cert, ch, e) => true))
            {
                ssl.AuthenticateAsClient(sni);
                return ssl.RemoteCertificate.Subject;
            }
        }

        private static bool Tunnelled(string hostPort, Action act)
        {
            int before = Backend.Log("tunnel.log").Length;
            act();
            return Backend.Log("tunnel.log").Substring(before).Contains(hostPort + "\n");
        }

        [Fact]
        public void Connect_GoesThroughTheRelayToTheTargetAndBack()
        {
            // The warm pool was filled from the ranked loopback edge.
            Assert.True(fixture.WarmPoolSize() > 0);
            Assert.Equal(new[] { "127.0.0.1" }, (string[])typeof(LocalWsTunnelProxy).GetField("rankedEdgeIps", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy));
            using (new ReplyServer(8443, got => "echo:" + got))
            {
                Assert.True(Tunnelled("tunnel-target.example:8443", () =>
                {
                    string head;
                    using (TcpClient c = Connect("tunnel-target.example:8443", out head))
                    {
                        Assert.StartsWith("HTTP/1.1 200", head);
                        Assert.Equal("echo:ping", Exchange(c, "ping"));
                    }
                }));
            }
        }

        [Fact]
        public void Connect_GoesDirectForBypassDomainsTheRelayItselfAndWithTheTunnelOff()
        {
            string head;
            Assert.False(Tunnelled("relay-gateway.example:443", () =>
            {
                using (TcpClient c = Connect("relay-gateway.example:443", out head))
                    Assert.Contains("app-backend.example", TlsPeer(c, "relay-gateway.example"));
            }));
            Assert.False(Tunnelled("www.github.com:443", () => { using (Connect("www.github.com:443", out head)) { } }));

            proxy.SetExtraDomains(new List<string> { "github.com" });
            Assert.True(Tunnelled("www.github.com:443", () => { using (Connect("www.github.com:443", out head)) { } }));

            proxy.SetRoutingMode(false, 0);
            using (new ReplyServer(8443, got => "direct:" + got))
            {
                Assert.False(Tunnelled("tunnel-target.example:8443", () =>
                {
                    using (TcpClient c = Connect("tunnel-target.example:8443", out head))
                        Assert.Equal("direct:hi", Exchange(c, "hi"));
                }));
            }
        }

        [Fact]
        public void Connect_RefusesPrivateTargets()
        {
            string head;
            Assert.False(Tunnelled("10.1.2.3:443", () => { using (Connect("10.1.2.3:443", out head)) Assert.Equal("", head); }));
            using (Connect("localhost:8443", out head)) Assert.Equal("", head);
        }

        [Fact]
        public void CdnOverride_DialsTheOverrideAddressAndFallsBackToTheTunnel()
        {
            string head;
            proxy.SetCdnOverride(new List<string> { "cdn-target.example" }, "127.0.0.1", true);
            Assert.False(Tunnelled("cdn-target.example:443", () =>
            {
                using (TcpClient c = Connect("cdn-target.example:443", out head))
                    Assert.Contains("app-backend.example", TlsPeer(c, "cdn-target.example"));
            }));

            // Nothing listens on 127.0.0.2:443, so the connection goes through the relay.
            proxy.SetCdnOverride(new List<string> { "cdn-target.example" }, "127.0.0.2", true);
            Assert.True(Tunnelled("cdn-target.example:443", () =>
            {
                using (TcpClient c = Connect("cdn-target.example:443", out head))
                    Assert.Contains("app-backend.example", TlsPeer(c, "cdn-target.example"));
            }));
        }

        [Fact]
        public void PlainHttp_IsForwardedWithoutTheProxyHeaders()
        {
            using (new ReplyServer(8080, got => "HTTP/1.1 200 OK\r\nContent-Length: " + got.Length + "\r\n\r\n" + got))
            using (var c = new TcpClient("127.0.0.1", proxy.Port))
            {
                string reply = Exchange(c, "GET http://tunnel-target.example:8080/x?y=1 HTTP/1.1\r\nHost: tunnel-target.example:8080\r\nProxy-Connection: keep-alive\r\n\r\n");
                Assert.Contains("GET /x?y=1 HTTP/1.1\r\nHost: tunnel-target.example:8080\r\nConnection: keep-alive\r\n", reply);
            }
        }

        [Fact]
        public void ProxyPac_RoutesThroughTheProxyWithTheTunnelOnAndOnlyCdnDomainsWithItOff()
        {
            proxy.SetExtraDomains(new List<string> { "github.com" });
            string pac;
            using (var c = new TcpClient("127.0.0.1", proxy.Port)) pac = Exchange(c, "GET /proxy.pac?r=1 HTTP/1.1\r\n\r\n") + new StreamReader(c.GetStream()).ReadToEnd();
            Assert.Contains("application/x-ns-proxy-autoconfig", pac);
            Assert.Contains("return \"PROXY 127.0.0.1:" + proxy.Port + "\";", pac);
            Assert.Contains("\"youtube.com\":1", pac);
            Assert.DoesNotContain("\"github.com\":1", pac);

            proxy.SetRoutingMode(false, 0);
            proxy.SetCdnOverride(new List<string> { "cdn-target.example" }, "127.0.0.1", true);
            using (var c = new TcpClient("127.0.0.1", proxy.Port)) pac = Exchange(c, "GET /proxy.pac HTTP/1.1\r\n\r\n") + new StreamReader(c.GetStream()).ReadToEnd();
            Assert.Contains("var C=[\"cdn-target.example\"];", pac);
            Assert.DoesNotContain("youtube.com", pac);
        }
    }
}
