/*
 * Shows one always-on-top prompt for a single ask and reports the user's decision through
 * Answered. Gone fires whenever the window closes. A button press answers exactly once. Closing
 * the window unanswered reports a denial, unless CloseQuietly closed it. The window is sized in
 * logical units, scaled by the window's DPI, and placed on its display's work area.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace RalneVex.Desktop;

/// <summary>
/// 接続の求めを許可するか断るかを尋ねる窓です(仕様書 §8.3 ①)。
/// <para>
/// ここで〈許可する〉を押すまで相手は何も見えない。答えないまま窓が閉じたら、
/// 相手に〈断られた〉と返す。
/// </para>
/// </summary>
public sealed class AskWindow
{
    /// <summary>答えが決まった時に呼ぶ。求めの SID と、許可したかどうか。</summary>
    public event Action<string, bool>? Answered;
    /// <summary>窓が閉じた時に呼ぶ。受けている側が一覧から取り除くのに使う。</summary>
    public event Action<string>? Gone;

    public string SID { get; }

    private readonly Window _w = new();
    private bool _answered;
    private bool _quiet;  //  こちらから畳んだ時は、答えなかった扱いにしない。

    public AskWindow(RalneVex.Desktop.Models.AgentAsk a)
    {
        SID = a.SID;
        // A blank or whitespace name falls back to a fixed label.
        var who = string.IsNullOrWhiteSpace(a.Name) ? "名乗りのない相手" : a.Name;

        var box = new StackPanel { Spacing = 10, Padding = new Thickness(24) };
        box.Children.Add(new TextBlock {
            Text = "接続を許可しますか", FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        box.Children.Add(new TextBlock {
            Text = who + " がこの端末を操作しようとしています。", TextWrapping = TextWrapping.Wrap
        });
        if (!string.IsNullOrWhiteSpace(a.IP))
            box.Children.Add(new TextBlock { Text = "接続元 " + a.IP, Opacity = 0.7, FontSize = 12 });
        box.Children.Add(new TextBlock {
            Text = "心当たりがなければ断ってください。許可すると画面が相手に見え、操作もできるようになります。",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.7, FontSize = 12
        });

        var deny = new Button { Content = "断る", MinWidth = 110 };
        var allow = new Button { Content = "許可する", MinWidth = 110, Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        deny.Click += (_, _) => Answer(false);
        allow.Click += (_, _) => Answer(true);

        var row = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0)
        };
        row.Children.Add(deny);
        row.Children.Add(allow);
        box.Children.Add(row);

        _w.Content = new Grid { Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"],
            Children = { box } };
        _w.Title = "RalneVex - 接続の求め";

        var aw = _w.AppWindow;
        try { aw.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "ralnevex.ico")); } catch { }
        // These flags can only be set when the presenter is an OverlappedPresenter; any other
        // presenter keeps its defaults.
        if (aw.Presenter is OverlappedPresenter op) {
            op.IsAlwaysOnTop = true;       //  前へ出しておかないと隠れて答えられない
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
        }
        //  寸法は論理の幅・高さを書き、DPI に合わせて物理の寸法に直す。
        var scale = Dpi(aw) / 96d;
        const int width = 480, height = 300;
        aw.Resize(new SizeInt32((int)(width * scale), (int)(height * scale)));
        var area = DisplayArea.GetFromWindowId(aw.Id, DisplayAreaFallback.Primary).WorkArea;
        // For example, at 144 DPI the scale is 1.5, giving 720×450. On a 1920×1040 work area that
        // places the window at X+600, Y+196. Math.Max keeps an oversized window from starting
        // above or left of the work area.
        aw.Move(new PointInt32(
            area.X + Math.Max(0, (area.Width - (int)(width * scale)) / 2),
            area.Y + Math.Max(0, (area.Height - (int)(height * scale)) / 3)));

        _w.Closed += (_, _) => {
            // Answer and CloseQuietly both set their flag before closing, so this sends a denial
            // only for a window closed some other way.
            if (!_answered && !_quiet) Answered?.Invoke(SID, false);
            Gone?.Invoke(SID);
        };

        _w.Activate();
        // Activate alone may leave the prompt behind other apps, so the native foreground call
        // follows. Any failure there is ignored.
        try { SetForegroundWindow(Microsoft.UI.Win32Interop.GetWindowFromWindowId(aw.Id)); } catch { }
    }

    private void Answer(bool ok)
    {
        // The guard stops a second click, or the Closed handler, from reporting another answer.
        if (_answered) return;
        _answered = true;
        Answered?.Invoke(SID, ok);
        try { _w.Close(); } catch { }
    }

    /// <summary>こちらの都合で畳む。答えなかった扱いにしない(切断したら消える求め)。</summary>
    public void CloseQuietly()
    {
        // The flag is set before Close so the Closed handler skips the denial but still raises
        // Gone.
        _quiet = true;
        try { _w.Close(); } catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hWnd);
    /// <summary>
    /// If the native call fails, 96 is returned, which makes the scale 1.
    /// </summary>
    private static uint Dpi(AppWindow aw) {
        try { return GetDpiForWindow(Microsoft.UI.Win32Interop.GetWindowFromWindowId(aw.Id)); }
        catch { return 96; }
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
}
