/*
 * Persists desktop settings as indented JSON under the local application data folder, and keeps
 * the admin token and per-device passcodes on disk only as DPAPI-protected Base64. Load reads the
 * file, restores the default for a blank server URL, decrypts the token, and migrates a legacy
 * plaintext token by saving again. Save protects AdminToken again on every write, so AdminToken is
 * the working value and AdminTokenProtected is derived from it. The recent-list and passcode
 * methods change the shared Recent list and save at once. Load and save failures are logged, not
 * thrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using RalneVex.Desktop.Models;

namespace RalneVex.Desktop.Services;

/// <summary>設定(%LOCALAPPDATA%\ralnevex\desktop\settings.json)。管理者トークンはCurrentUser DPAPI保護。</summary>
public sealed class AppSettings
{
    public const string DefaultServer = "https://remote-app.gateway.example";
    [JsonIgnore] public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ralnevex", "desktop");
    [JsonIgnore] public static string FilePath => Path.Combine(Dir, "settings.json");
    /// <summary>
    /// Separate entropy values keep token blobs and passcode blobs apart, because a blob protected
    /// with one entropy will not unprotect with the other.
    /// </summary>
    private static readonly byte[] Entropy = "ralnevex.desktop.admin-token"u8.ToArray();
    private static readonly byte[] PassEntropy = "ralnevex.desktop.passcode"u8.ToArray();

    [JsonPropertyName("server_url")] public string ServerUrl { get; set; } = DefaultServer;
    /// <summary>
    /// Never serialized. Load fills it from AdminTokenProtected, and Save turns it back into that
    /// field.
    /// </summary>
    [JsonIgnore] public string AdminToken { get; set; } = "";                                   // 平文(DPAPIで保護保存)
    [JsonPropertyName("admin_token_protected")] public string AdminTokenProtected { get; set; } = "";
    // 旧形式(平文)からの移行読み込み用 — 保存時には書き出さない
    [JsonPropertyName("admin_token")] public string LegacyAdminToken { get; set; } = "";
    [JsonPropertyName("preset")] public string Preset { get; set; } = "balanced";
    [JsonPropertyName("recent")] public List<RecentEntry> Recent { get; set; } = new();
    [JsonPropertyName("remember_pass")] public bool RememberPass { get; set; } = true;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                if (s != null)
                {
                    if (string.IsNullOrWhiteSpace(s.ServerUrl)) s.ServerUrl = DefaultServer;
                    s.AdminToken = Unprotect(s.AdminTokenProtected);
                    // Migration runs only when the protected field gave nothing, for example when
                    // it is missing or cannot be decrypted for this user. Save then protects the
                    // legacy value and blanks admin_token.
                    if (s.AdminToken.Length == 0 && s.LegacyAdminToken.Length > 0)
                    {   // 旧平文トークンを保護して以後は書き出さない
                        s.AdminToken = s.LegacyAdminToken;
                        s.LegacyAdminToken = "";
                        s.Save();
                    }
                    return s;
                }
            }
        }
        catch (Exception ex) { Log.Write($"設定の読み込みに失敗: {ex.Message}"); }  // 破損時は既定値から再生成
        // Reached when the file is missing, the JSON is null, or any read or parse error occurs.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // If protection fails, Protect returns "", and the token is written as empty.
            AdminTokenProtected = Protect(AdminToken);
            LegacyAdminToken = "";       // 平文を残さない
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Write($"設定の保存に失敗: {ex.Message}"); }
    }

    public void AddRecent(string id, string name)
    {
        // Carry the stored passcode over, so that adding the entry again does not forget it.
        var cur = Recent.FirstOrDefault(r => r.ID == id)?.PassProtected ?? "";
        Recent.RemoveAll(r => r.ID == id);
        Recent.Insert(0, new RecentEntry { ID = id, Name = name,
            At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), PassProtected = cur });
        // Keeps the newest 20. For example, with 21 entries, the one at index 20 is dropped.
        if (Recent.Count > 20) Recent.RemoveRange(20, Recent.Count - 20);
        Save();
    }

    /// <summary>端末ごとの接続パスコードをDPAPI(CurrentUser)保護で記録</summary>
    public void RememberPasscode(string id, string pass)
    {
        var e = Recent.FirstOrDefault(r => r.ID == id);
        // Only entries already in Recent can hold a passcode, so AddRecent must be called first.
        if (e == null) return;
        // The passcode is cleared when remembering is off or the passcode is empty.
        e.PassProtected = RememberPass && pass.Length > 0 ? Protect(pass, PassEntropy) : "";
        Save();
    }
    public string Passcode(string id) =>
        Recent.FirstOrDefault(r => r.ID == id) is { } e ? Unprotect(e.PassProtected, PassEntropy) : "";

    /// <summary>「この端末で接続パスコードを記録」オフ時に記録済みを一括消去</summary>
    public void ForgetAllPasscodes()
    {
        foreach (var r in Recent) r.PassProtected = "";
        Save();
    }

    private static string Protect(string plain) => Protect(plain, Entropy);
    private static string Protect(string plain, byte[] entropy)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        // CurrentUser scope means only the same Windows user can decrypt the result.
        try { return Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(plain), entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) { Log.Write($"保護できませんでした: {ex.Message}"); return ""; }
    }
    private static string Unprotect(string protectedB64) => Unprotect(protectedB64, Entropy);
    private static string Unprotect(string protectedB64, byte[] entropy)
    {
        if (string.IsNullOrEmpty(protectedB64)) return "";
        try { return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedB64), entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) { Log.Write($"復元できませんでした(入れ直してください): {ex.Message}"); return ""; }  // 別PC・別ユーザーでは復元できない(設計どおり)
    }
}
