/*
 * Wraps a notification-area icon with a two-item context menu. The menu items and a left
 * double-click call the Open and Exit delegates, which are read at click time, so the owner may
 * set them after construction. The icon is loaded once from the file, and disposal releases the
 * tray before the icon whose handle it uses.
 */
using H.NotifyIcon.Core;

namespace RalneVex.Desktop.Services;

/// <summary>通知領域のアイコン。ダブルクリックか「開く」で窓を出し、「終了」で終わる。</summary>
public sealed class TrayIcon : IDisposable
{
    public Action? Open { get; set; }
    public Action? Exit { get; set; }

    readonly System.Drawing.Icon _icon;
    readonly TrayIconWithContextMenu _tray;

    public TrayIcon(string iconPath, string tip)
    {
        _icon = new System.Drawing.Icon(iconPath);
        _tray = new TrayIconWithContextMenu
        {
            Icon = _icon.Handle,
            ToolTip = tip,
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("開く", (_, _) => Open?.Invoke()),
                    new PopupMenuItem("終了", (_, _) => Exit?.Invoke()),
                },
            },
        };
        _tray.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent is MouseEvent.IconLeftDoubleClick) Open?.Invoke();
        };
        _tray.Create();
    }

    public void Dispose()
    {
        _tray.Dispose();
        _icon.Dispose();
    }
}
