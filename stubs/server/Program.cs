// Replacement for the two servers SolraDor talks to, which can't be had here. One HTTPS process
// (Kestrel, TLS certificate from the local CA that stubs/setup.sh makes) answers for both names,
// app-backend.example and relay-gateway.example, which setup maps to loopback:
//   /solrador/manifest.json   data/manifest.json, its sha256 computed from the served update file
//   /solrador/SolraDor.exe    the update file, data/update/SolraDor.exe
//   /solrador                 a plain download page linking the update file
//   /api/isp                  ISP name and recommended preset for the caller's address (data/isp.tsv)
//   /api/dns?name=            the name resolved on this machine, answered as DNS JSON
//   /api/solrador-ping        each ping appended to data/pings.log
//   /api/hz-tunnel?host=H&port=P   WebSocket relay: connects to H:P (443 by default) and carries the
//                             bytes both ways in binary frames; 502 without upgrading when H:P fails;
//                             each request's H:P is appended to data/tunnel.log
// Settings (environment): STUB_DATA_DIR (default: data beside this file), STUB_CERT (PFX),
// STUB_URLS (default https://127.0.0.1:443).
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

string dataDir = Environment.GetEnvironmentVariable("STUB_DATA_DIR") ?? Path.Combine(AppContext.BaseDirectory, "data");
string certPath = Environment.GetEnvironmentVariable("STUB_CERT") ?? Path.Combine(AppContext.BaseDirectory, "server.pfx");
string urls = Environment.GetEnvironmentVariable("STUB_URLS") ?? "https://127.0.0.1:443";
string updateFile = Path.Combine(dataDir, "update", "SolraDor.exe");
object logLock = new object();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(certPath, "")));
builder.WebHost.UseUrls(urls);
var app = builder.Build();
app.UseWebSockets();

app.MapGet("/solrador/manifest.json", () =>
{
    JsonNode manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "manifest.json")));
    if (File.Exists(updateFile))
    {
        using var fs = File.OpenRead(updateFile);
        manifest["sha256"] = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
    return Results.Text(manifest.ToJsonString(), "application/json");
});

app.MapGet("/solrador/SolraDor.exe", () =>
    File.Exists(updateFile) ? Results.File(updateFile, "application/octet-stream", "SolraDor.exe") : Results.NotFound());

app.MapGet("/solrador", () => Results.Content(
    "<!doctype html><title>SolraDor</title><a href=\"/solrador/SolraDor.exe\">Download SolraDor</a>", "text/html"));

app.MapGet("/api/isp", (HttpContext ctx) =>
{
    IPAddress caller = ctx.Connection.RemoteIpAddress?.MapToIPv4() ?? IPAddress.Loopback;
    foreach (string line in File.ReadAllLines(Path.Combine(dataDir, "isp.tsv")))
    {
        string[] f = line.Split('\t');
        if (f.Length < 3 || line.StartsWith('#')) continue;
        if (IPNetwork.Parse(f[0]).Contains(caller))
            return Results.Json(new { ip = caller.ToString(), isp = f[1], recommendedProfile = int.Parse(f[2]) });
    }
    return Results.Json(new { ip = caller.ToString() });
});

app.MapGet("/api/dns", async (string name) =>
{
    IPAddress[] found;
    try { found = await Dns.GetHostAddressesAsync(name); }
    catch (SocketException) { found = Array.Empty<IPAddress>(); }
    var answers = found.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => new { name, type = 1, TTL = 60, data = a.ToString() }).ToArray();
    return Results.Json(new { Status = answers.Length > 0 ? 0 : 3, Answer = answers }, new JsonSerializerOptions());
});

app.MapGet("/api/solrador-ping", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    string line = string.Join("\t", DateTime.UtcNow.ToString("o"), q["action"], q["profile"], q["cid"], q["platform"]);
    lock (logLock) File.AppendAllText(Path.Combine(dataDir, "pings.log"), line + "\n");
    return Results.NoContent();
});

app.Map("/api/hz-tunnel", async (HttpContext ctx) =>
{
    string host = ctx.Request.Query["host"];
    int port = int.TryParse(ctx.Request.Query["port"], out int p) ? p : 443;
    if (!ctx.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(host)) { ctx.Response.StatusCode = 400; return; }
    lock (logLock) File.AppendAllText(Path.Combine(dataDir, "tunnel.log"), host + ":" + port + "\n");
    var target = new TcpClient { NoDelay = true };
    try
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await target.ConnectAsync(host, port, cts.Token);
    }
    catch (Exception)
    {
        target.Dispose();
        ctx.Response.StatusCode = 502;
        return;
    }
    using (target)
    using (WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync())
    {
        NetworkStream stream = target.GetStream();
        Task up = Task.Run(async () =>
        {
            byte[] buf = new byte[32768];
            try
            {
                while (true)
                {
                    var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    await stream.WriteAsync(buf.AsMemory(0, r.Count));
                }
            }
            catch (Exception) { }
            target.Client.Shutdown(SocketShutdown.Send);
        });
        byte[] down = new byte[32768];
        try
        {
            int n;
            while ((n = await stream.ReadAsync(down)) > 0)
                await ws.SendAsync(down.AsMemory(0, n), WebSocketMessageType.Binary, true, CancellationToken.None);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception) { }
        await Task.WhenAny(up, Task.Delay(2000));
    }
});

app.Run();
