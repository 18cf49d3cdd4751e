/*
 * Settings page that edits the saved server URL, admin token and quality preset, and sends
 * streaming quality and audio changes to the running agent through its control channel. While the
 * page is shown it mirrors the agent's reported audio state through the StatusChanged subscription
 * added in OnNavigatedTo and removed in OnNavigatedFrom. Programmatic updates to controls set the
 * _applying flag so that the change handlers they trigger neither save settings nor send anything
 * back to the agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalneVex.Desktop.Models;
using RalneVex.Desktop.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RalneVex.Desktop.Pages;

/// <summary>設定: サーバー接続・端末の配信設定・配信音声・ログ/再起動。</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Must be set around every programmatic control update, or the SelectionChanged and Toggled
    /// handlers would echo the agent's own state back to it or overwrite the saved preset.
    /// </summary>
    bool _applying; // ロード中はコンボ変更の遠隔送信を抑止

    /// <summary>プリセット名 → (fps, spp, kbps)。端末の配信設定で使う。</summary>
    public static readonly Dictionary<string, (int fps, double spp, int kbps)> Presets = new()
    {
        ["speed"] = (30, 0.5, 3000),
        ["balanced"] = (15, 0.75, 6000),
        ["quality"] = (10, 1.0, 12000),
    };

    public SettingsPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _applying = true;
        ServerBox.Text = App.Settings.ServerUrl;
        TokenBox.Password = App.Settings.AdminToken;

        SelectByTag(PresetCombo, App.Settings.Preset);

        // Control may be null when no agent is connected, in which case the audio controls keep
        // whatever they showed before.
        var st = App.Agent.Control?.Latest;
        if (st is not null)
        {
            AudioSwitch.IsOn = st.AudioOn;
            SelectByTag(AudioSourceCombo, string.IsNullOrEmpty(st.AudioSource) ? "system" : st.AudioSource);
        }

        PathsText.Text =
            $"設定: {AppSettings.FilePath}\n" +
            $"エージェント: {AgentHost.FindAgent() ?? "(RalneVex Host が見つかりません)"}\n" +
            $"エージェントのデータ: {AgentHost.DataDir}\n" +
            $"ログ: {Log.Path} / {AgentHost.AgentLogPath}";
        _applying = false;

        // Subscribed after _applying is cleared; the matching unsubscribe in OnNavigatedFrom keeps
        // a left page from being updated.
        App.Agent.StatusChanged += OnStatus;
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        App.Agent.StatusChanged -= OnStatus;
    }

    /// <summary>エージェントの状態変化（配信音声）を反映する。</summary>
    void OnStatus(AgentStatus st)
    {
        // The status event is not assumed to arrive on the UI thread, so control updates are
        // queued onto the page's dispatcher.
        DispatcherQueue.TryEnqueue(() =>
        {
            _applying = true;
            AudioSwitch.IsOn = st.AudioOn;
            SelectByTag(AudioSourceCombo, string.IsNullOrEmpty(st.AudioSource) ? "system" : st.AudioSource);
            _applying = false;
        });
    }

    /// <summary>
    /// Selects the first item whose string Tag equals tag; with no match it falls back to index 0
    /// only when nothing is selected yet, otherwise the current selection stays.
    /// </summary>
    static void SelectByTag(ComboBox box, string tag)
    {
        foreach (var it in box.Items.OfType<ComboBoxItem>())
            if ((it.Tag as string) == tag) { box.SelectedItem = it; return; }
        if (box.SelectedItem is null && box.Items.Count > 0) box.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns "" when nothing is selected or the Tag is not a string, which callers treat as a
    /// missing value.
    /// </summary>
    static string TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    void Show(string text, InfoBarSeverity sev)
    {
        Msg.Message = text;
        Msg.Severity = sev;
        Msg.IsOpen = true;
    }

    // ----- サーバー -----

    async void SaveServer_Click(object sender, RoutedEventArgs e)
    {
        // Trims whitespace and all trailing slashes, so a value ending in "//" is stored without
        // them; the scheme check that follows is case-sensitive.
        var url = ServerBox.Text.Trim().TrimEnd('/');
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            Show("サーバー URL は http(s):// から始めてください", InfoBarSeverity.Error);
            return;
        }
        App.Settings.ServerUrl = url;
        App.Settings.AdminToken = TokenBox.Password.Trim();
        App.Settings.Save();

        Show("保存しました。エージェントを再起動しています…", InfoBarSeverity.Informational);
        // The agent is restarted with the new URL, and the outcome is read from its State
        // afterwards rather than from the awaited call.
        await App.Agent.RestartAsync(url);
        Show(App.Agent.State == AgentState.Running ? "エージェントを再起動しました" : App.Agent.Message,
             App.Agent.State == AgentState.Running ? InfoBarSeverity.Success : InfoBarSeverity.Error);
    }

    async void TestServer_Click(object sender, RoutedEventArgs e)
    {
        // Uses the unsaved box contents, so a connection can be tested before saving; failures
        // from the request reach the catch below.
        var api = new ServerApi(ServerBox.Text.Trim(), TokenBox.Password.Trim());
        try
        {
            var info = await api.GetServerInfoAsync();
            if (info is null)
            {
                ServerInfoText.Text = "サーバー情報を取得できません";
                return;
            }
            var org = info.Org is null ? "(組織トークン未設定 or 無効)" : $"{info.Org.Name} ({info.Org.Slug} / {info.Role})";
            ServerInfoText.Text = $"{info.Name} {info.Version} / 鍵 {info.PubKey} / リレー {(info.Relay ? "有効" : "無効")} / 組織 {org}";
            Show("接続できました", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            ServerInfoText.Text = "";
            Show("接続できません: " + ex.Message, InfoBarSeverity.Error);
        }
    }

    void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_applying) return;
        // Only stores the preset; the host is changed only when ApplyHostQuality_Click is pressed.
        App.Settings.Preset = TagOf(PresetCombo);
        App.Settings.Save();
    }

    // ----- 端末の配信設定 -----

    async void ApplyHostQuality_Click(object sender, RoutedEventArgs e)
    {
        var control = App.Agent.Control;
        if (control is null) { Show("エージェントに接続していません", InfoBarSeverity.Error); return; }

        var (fps, spp, kbps) = Presets[Presets.ContainsKey(TagOf(PresetCombo)) ? TagOf(PresetCombo) : "balanced"];
        try
        {
            await control.SetQualityAsync(fps, spp, kbps);
            Show($"この端末の配信設定を {fps}fps / {spp:0.##} / {kbps}kbps にしました", InfoBarSeverity.Success);
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
    }

    /// <summary>配信音声のオン/オフと音源の変更をエージェントに送る。</summary>
    async void Audio_Changed(object sender, RoutedEventArgs e) => await SendAudioAsync();
    async void AudioSource_Changed(object sender, SelectionChangedEventArgs e) => await SendAudioAsync();

    async Task SendAudioAsync()
    {
        if (_applying) return;
        var control = App.Agent.Control;
        if (control is null) { Show("エージェントに接続していません", InfoBarSeverity.Error); return; }
        try
        {
            var src = TagOf(AudioSourceCombo);
            // An empty source tag is sent as "system", matching the default used when displaying
            // agent status.
            await control.SetAudioAsync(AudioSwitch.IsOn, string.IsNullOrEmpty(src) ? "system" : src);
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
    }

    void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the directory first gives Explorer an existing folder to open; the path is
            // quoted so spaces survive.
            System.IO.Directory.CreateDirectory(AppSettings.Dir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{AppSettings.Dir}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
    }

    async void RestartAgent_Click(object sender, RoutedEventArgs e)
    {
        Show("エージェントを再起動しています…", InfoBarSeverity.Informational);
        // Restarts with the saved URL, not the text currently in ServerBox.
        await App.Agent.RestartAsync(App.Settings.ServerUrl);
        Show(App.Agent.State == AgentState.Running ? "再起動しました" : App.Agent.Message,
             App.Agent.State == AgentState.Running ? InfoBarSeverity.Success : InfoBarSeverity.Error);
    }
}
