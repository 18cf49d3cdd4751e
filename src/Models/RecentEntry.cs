/*
 * Defines the JSON shape of one recent-connection entry; the attributes bind each property to the
 * lower-case key used in the settings file.
 */
using System.Text.Json.Serialization;

namespace RalneVex.Desktop.Models;

/// <summary>最近つないだ端末(settings.json の recent)。パスコードは DPAPI で保護した値だけを持つ。</summary>
public sealed class RecentEntry
{
    [JsonPropertyName("id")] public string ID { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("pass_protected")] public string PassProtected { get; set; } = "";
}
