using System.Text.RegularExpressions;

namespace RalneVex.Desktop.Models;

/// <summary>画面に出す形への整え。</summary>
public static class Fmt
{
    /// <summary>端末 ID を ID 欄と同じく 3 桁ごとに区切る("123456789" → "123 456 789")。</summary>
    public static string DeviceId(string id) => Regex.Replace(id, @"(\d{3})(?=\d)", "$1 ");
}
