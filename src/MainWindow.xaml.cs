/*
 * Shows one page at a time in ContentFrame, chosen by the Tag string of the selected navigation
 * item. Any other tag, or none, falls back to the connect page. Entering a session hides the
 * navigation pane and opens the session page with its parameters. Leaving restores the pane and
 * returns to the connect page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalneVex.Desktop.Pages;

namespace RalneVex.Desktop;

/// <summary>本体の窓。接続・この PC・設定を切り替え、セッションの間はセッション画面だけを見せる。</summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Nav.SelectedItem = Nav.MenuItems[0];
    }

    void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        var page = ((args.SelectedItem as NavigationViewItem)?.Tag as string) switch
        {
            "this" => typeof(ThisDevicePage),
            "settings" => typeof(SettingsPage),
            _ => typeof(ConnectPage),
        };
        ContentFrame.Navigate(page);
    }

    /// <summary>セッションを始める。切り替えの帯は隠す。</summary>
    public void EnterSession(SessionParams p)
    {
        Nav.IsPaneVisible = false;
        ContentFrame.Navigate(typeof(SessionPage), p);
    }

    /// <summary>セッションを終えて接続の画面へ戻る。</summary>
    public void ExitSession()
    {
        Nav.IsPaneVisible = true;
        // Reselecting the first item before navigating keeps the highlighted menu entry in step
        // with the page actually shown.
        Nav.SelectedItem = Nav.MenuItems[0];
        ContentFrame.Navigate(typeof(ConnectPage));
    }
}
