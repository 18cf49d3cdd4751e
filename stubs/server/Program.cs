// Stand-in for the RalneVex server, which can't be had here. It holds everything in memory:
// the devices that hosts register over /ws/host, favourites, the server info, the viewers'
// signaling (/ws/viewer) and the relay (/ws/relay) that pairs a viewer's and a host's socket and
// forwards their messages unchanged. Start:
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 --admin-token TOKEN
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var adminToken = builder.Configuration["admin-token"] ?? "";
var app = builder.Build();
app.UseWebSockets();

var devices = new ConcurrentDictionary<string, Device>();
var favorites = new ConcurrentDictionary<string, string>();
var pairs = new ConcurrentDictionary<string, Pair>();
using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var pubKey = Convert.ToBase64String(serverKey.ExportSubjectPublicKeyInfo());

bool IsAdmin(HttpContext c) => adminToken.Length > 0 && c.Request.Headers.Authorization == "Bearer " + adminToken;
object View(Device d) => new { id = d.Id, name = d.Name, hostname = d.Hostname, platform = d.Platform, online = d.Socket != null };

app.MapGet("/api/devices", (HttpContext c) => IsAdmin(c)
    ? Results.Json(devices.Values.OrderBy(d => d.Id).Select(View))
    : Results.Unauthorized());
app.MapGet("/api/devices/{id}", (string id) =>
    devices.TryGetValue(id, out var d) ? Results.Json(View(d)) : Results.NotFound());
app.MapGet("/api/devices/{id}/thumb", (string id) =>
    devices.TryGetValue(id, out var d) && d.Thumb is { } jpeg ? Results.Bytes(jpeg, "image/jpeg") : Results.NotFound());
app.MapDelete("/api/devices/{id}", (HttpContext c, string id) =>
{
    if (!IsAdmin(c)) return Results.Unauthorized();
    favorites.TryRemove(id, out _);
    return devices.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound();
});

app.MapGet("/api/favorites", (HttpContext c) => IsAdmin(c)
    ? Results.Json(favorites.Select(f => new { device_id = f.Key, name = f.Value }))
    : Results.Unauthorized());
app.MapPost("/api/favorites", async (HttpContext c) =>
{
    if (!IsAdmin(c)) return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(c.Request.Body);
    var id = (string?)body?["device_id"] ?? "";
    if (!devices.ContainsKey(id)) return Results.NotFound();
    favorites[id] = (string?)body?["name"] ?? "";
    return Results.NoContent();
});
app.MapDelete("/api/favorites/{id}", (HttpContext c, string id) =>
{
    if (!IsAdmin(c)) return Results.Unauthorized();
    favorites.TryRemove(id, out _);
    return Results.NoContent();
});

app.MapGet("/api/server", (HttpContext c) => Results.Json(new
{
    name = "RalneVex server (stand-in)",
    version = "0.1.0-stub",
    pub_key = pubKey,
    relay = true,
    org = IsAdmin(c) ? new { name = "Stand-in", slug = "stand-in" } : null,
    role = IsAdmin(c) ? "admin" : "",
}));

//  A host registers and stays connected: online while this socket is open.
app.Map("/ws/host", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    var peer = new Peer(ws);
    Device? dev = null;
    while (await peer.ReceiveAsync() is { } text)
    {
        var m = JsonNode.Parse(text);
        switch ((string?)m?["type"])
        {
            case "register":
                var id = (string?)m?["id"] ?? "";
                if (id.Length != 9 || !id.All(char.IsAsciiDigit)) { await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "bad id", default); return; }
                dev = devices.AddOrUpdate(id, _ => new Device(id), (_, d) => d);
                dev.Name = (string?)m?["name"] ?? "";
                dev.Hostname = (string?)m?["hostname"] ?? "";
                dev.Platform = (string?)m?["platform"] ?? "";
                dev.Socket = peer;
                break;
            case "name" when dev != null:
                dev.Name = (string?)m?["name"] ?? dev.Name;
                break;
            case "thumb" when dev != null:
                dev.Thumb = Convert.FromBase64String((string?)m?["jpeg"] ?? "");
                break;
        }
    }
    if (dev != null && dev.Socket == peer) dev.Socket = null;
});

//  A viewer gets its id, asks for a relay to a device, and says bye.
app.Map("/ws/viewer", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    var peer = new Peer(ws);
    var viewerId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    await peer.SendAsync(new { id = viewerId });
    while (await peer.ReceiveAsync() is { } text)
    {
        var m = JsonNode.Parse(text);
        var type = (string?)m?["type"];
        var host = devices.TryGetValue((string?)m?["device_id"] ?? "", out var d) ? d.Socket : null;
        if (type == "relay" && host == null)
            await peer.SendAsync(new { type = "error", error = "peer offline" });
        else if (type == "relay")
            await host!.SendAsync(new { type = "relay", sid = (string?)m?["sid"], viewer = viewerId, ip = c.Connection.RemoteIpAddress?.ToString() });
        else if (type == "bye" && host != null)
            await host.SendAsync(new { type = "bye", sid = (string?)m?["sid"] });
    }
});

//  The two sockets of one sid are paired and everything is forwarded as it is.
app.Map("/ws/relay", async (HttpContext c) =>
{
    string sid = c.Request.Query["sid"].ToString(), role = c.Request.Query["role"].ToString();
    if (!c.WebSockets.IsWebSocketRequest || sid.Length == 0 || role is not ("viewer" or "host")) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    var pair = pairs.GetOrAdd(sid, _ => new Pair());
    bool both;
    lock (pair)
    {
        if (role == "viewer") pair.Viewer = ws; else pair.Host = ws;
        both = pair.Viewer != null && pair.Host != null;
    }
    if (both)
    {
        var ready = Encoding.UTF8.GetBytes("{\"t\":\"relay_ready\"}");
        await pair.Viewer!.SendAsync(ready, WebSocketMessageType.Text, true, default);
        await pair.Host!.SendAsync(ready, WebSocketMessageType.Text, true, default);
        pair.Ready.TrySetResult();
    }
    var waited = await Task.WhenAny(pair.Ready.Task, Task.Delay(TimeSpan.FromSeconds(60), c.RequestAborted)
        .ContinueWith(_ => { }));
    if (waited != pair.Ready.Task) { pairs.TryRemove(sid, out _); return; }
    var other = role == "viewer" ? pair.Host! : pair.Viewer!;
    var buf = new byte[64 * 1024];
    try
    {
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, default);
            if (r.MessageType == WebSocketMessageType.Close) break;
            await other.SendAsync(buf.AsMemory(0, r.Count), r.MessageType, r.EndOfMessage, default);
        }
    }
    catch (Exception) { }
    pairs.TryRemove(sid, out _);
    try { await other.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "peer closed", default); } catch { }
    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); } catch { }
});

app.Run();

sealed class Device(string id)
{
    public string Id { get; } = id;
    public string Name { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Platform { get; set; } = "";
    public byte[]? Thumb { get; set; }
    public Peer? Socket { get; set; }
}

sealed class Pair
{
    public WebSocket? Viewer, Host;
    public TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>A socket that several tasks send JSON on, one message at a time.</summary>
sealed class Peer(WebSocket ws)
{
    readonly SemaphoreSlim _lock = new(1, 1);

    public async Task SendAsync(object o)
    {
        await _lock.WaitAsync();
        try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(o), WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
        finally { _lock.Release(); }
    }

    public async Task<string?> ReceiveAsync()
    {
        var buf = new byte[64 * 1024];
        using var ms = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, default);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
        catch (WebSocketException) { return null; }
    }
}
