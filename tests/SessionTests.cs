/*
 * Drives RelayClient sessions against host processes started per test, checking authentication,
 * frame delivery, input forwarding and socket cleanup. It also checks the scan-code and
 * virtual-key tables used to name keys. Viewer wires the client's events into lists that the tests
 * poll, marking the client authed once auth_ok arrives, as SessionPage does.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using RalneVex.Desktop.Viewer;
using Windows.System;
using Xunit;

namespace RalneVex.Desktop.Tests;

[Collection("stubs")]
public class SessionTests(Stubs stubs)
{
    /// <summary>A RelayClient made and joined as SessionPage does it, recording what it reports.</summary>
    sealed class Viewer
    {
        public readonly RelayClient Client;
        public readonly List<JsonElement> Ctrl = [];
        public readonly List<JpegFrame> Frames = [];
        public string? ClosedWith;

        public Viewer(string server, string id, string passcode)
        {
            Client = new RelayClient(server, id, passcode, "");
            // The lock is needed because events may fire on a different thread from the test that
            // polls the list.
            Client.Ctrl += m =>
            {
                lock (Ctrl) Ctrl.Add(m);
                if (m.GetProperty("t").GetString() == "auth_ok") Client.MarkAuthed();
            };
            Client.Jpeg += f => { lock (Frames) Frames.Add(f); };
            Client.Closed += reason => ClosedWith = reason;
        }

        /// <summary>
        /// FirstOrDefault on JsonElement yields a default element whose ValueKind is Undefined, so
        /// the Object check tells a found message from none.
        /// </summary>
        public JsonElement? Got(string t) { lock (Ctrl) return Ctrl.FirstOrDefault(m => m.GetProperty("t").GetString() == t) is { ValueKind: JsonValueKind.Object } m ? m : null; }
    }

    [Fact]
    public async Task With_the_right_passcode_frames_arrive_and_input_reaches_the_host()
    {
        var log = await stubs.StartHostAsync("200000001", "246810");
        var v = new Viewer(stubs.ServerUrl, "200000001", "246810");
        await v.Client.ConnectAsync();

        await Stubs.Until(() => v.Got("auth_ok") != null);
        await Stubs.Until(() => { lock (v.Frames) return v.Frames.Count > 0; });
        await v.Client.InputAsync(new { t = "kd", k = "KeyA" });
        // The host process writes received input to host.log, so seeing the key name there shows
        // the input crossed the relay.
        await Stubs.Until(() => File.ReadAllText(log).Contains("\"k\":\"KeyA\""));
        await v.Client.DisposeAsync();

        Assert.Equal("jpeg", v.Got("auth_ok")!.Value.GetProperty("video").GetString());
        var f = v.Frames[0];
        Assert.Equal((1280, 720), (f.Width, f.Height));
        // The first and last two bytes of the payload are checked, so the frame must arrive whole,
        // not cut at either end.
        Assert.Equal([0xFF, 0xD8], f.Data[..2]);
        Assert.Equal([0xFF, 0xD9], f.Data[^2..]);
    }

    [Fact]
    public async Task A_wrong_passcode_gets_auth_fail_with_the_tries_left()
    {
        await stubs.StartHostAsync("200000002", "135790");
        var v = new Viewer(stubs.ServerUrl, "200000002", "000000");
        await v.Client.ConnectAsync();

        await Stubs.Until(() => v.Got("auth_fail") != null);

        // One wrong attempt leaves 4 tries, reported in the auth_fail message.
        Assert.Equal(4, v.Got("auth_fail")!.Value.GetProperty("remaining").GetInt32());
        Assert.Null(v.Got("auth_ok"));
        await v.Client.DisposeAsync();
    }

    [Fact]
    public async Task An_unknown_or_offline_device_is_reported_offline_and_disposing_closes_its_sockets()
    {
        // Connections are counted before connecting, so the check after the offline reply shows
        // the client kept its sockets open until disposed. The count is machine-wide, so the later
        // wait gives it up to 5 seconds to settle.
        int before = OpenToServer();
        var v = new Viewer(stubs.ServerUrl, "299999999", "123456");
        await v.Client.ConnectAsync();

        await Stubs.Until(() => v.ClosedWith != null);

        Assert.Equal("その端末はオフラインです", v.ClosedWith);
        Assert.True(OpenToServer() > before);
        await v.Client.DisposeAsync();
        await Stubs.Until(() => OpenToServer() <= before, 5);
    }

    /// <summary>Established TCP connections to the server stand-in's port.</summary>
    int OpenToServer() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
        .Count(c => c.State == TcpState.Established && c.RemoteEndPoint.Port == new Uri(stubs.ServerUrl).Port);

    [Fact]
    public void Extended_scan_codes_name_other_keys_than_plain_ones()
    {
        Assert.Equal("Enter", KeyCodes.FromScan(0x1C, false));
        Assert.Equal("NumpadEnter", KeyCodes.FromScan(0x1C, true));
        Assert.Equal("Numpad8", KeyCodes.FromScan(0x48, false));
        Assert.Equal("ArrowUp", KeyCodes.FromScan(0x48, true));
        Assert.Equal("ControlRight", KeyCodes.FromScan(0x1D, true));
        Assert.Equal("MetaLeft", KeyCodes.FromScan(0x5B, true));
        Assert.Equal("KeyQ", KeyCodes.FromScan(0x10, false));
    }

    [Fact]
    public void A_scan_code_that_maps_to_nothing_falls_back_to_the_virtual_key()
    {
        // FromScan returns null both for scan code 0 and for an extended code with no entry;
        // callers then use the virtual key, as the Delete line shows.
        Assert.Null(KeyCodes.FromScan(0, false));
        Assert.Null(KeyCodes.FromScan(0x1E, true));
        Assert.Equal("Delete", KeyCodes.FromScan(0, false) ?? KeyCodes.FromVirtualKey(VirtualKey.Delete));
        Assert.Equal("KeyA", KeyCodes.FromVirtualKey(VirtualKey.A));
        Assert.Equal("F5", KeyCodes.FromVirtualKey(VirtualKey.F5));
        Assert.Equal("Numpad3", KeyCodes.FromVirtualKey(VirtualKey.NumberPad3));
    }
}
