/*
 * Lets the user pick a remote device and connect to it with a passcode. On arrival the page loads
 * the device list from the server, which needs a saved admin token. It marks favorites, sorts the
 * list and shows it at once, then fetches each device's online state and thumbnail in the
 * background. Row buttons fill in the ID, toggle a favorite or delete a registration, and each of
 * these reloads the list. The ID box is regrouped as the user types, and Connect checks that the
 * device is registered and online before handing the session details to the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalneVex.Desktop.Models;
using RalneVex.Desktop.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace RalneVex.Desktop.Pages;

/// <summary>接続する端末をえらぶ画面。</summary>
public sealed partial class ConnectPage : Page
{
    /// <summary>
    /// Setting IdBox.Text inside IdBox_TextChanged raises TextChanged again, and this flag makes
    /// that nested call return at once.
    /// </summary>
    private bool _formatting;

    public ConnectPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // 「覚えておく」の状態を見せる
        RememberBox.IsChecked = App.Settings.RememberPass;
        await LoadDevicesAsync();
    }

    /// <summary>
    /// 端末ごとに、いまの状態(オンラインか)を見に行って印を付ける。
    /// </summary>
    private async Task FillOnlineAsync(List<DeviceRow> rows, ItemsControl target)
    {
        var api = ServerApi.FromSettings();

        foreach (var row in rows)
        {
            try
            {
                // Devices are fetched one after another, and a failure or null result leaves that
                // row as it was. The list is rebound only after the loop, by setting ItemsSource
                // to null and then back to rows, so every updated row is redrawn. The sort is not
                // applied again, so a row that comes online stays in its first position.
                var d = await api.GetDeviceAsync(row.Id);
                if (d == null) continue;
                row.Online = d.Online;
                if (!string.IsNullOrEmpty(d.Name)) row.Name = d.Name;
                await row.LoadThumbAsync(api);
            }
            catch { /* ひとつ引けなくても、ほかはつづける */ }
        }
        // 引いた印をいま見えている一覧にも当てる
        DispatcherQueue.TryEnqueue(() => { target.ItemsSource = null; target.ItemsSource = rows; });
    }

    private async Task LoadDevicesAsync()
    {
        // With no token no request is made and the list is cleared.
        if (string.IsNullOrWhiteSpace(App.Settings.AdminToken))
        {
            DevMsg.Text = "「設定」で管理トークン(または組織トークン)を保存すると、端末一覧とお気に入りが使えます。";
            DeviceList.ItemsSource = null;
            return;
        }
        var api = ServerApi.FromSettings();
        try
        {
            DevMsg.Text = "読み込み中…";
            var devices = await api.ListDevicesAsync();
            List<FavoriteInfo> favs = new();
            // If favorites cannot be fetched, the list still loads with no row marked as a
            // favorite.
            try { favs = await api.ListFavoritesAsync(); } catch { /* お気に入り未設定のときは空でよい */ }
            var favIds = favs.Select(f => f.DeviceID).ToHashSet();

            // Rows without a name fall back to the hostname. FavOnly is read only here, at load
            // time. Sort example: an offline favorite comes before an online non-favorite, and
            // within each group online rows come first, then rows sort by name.
            var rows = devices.Select(d => new DeviceRow
                {
                    Id = d.ID,
                    Name = string.IsNullOrEmpty(d.Name) ? d.Hostname : d.Name,
                    Platform = d.Platform,
                    Online = d.Online,
                    Favorite = favIds.Contains(d.ID),
                })
                .Where(r => FavOnly.IsChecked != true || r.Favorite)   // お気に入りだけ
                .OrderByDescending(r => r.Favorite)    // お気に入りを上に
                .ThenByDescending(r => r.Online)       // 次にオンラインの端末
                .ThenBy(r => r.Name)
                .ToList();

            DeviceList.ItemsSource = rows;
            // The count is taken after the favorites-only filter.
            DevMsg.Text = rows.Count == 0 ? "端末がありません" : $"{rows.Count} 台";
            // The list shows at once; online marks and thumbnails are filled in afterwards.
            _ = FillOnlineAsync(rows, DeviceList);
        }
        catch (Exception ex)
        {
            DeviceList.ItemsSource = null;
            DevMsg.Text = "端末一覧を取得できません: " + ex.Message;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDevicesAsync();

    /// <summary>一覧から選んだとき:IDを入れて、パスコードがあればそこへ移る。</summary>
    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the raw ID, and Fmt.DeviceId turns it into the form shown in the box.
        if (sender is Button b && b.Tag is string id)
        {
            IdBox.Text = Fmt.DeviceId(id);
            if (PassBox.Password.Length > 0)
            {
                ConnectBtn.Focus(FocusState.Programmatic);
            }
            else
            {
                PassBox.Focus(FocusState.Programmatic);
            }
        }
    }

    /// <summary>「覚えておく」を切り替えたとき:それまで覚えていたものの扱いを決める。</summary>
    private void Remember_Click(object sender, RoutedEventArgs e)
    {
        // Turning remembering off erases every saved passcode. Turning it on only saves the
        // setting, and a passcode is stored at the next connect.
        App.Settings.RememberPass = RememberBox.IsChecked == true;
        if (!App.Settings.RememberPass)
        {
            App.Settings.ForgetAllPasscodes();
        }
        else
        {
            App.Settings.Save();
        }
    }

    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.ForgetAllPasscodes();
        PassBox.Password = "";
        Show("覚えていたパスコードを消しました", InfoBarSeverity.Success);
    }

    /// <summary>星印を押したとき:お気に入りに加える/外す。</summary>
    private async void Fav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        var api = ServerApi.FromSettings();
        try
        {
            // ItemsSource is null when no token is set or loading failed, so an empty list stands
            // in.
            var current = DeviceList.ItemsSource as List<DeviceRow>
                          ?? new List<DeviceRow>();
            var row = current.FirstOrDefault(r => r.Id == id);
            // A row not found in the current list counts as not a favorite, so it is added with an
            // empty name.
            if (row?.Favorite == true)
            {
                await api.RemoveFavoriteAsync(id);
            }
            else
            {
                await api.AddFavoriteAsync(id, row?.Name ?? "");
            }
            // A full reload re-reads the favorite marks and applies the sort again.
            await LoadDevicesAsync();   // 印と並びを取り直す
        }
        catch (Exception ex)
        {
            DevMsg.Text = "お気に入りを更新できません: " + ex.Message;
        }
    }

    /// <summary>端末一覧の消しは、相手端末の側の登録を消す。</summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        var current = DeviceList.ItemsSource as List<DeviceRow>;
        var row = current?.FirstOrDefault(r => r.Id == id);
        // The ID is used as the display name when the row has no name.
        var name = string.IsNullOrEmpty(row?.Name) ? id : row.Name;
        // Close is the default button, so the dialog's default action is to cancel.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "この端末の登録を消しますか?",
            Content = name + "(" + (row?.IdLabel ?? id) + ")を一覧から消します。"
                      + System.Environment.NewLine
                      + "消すとこの ID では繋げなくなります。元には戻せません。"
                      + System.Environment.NewLine
                      + "相手の端末に入れ直すと、別の ID で登録し直されます。",
            PrimaryButtonText = "消す",
            CloseButtonText = "やめる",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            var ok = await ServerApi.FromSettings().DeleteDeviceAsync(id);
            // A false result is reported as a missing admin token, while exceptions show the
            // server message.
            DevMsg.Text = ok ? $"{name} の登録を消しました"
                             : $"{name} を消せませんでした(管理トークンを設定画面で入れてください)";
            await LoadDevicesAsync();
        }
        catch (Exception ex)
        {
            DevMsg.Text = "消せませんでした: " + ex.Message;
        }
    }

    private void IdBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_formatting) return;
        _formatting = true;
        try
        {
            // Only the digits are kept and capped at nine, then grouped by three. For example,
            // "12a34" becomes "1234", shown as "123 4". An input of "1234567890" becomes
            // "123456789", shown as "123 456 789".
            var digits = new string(IdBox.Text.Where(char.IsDigit).ToArray());
            if (digits.Length > 9) digits = digits[..9];
            // 3桁ごとに空白を入れて見せる(中身は数字だけ)
            var shown = digits.Length <= 3 ? digits
                      : digits.Length <= 6 ? digits[..3] + " " + digits[3..]
                      : $"{digits[..3]} {digits[3..6]} {digits[6..]}";
            // The text is written back only when it differs, and the caret is moved to the end
            // because replacing the text would otherwise move it.
            if (shown != IdBox.Text)
            {
                IdBox.Text = shown;
                IdBox.SelectionStart = shown.Length;
            }
            if (digits.Length == 9)
            {
                // A saved passcode fills the box only when one exists, and an empty lookup leaves
                // the current entry alone.
                var saved = App.Settings.Passcode(digits);
                if (saved.Length > 0) PassBox.Password = saved;
            }
        }
        finally { _formatting = false; }
    }

    private void PassBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // While a check runs the button is off, and Enter is ignored like a click on it.
        if (e.Key == VirtualKey.Enter && ConnectBtn.IsEnabled) Connect_Click(sender, e);
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The spaces added for display are stripped before the length check.
        var id = new string(IdBox.Text.Where(char.IsDigit).ToArray());
        var pass = PassBox.Password;
        if (id.Length != 9) { Show("端末 ID は 9 桁の数字です", InfoBarSeverity.Error); return; }
        if (pass.Length == 0) { Show("パスコードを入力してください", InfoBarSeverity.Error); return; }

        // The button stays off until finally, which also runs on the early returns below.
        // PassBox_KeyDown tests this before acting on Enter.
        ConnectBtn.IsEnabled = false;
        try
        {
            Show("端末を確認しています…", InfoBarSeverity.Informational);
            var info = await ServerApi.FromSettings().GetDeviceAsync(id);
            if (info == null) { Show("その端末 ID は登録されていません", InfoBarSeverity.Error); return; }
            // オフラインなら繋がる相手がいないので、すぐ伝える
            if (!info.Online)
            {
                Show($"{info.Name} はオフラインです", InfoBarSeverity.Error);
                return;
            }

            Msg.IsOpen = false;
            // The recent entry and the passcode are recorded before the session starts.
            App.Settings.AddRecent(id, info.Name);
            App.Settings.RememberPasscode(id, pass);
            App.Main?.EnterSession(new SessionParams(
                App.Settings.ServerUrl, id, info.Name, pass,
                App.Settings.AdminToken, App.Settings.Preset));
            // With remembering off, the box is cleared once the session has been handed over.
            if (!App.Settings.RememberPass) PassBox.Password = "";
        }
        catch (Exception ex)
        {
            Show("接続できません: " + ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ConnectBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Connect and Forget share this single InfoBar to show messages.
    /// </summary>
    private void Show(string text, InfoBarSeverity sev)
    {
        Msg.Message = text;
        Msg.Severity = sev;
        Msg.IsOpen = true;
    }
}
