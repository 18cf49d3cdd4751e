/*
 * Checks the ServerApi client against the shared server process, registering devices directly over
 * the host WebSocket route so no host process is needed. Each test uses its own device IDs, so
 * tests sharing the one server do not see each other's records.
 */
using System.Net.Http;
using RalneVex.Desktop.Models;
using RalneVex.Desktop.Services;
using Xunit;

namespace RalneVex.Desktop.Tests;

[Collection("stubs")]
public class ServerTests(Stubs stubs)
{
    /// <summary>
    /// Writes the URL and admin token into the global App.Settings before building the client, so
    /// these tests change settings that other code reads too.
    /// </summary>
    ServerApi FromSettings()
    {
        App.Settings.ServerUrl = stubs.ServerUrl;
        App.Settings.AdminToken = Stubs.AdminToken;
        return ServerApi.FromSettings();
    }

    [Fact]
    public async Task Devices_that_hosts_registered_are_listed_and_found_by_id()
    {
        using var a = await stubs.RegisterAsync("100000001", "alpha");
        using var b = await stubs.RegisterAsync("100000002", "beta");
        var api = FromSettings();

        var list = await api.ListDevicesAsync();
        var found = await api.GetDeviceAsync("100000002");

        Assert.Contains(list, d => d is { ID: "100000001", Name: "alpha", Hostname: "h-100000001", Platform: "windows", Online: true });
        Assert.Contains(list, d => d.ID == "100000002");
        Assert.Equal("beta", found?.Name);
        // An unknown ID comes back as null rather than as an exception.
        Assert.Null(await api.GetDeviceAsync("999999999"));
    }

    [Fact]
    public async Task Favourites_are_marked_and_unmarked()
    {
        using var a = await stubs.RegisterAsync("100000011", "fav");
        var api = FromSettings();

        await api.AddFavoriteAsync("100000011", "fav");
        Assert.Contains(await api.ListFavoritesAsync(), f => f.DeviceID == "100000011");

        await api.RemoveFavoriteAsync("100000011");
        Assert.DoesNotContain(await api.ListFavoritesAsync(), f => f.DeviceID == "100000011");
    }

    [Fact]
    public async Task A_registration_is_deleted_with_the_admin_token_and_refused_without_it()
    {
        using var a = await stubs.RegisterAsync("100000021", "gone");
        // With a token the server does not accept, deleting reports false, while the list calls
        // surface the rejection as HttpRequestException.
        var wrong = new ServerApi(stubs.ServerUrl, "wrong");

        Assert.False(await wrong.DeleteDeviceAsync("100000021"));
        await Assert.ThrowsAsync<HttpRequestException>(wrong.ListDevicesAsync);
        await Assert.ThrowsAsync<HttpRequestException>(wrong.ListFavoritesAsync);

        Assert.True(await FromSettings().DeleteDeviceAsync("100000021"));
        // The record is gone even though the registering socket is still open.
        Assert.Null(await stubs.Admin.GetDeviceAsync("100000021"));
    }

    [Fact]
    public async Task Server_info_names_the_org_only_for_the_admin_token()
    {
        var admin = await FromSettings().GetServerInfoAsync();
        var other = await new ServerApi(stubs.ServerUrl, "").GetServerInfoAsync();

        Assert.True(admin!.Relay);
        Assert.NotEmpty(admin.PubKey);
        Assert.Equal("admin", admin.Role);
        Assert.NotNull(admin.Org);
        // An empty token still gets server info, but without the org.
        Assert.Null(other!.Org);
    }

    [Fact]
    public async Task A_device_whose_host_left_stays_listed_offline()
    {
        var ws = await stubs.RegisterAsync("100000031", "left");
        // Abort drops the socket without a close handshake; the server is expected to keep the
        // record and only flip it to offline.
        ws.Abort();
        ws.Dispose();

        await Stubs.Until(async () => await stubs.Admin.GetDeviceAsync("100000031") is { Online: false });
        Assert.Contains(await stubs.Admin.ListDevicesAsync(), d => d is { ID: "100000031", Online: false });
    }

    [Fact]
    public async Task Thumbnails_come_from_what_the_host_handed_in_and_none_leaves_the_row_without()
    {
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xD9];
        using var with = await stubs.RegisterAsync("100000041", "thumb", jpeg);
        using var without = await stubs.RegisterAsync("100000042", "plain");
        // Only the device registered without thumbnail bytes is loaded into the row, so the row
        // must stay without an image, while the other device returns exactly the bytes it sent.
        var row = new DeviceRow { Id = "100000042" };

        await row.LoadThumbAsync(stubs.Admin);

        Assert.Equal(jpeg, await stubs.Admin.GetThumbnailAsync("100000041"));
        Assert.False(row.HasThumb);
        Assert.Null(row.ThumbImage);
    }
}
