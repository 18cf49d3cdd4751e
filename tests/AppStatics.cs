using RalneVex.Desktop.Services;

namespace RalneVex.Desktop;

/// <summary>
/// App.xaml.cs needs the XAML compiler, so it is not compiled here. This holds the statics of App
/// that the compiled non-page code reads (ServerApi.FromSettings).
/// </summary>
public static class App
{
    public static AppSettings Settings { get; } = AppSettings.Load();
}
