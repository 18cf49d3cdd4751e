/*
 * Calls the server's REST API, sharing one HttpClient with a 15-second timeout across all
 * instances. Every request goes through SendAsync, which adds the Bearer header only when a token
 * is set and attaches an optional JSON body. EnsureOkAsync then turns any non-success status into
 * an HttpRequestException carrying the status code and response text. A few calls treat particular
 * statuses as answers rather than errors.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using RalneVex.Desktop.Models;

namespace RalneVex.Desktop.Services;

/// <summary>RalneVex サーバーの API。管理トークンは Bearer で渡す。</summary>
public sealed class ServerApi
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    readonly string _base, _token;

    public ServerApi(string serverUrl, string token)
    {
        // Trailing slashes are removed so a base ending in / joins with paths that begin with /
        // without doubling the slash.
        _base = serverUrl.TrimEnd('/');
        _token = token ?? "";
    }

    public static ServerApi FromSettings() => new(App.Settings.ServerUrl, App.Settings.AdminToken);

    async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, _base + path);
        if (_token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body != null) req.Content = JsonContent.Create(body);
        return await Http.SendAsync(req);
    }

    static async Task EnsureOkAsync(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;
        var text = await res.Content.ReadAsStringAsync();
        // The message is the code, the reason and the body, trimmed so an empty body leaves just
        // "404 Not Found".
        throw new HttpRequestException($"{(int)res.StatusCode} {res.ReasonPhrase} {text}".Trim(), null, res.StatusCode);
    }

    async Task<T> GetAsync<T>(string path)
    {
        using var res = await SendAsync(HttpMethod.Get, path);
        await EnsureOkAsync(res);
        // The null-forgiving operator lets a JSON null body come back as null despite the
        // non-nullable return type.
        return (await res.Content.ReadFromJsonAsync<T>())!;
    }

    async Task CallAsync(HttpMethod method, string path, object? body = null)
    {
        using var res = await SendAsync(method, path, body);
        await EnsureOkAsync(res);
    }

    /// <summary>
    /// The ID is escaped so characters such as / or spaces stay inside one path segment.
    /// </summary>
    static string Dev(string id) => "/api/devices/" + Uri.EscapeDataString(id);

    public Task<List<DeviceInfo>> ListDevicesAsync() => GetAsync<List<DeviceInfo>>("/api/devices");

    /// <summary>登録のない ID なら null。</summary>
    public async Task<DeviceInfo?> GetDeviceAsync(string id)
    {
        using var res = await SendAsync(HttpMethod.Get, Dev(id));
        // Only 404 becomes null; every other failure status still throws.
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureOkAsync(res);
        return await res.Content.ReadFromJsonAsync<DeviceInfo>();
    }

    /// <summary>端末が最後に上げた縮小画像(JPEG)。まだないなら null。</summary>
    public async Task<byte[]?> GetThumbnailAsync(string id)
    {
        using var res = await SendAsync(HttpMethod.Get, Dev(id) + "/thumb");
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureOkAsync(res);
        return await res.Content.ReadAsByteArrayAsync();
    }

    public Task<List<FavoriteInfo>> ListFavoritesAsync() => GetAsync<List<FavoriteInfo>>("/api/favorites");

    public Task AddFavoriteAsync(string id, string name) =>
        CallAsync(HttpMethod.Post, "/api/favorites", new { device_id = id, name });

    public Task RemoveFavoriteAsync(string id) =>
        CallAsync(HttpMethod.Delete, "/api/favorites/" + Uri.EscapeDataString(id));

    /// <summary>端末の登録を消す。サーバーが断った(トークンがない・違う)ときは false。</summary>
    public async Task<bool> DeleteDeviceAsync(string id)
    {
        using var res = await SendAsync(HttpMethod.Delete, Dev(id));
        // 401 and 403 become false, while every other failure status still throws.
        if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return false;
        await EnsureOkAsync(res);
        return true;
    }

    public Task<ServerInfo?> GetServerInfoAsync() => GetAsync<ServerInfo?>("/api/server");
}
