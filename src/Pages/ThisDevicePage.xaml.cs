/*
 * Shows and edits this PC's own agent state. While the page is navigated to, it listens to the
 * agent's state and status events and queues every update onto the UI thread. There it writes the
 * latest AgentStatus into texts, switches, the mode combo and the session and controller lists.
 * User actions go back through RunAsync, which calls the current ControlClient and shows any
 * exception in ErrText. The _applying flag keeps the page's own redraws from being sent back as
 * user actions. A license dialog appears when a status requires one, and a separate section
 * reports and installs the resident service through an elevated PowerShell script.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using RalneVex.Desktop.Models;
using RalneVex.Desktop.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using WinUI = Microsoft.UI.Xaml;

namespace RalneVex.Desktop.Pages;

/// <summary>この PC 自身の状態。データを集めない(設計: 受け入れ方)。</summary>
public sealed partial class ThisDevicePage : Page
{
    /// <summary>
    /// True only while OnStatus writes a status into the controls; the toggle and selection
    /// handlers check it so that setting IsOn or SelectedItem from code sends no SetXxxAsync call.
    /// </summary>
    bool _applying; // 画面から直に変えて戻ってくる表示は、操作として返さない
    /// <summary>
    /// MaybeShowEula awaits the dialog, so a status arriving meanwhile would otherwise try to open
    /// a second ContentDialog.
    /// </summary>
    bool _eulaShowing; // 二つ開かない
    /// <summary>
    /// Name last written into NameBox from a status; a new status overwrites the box only when its
    /// name differs from this and the box is unfocused.
    /// </summary>
    string _lastName = "";   // ユーザーが編集中の欄を戻さない
    /// <summary>
    /// Hash of the license closed with 後で; the same hash is not offered again by this page
    /// instance, while a different hash is.
    /// </summary>
    string _eulaDismissedHash = ""; // 「後で」にしたのと同じ版は出さない

    public ThisDevicePage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // ここより前だと、隠し起動で起こされたときにハンドラがない。
        App.Agent.StatusChanged += OnStatus;
        // Called once right away so the bar and the resident section show the current state
        // without waiting for an event.
        App.Agent.Changed += OnAgentChanged;
        OnAgentChanged();

        // ページを行き来してもパスコードが空欄にならないよう、最後の状態で埋める。
        var last = App.Agent.Control?.Latest;
        // Latest is null until a first status arrives; the fields then keep their XAML defaults
        // until StatusChanged fires.
        if (last != null) OnStatus(last);
    }
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Without unsubscribing, the agent events would keep driving this page after it is left.
        App.Agent.StatusChanged -= OnStatus;
        App.Agent.Changed -= OnAgentChanged;
    }

    void OnAgentChanged()
    {
        // 呼び出し側はスレッドプールから来ることがある。
        DispatcherQueue.TryEnqueue(() =>
        {
            // AttachedToService can change together with the agent state, so the resident text is
            // recomputed on every change.
            RefreshResident();
            switch (App.Agent.State)
            {
                case AgentState.Running:
                    // 「待っています」は常に出ていい状態ではない。PING が返ってきたら隠す。
                    AgentBar.IsOpen = !string.IsNullOrEmpty(App.Agent.Message);
                    AgentBar.Severity = InfoBarSeverity.Success;
                    AgentBar.Title = "エージェント";
                    AgentBar.Message = App.Agent.Message;
                    break;
                case AgentState.Failed:
                    AgentBar.IsOpen = true;
                    AgentBar.Severity = InfoBarSeverity.Error;
                    AgentBar.Title = "エージェントを起動できません";
                    AgentBar.Message = App.Agent.Message;
                    break;
                case AgentState.Starting:
                    AgentBar.IsOpen = true;
                    AgentBar.Severity = InfoBarSeverity.Informational;
                    AgentBar.Title = "起動中";
                    AgentBar.Message = App.Agent.Message;
                    break;
                // Any other state is shown as stopped, with a warning.
                default:
                    AgentBar.IsOpen = true;
                    AgentBar.Severity = InfoBarSeverity.Warning;
                    AgentBar.Title = "停止中";
                    AgentBar.Message = App.Agent.Message;
                    break;
            }
        });
    }

    void StatusMsg(string m)
    {
        // Exceptions are swallowed; the text is overwritten by the connection line of the next
        // status.
        try { ConnText.Text = m; } catch {}
    }

    async void MaybeShowEula(AgentEula? e)
    {
        // 設計: データの送出の前に、必ず見せて同意を得る(docs/eula.md)。
        //  - 行き来のたびに同じ文言が出ないよう、出したハッシュを覚える。
        if (e == null || _eulaShowing || e.Hash == _eulaDismissedHash) return;
        _eulaShowing = true;
        try
        {
            // The markdown body is rendered at size 12.5 and scrolls beyond 420 pixels.
            var body = new ScrollViewer { MaxHeight = 420, Content = MarkdownBlock.Build(e.Body, 12.5) };
            var dlg = new ContentDialog
            {
                Title = $"利用許諾への同意(版 {e.Version})",
                Content = body,
                PrimaryButtonText = "同意する",
                CloseButtonText = "後で",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            var r = await dlg.ShowAsync();
            // Any result other than Primary, including closing with 後で, takes the else branch and
            // records the hash.
            if (r == ContentDialogResult.Primary)
            {
                // 同意は版ごとに取り直し。UI から離れても走らせ切る。
                try { var c = App.Agent.Control; if (c != null) await c.AcceptEulaAsync(); }
                catch (Exception ex) { StatusMsg(ex.Message); }
            }
            else
            {
                _eulaDismissedHash = e.Hash;
            }
        }
        finally { _eulaShowing = false; }
    }

    void OnStatus(AgentStatus st)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // MaybeShowEula is async void and returns at its first await, so the fields below are
            // filled while the dialog stays open.
            MaybeShowEula(st.EulaRequired);

            _applying = true;
            try
            {
                IdText.Text        = string.IsNullOrEmpty(st.ID) ? "—" : Fmt.DeviceId(st.ID);
                PassText.Text      = string.IsNullOrEmpty(st.AutoPasscode) ? "—" : st.AutoPasscode;
                SharingSwitch.IsOn    = st.Sharing;
                NoticeBarSwitch.IsOn  = st.NoticeBar;
                AllowAskSwitch.IsOn   = st.AllowAsk;

                ConnText.Text = st.Connected ? "● サーバーに接続中" : "○ サーバー未接続";

                // If no item's Tag equals PasscodeMode, the previous selection stays.
                foreach (ComboBoxItem it in ModeCombo.Items)
                    if ((it.Tag as string) == st.PasscodeMode) ModeCombo.SelectedItem = it;
                FixedState.Text = st.HasFixed ? "設定済み" : "未設定";

                // 編集中(自分がフォーカスを持っている)欄は、レスポンスで戻さない。
                if (st.Name != _lastName && NameBox.FocusState == FocusState.Unfocused)
                {
                    NameBox.Text = st.Name; _lastName = st.Name;
                }
                else if (string.IsNullOrEmpty(NameBox.Text))
                {
                    NameBox.Text = st.Name; _lastName = st.Name;
                }

                ServerText.Text  = string.IsNullOrEmpty(st.Server) ? "—" : st.Server;
                VersionText.Text = $"{st.Version} ({st.Platform})";
                // An empty Encoder means it is not yet decided, so only the video value is shown,
                // marked 未確定.
                EncoderText.Text = string.IsNullOrEmpty(st.Encoder)
                    ? $"{st.Video}(未確定)"
                    : $"{st.Video} / {st.Encoder}  —  {st.FPS}fps  scale {st.Scale:0.##}  {st.Kbps}kbps";

                // For example, two monitors give "A 1920×1080 ★ / B 1280×1024", where ★ marks the
                // primary.
                MonitorText.Text = st.Monitors.Count == 0 ? "—"
                    : string.Join(" / ", st.Monitors.Select(m => $"{m.Name} {m.W}×{m.H}{(m.Primary ? " ★" : "")}"));

                // Oldest session first. TogglePerm later looks sessions up in this same list.
                var sessions = st.Sessions.OrderBy(s => s.Since).ToList();
                SessionList.ItemsSource = sessions;
                NoSessions.Visibility   = sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // 「この PC を見る」は、誰もいないときには要らない(出すと押してから沈黙する)。
                ShowPanelBtn.Visibility = sessions.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

                ControllerList.ItemsSource = st.Controllers;
                NoControllers.Visibility   = st.Controllers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { _applying = false; }
        });
    }

    /// <summary>
    /// Read anew on each access; it is null while no control connection exists.
    /// </summary>
    ControlClient? C => App.Agent.Control;

    async Task RunAsync(Func<ControlClient, Task> f)
    {
        var c = C;
        if (c == null) { ErrText.Text = "エージェントに接続していません"; return; }
        // ErrText is cleared before each call, so it shows only the last call's error.
        try { ErrText.Text = ""; await f(c); }
        catch (Exception e) { ErrText.Text = e.Message; }
    }

    // 端末IDとパスコードは、越境される接続のたびに読み上げるので、コピーの手段を置く。
    static void CopyText(string? s)
    {
        // Skips null, empty and the dash placeholder.
        if (string.IsNullOrEmpty(s) || s == "—") return;
        var p = new Windows.ApplicationModel.DataTransfer.DataPackage();
        p.SetText(s);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(p);
    }
    /// <summary>
    /// Copies from the latest status rather than from IdText, so the raw ID is used instead of the
    /// displayed form.
    /// </summary>
    void CopyId_Click(object s, RoutedEventArgs e)   => CopyText(C?.Latest?.ID);
    void CopyPass_Click(object s, RoutedEventArgs e) => CopyText(C?.Latest?.AutoPasscode);
    async void Rotate_Click(object s, RoutedEventArgs e) => await RunAsync(c => c.RotatePasscodeAsync());

    async void Sharing_Toggled(object s, RoutedEventArgs e)
    { if (!_applying) await RunAsync(c => c.SetSharingAsync(SharingSwitch.IsOn)); }
    async void NoticeBar_Toggled(object s, RoutedEventArgs e)
    { if (!_applying) await RunAsync(c => c.SetNoticeBarAsync(NoticeBarSwitch.IsOn)); }
    async void AllowAsk_Toggled(object s, RoutedEventArgs e)
    { if (!_applying) await RunAsync(c => c.SetAllowAskAsync(AllowAskSwitch.IsOn)); }

    async void AddController_Click(object s, RoutedEventArgs e)
    {
        // A public key is required; the label may be empty.
        var pub = CtlPubBox.Text.Trim();
        if (pub.Length == 0) return;
        await RunAsync(c => c.AddControllerAsync(CtlLabelBox.Text.Trim(), pub));
        // The boxes are cleared after the call even when it failed, because RunAsync catches the
        // error.
        CtlLabelBox.Text = ""; CtlPubBox.Text = "";
    }
    async void RemoveController_Click(object s, RoutedEventArgs e)
    {
        // The row's Tag carries the controller's public key.
        if (s is Button b && b.Tag is string pub) await RunAsync(c => c.RemoveControllerAsync(pub));
    }

    async void Mode_Changed(object s, SelectionChangedEventArgs e)
    {
        if (_applying) return;
        // Sends nothing when the chosen mode already equals the latest status's mode.
        if (ModeCombo.SelectedItem is ComboBoxItem it && it.Tag is string mode
            && C?.Latest?.PasscodeMode != mode)
            await RunAsync(c => c.SetPasscodeModeAsync(mode));
    }
    async void SetFixed_Click(object s, RoutedEventArgs e)
    {
        var p = FixedBox.Password;
        // The six-character minimum is checked locally before any call.
        if (p.Length < 6) { ErrText.Text = "固定パスコードは 6 文字以上にしてください"; return; }
        await RunAsync(c => c.SetFixedPasscodeAsync(p));
        FixedBox.Password = "";
    }
    async void ClearFixed_Click(object s, RoutedEventArgs e)
        => await RunAsync(c => c.SetFixedPasscodeAsync(""));

    async void SetName_Click(object s, RoutedEventArgs e)
    {
        var n = NameBox.Text.Trim();
        // The name is trimmed, so a name made only of spaces is rejected here.
        if (n.Length == 0) { ErrText.Text = "端末名を入力してください"; return; }
        await RunAsync(c => c.SetNameAsync(n));
    }

    async void Disconnect_Click(object s, RoutedEventArgs e)
    {
        // The row's Tag carries the session ID.
        if (s is Button b && b.Tag is string sid) await RunAsync(c => c.DisconnectAsync(sid));
    }
    async void ShowPanel_Click(object s, RoutedEventArgs e)
        => await RunAsync(c => c.ShowPanelAsync());

    void PermInput_Click(object s, RoutedEventArgs e) => TogglePerm(s, "input");
    void PermClip_Click(object s, RoutedEventArgs e)  => TogglePerm(s, "clip");
    void PermFiles_Click(object s, RoutedEventArgs e) => TogglePerm(s, "files");

    async void TogglePerm(object s, string which)
    {
        if (s is not ToggleButton b || b.Tag is not string sid) return;
        var sess = (SessionList.ItemsSource as IEnumerable<AgentSession>)
            ?.FirstOrDefault(x => x.SID == sid);
        if (sess == null) return;
        // SetPermAsync takes all three flags, so the session's current flags are kept and only the
        // clicked one is replaced. With input=true, clip=false, files=true, checking clip sends
        // (sid, true, true, true).
        bool input = sess.Input, clip = sess.Clip, files = sess.Files;
        switch (which)
        {
            case "input": input = b.IsChecked == true; break;
            case "clip":  clip  = b.IsChecked == true; break;
            case "files": files = b.IsChecked == true; break;
        }
        await RunAsync(c => c.SetPermAsync(sid, input, clip, files));
    }

    // ------- 常駐版(Windows サービス)-------
    //
    // サインイン前の画面(ログイン/UAC/ロック)を取るには、SYSTEM で動く版が要る。
    // ここで扱うのは「入っているか」だけ。入れるのは管理者権限で別プロセスに任せる。
    void RefreshResident()
    {
        // Installed and attached are separate: the service can be installed while this app is not
        // connected to it.
        bool installed = AgentHost.ResidentAgentInstalled;
        bool attached  = App.Agent.AttachedToService;
        ResidentState.Text = installed
            ? (attached ? "常駐版が入っていて、いまはそれに繋いでいます。ログイン画面や UAC も操作できます。"
                        : "常駐版が入っていますが、いまは動いていません。")
            : "いまはサインイン中だけ動きます。ログイン画面・UAC・ロック画面は映りません。";
        // Once installed, the button stays disabled; this page has no removal path.
        InstallResidentBtn.IsEnabled = !installed;
        InstallResidentBtn.Content   = installed ? "追加済み" : "常駐版を追加する";
    }

    async void InstallResident_Click(object s, RoutedEventArgs e)
    {
        // Disabled during the run; RefreshResident at the end enables it again unless the install
        // succeeded.
        InstallResidentBtn.IsEnabled = false;
        ResidentMsg.Text = "管理者の確認を待っています…";
        try
        {
            // エージェントは install-service.ps1 も一緒に運ぶ(desktop/package.ps1)。
            // パッケージ版から呼ばれたケースでも、アプリのフォルダから引けるようにしておく。
            var dir = AppContext.BaseDirectory.TrimEnd('\\');
            var script = Path.Combine(dir, "install-service.ps1");
            // Returns early and enables the button again, since RefreshResident is not reached on
            // this path.
            if (!File.Exists(script)) { ResidentMsg.Text = "install-service.ps1 が見つかりません(アプリと同じフォルダーに置いてください)"; InstallResidentBtn.IsEnabled = true; return; }

            // 引用符を閉じて別の引数を足されないよう、サーバー URL から引用符と末尾の \ を除く。
            var server = (AppSettings.Load().ServerUrl ?? "").Replace("\"", "").TrimEnd('\\');

            // 常駐版の stdout/stderr は、サービスは画面を持たないのでログから拾う。
            // 同じ ProgramData\RalneVex のもの(HostLog)。ここを別の場所にすると、
            // 見せたい診断をアプリが見られない。
            var si = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = true,
                Verb = "runas", // UAC
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" " +
                            $"-Server \"{server}\" -Source \"{dir}\"",
            };
            // Process.Start can return null; then there is no wait and the result is judged
            // directly.
            using var p = Process.Start(si);
            // WaitForExit runs on the thread pool so the UI thread stays responsive during the UAC
            // prompt and the script.
            if (p != null) await Task.Run(() => p.WaitForExit());
            // Success is judged by checking the installed state again, not by the script's exit
            // code.
            ResidentMsg.Text = AgentHost.ResidentAgentInstalled
                ? "入りました。次回のサインインからログイン画面でも動きます。"
                : "入りませんでした(取り消されたか、失敗しました)。";
        }
        catch (Exception ex) { ResidentMsg.Text = "追加できませんでした: " + ex.Message; }
        // Runs after success, failure and exceptions alike, so the text and button match the
        // actual install state.
        RefreshResident();
    }
}
