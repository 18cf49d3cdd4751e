/*
 * Provides the fixture shared by the stubs collection. It starts one server process on a free
 * loopback port before the first test, starts host processes or raw host registrations on request,
 * and kills every process it started once the collection ends. Until is the polling step all tests
 * use to wait for asynchronous effects.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using RalneVex.Desktop.Services;
using Xunit;

namespace RalneVex.Desktop.Tests;

/// <summary>The server stand-in on a loopback port for the whole collection; host stand-ins on demand.</summary>
public sealed class Stubs : IAsyncLifetime
{
    public const string AdminToken = "admin-token-for-tests";
    public string ServerUrl { get; private set; } = "";
    readonly List<Process> _processes = [];

    public ServerApi Admin => new(ServerUrl, AdminToken);

    public async Task InitializeAsync()
    {
        // Binding port 0 lets the OS pick a free port, which is read and released so the server
        // process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ServerUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        Start("ralnevex-server", "--urls", ServerUrl, "--admin-token", AdminToken);
        // The server counts as up once server info comes back; connection refusals while it starts
        // surface as HttpRequestException and just mean poll again.
        await Until(async () => { try { return await Admin.GetServerInfoAsync() != null; } catch (HttpRequestException) { return false; } });
    }

    public Process Start(string name, params string[] args)
    {
        // Executables are looked up beside the test assembly; ArgumentList passes each argument
        // without manual quoting.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, name)) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        lock (_processes) _processes.Add(p);
        return p;
    }

    /// <summary>A host stand-in with its own data folder and control pipe, online once this returns.</summary>
    public async Task<string> StartHostAsync(string id, string passcode)
    {
        var data = Directory.CreateTempSubdirectory("ralnevex-host-").FullName;
        // A separate data folder and pipe name per ID keep several hosts from sharing files or a
        // control channel; the returned log path lives in that folder.
        Start("ralnevex-host", "--server", ServerUrl, "--data", data, "--pipe", "test-" + id, "--id", id, "--passcode", passcode);
        await Until(async () => await Admin.GetDeviceAsync(id) is { Online: true });
        return Path.Combine(data, "host.log");
    }

    /// <summary>Registers a device over the host route as a host does; it is online while the socket is open.</summary>
    public async Task<ClientWebSocket> RegisterAsync(string id, string name, byte[]? thumb = null)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(ServerUrl.Replace("http", "ws") + "/ws/host"), default);
        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "register", id, name, hostname = "h-" + id, platform = "windows" }),
            WebSocketMessageType.Text, true, default);
        if (thumb != null)
            await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "thumb", jpeg = Convert.ToBase64String(thumb) }),
                WebSocketMessageType.Text, true, default);
        // The caller owns the returned socket; closing it is what takes the device offline.
        await Until(async () => await Admin.GetDeviceAsync(id) is { Online: true });
        return ws;
    }

    public static async Task Until(Func<Task<bool>> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so one that already holds returns at once.
        // Otherwise it is retried every 100 ms, and a TimeoutException follows once the deadline
        // passes.
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(100);
        }
    }

    public static Task Until(Func<bool> condition, int seconds = 20) => Until(() => Task.FromResult(condition()), seconds);

    public Task DisposeAsync()
    {
        foreach (var p in _processes)
            try { p.Kill(true); } catch (InvalidOperationException) { }
        return Task.CompletedTask;
    }
}

[CollectionDefinition("stubs")]
public class StubsCollection : ICollectionFixture<Stubs>;
