/*
 * Appends timestamped lines to a log file in the settings folder, holding a lock so lines from
 * different threads do not interleave. Every failure is swallowed, so logging never throws.
 */
namespace RalneVex.Desktop.Services;

/// <summary>アプリのログ(設定と同じフォルダーの desktop.log)。書けなくてもアプリは止めない。</summary>
public static class Log
{
    static readonly object Gate = new();

    public static string Path { get; } = System.IO.Path.Combine(AppSettings.Dir, "desktop.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettings.Dir);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { /* ログが書けないことは伝えようがない */ }
    }
}
