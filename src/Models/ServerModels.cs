/*
 * Defines the types read from the server's JSON responses, with each property bound to its
 * snake_case key by an attribute. Missing string fields stay empty rather than null. Org stays
 * null when the response omits it.
 */
using System.Text.Json.Serialization;

namespace RalneVex.Desktop.Models;

/// <summary>サーバーに登録された端末。</summary>
public sealed class DeviceInfo
{
    [JsonPropertyName("id")] public string ID { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("online")] public bool Online { get; set; }
}

/// <summary>お気に入りに入れた端末。</summary>
public sealed class FavoriteInfo
{
    /// <summary>
    /// Only the device ID is read from a favorite; other fields in the response are ignored by the
    /// deserializer.
    /// </summary>
    [JsonPropertyName("device_id")] public string DeviceID { get; set; } = "";
}

/// <summary>サーバーの情報(接続テスト)。Org はトークンが組織のものでなければ null。</summary>
public sealed class ServerInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("pub_key")] public string PubKey { get; set; } = "";
    [JsonPropertyName("relay")] public bool Relay { get; set; }
    [JsonPropertyName("org")] public OrgInfo? Org { get; set; }
    [JsonPropertyName("role")] public string Role { get; set; } = "";
}

public sealed class OrgInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
}
