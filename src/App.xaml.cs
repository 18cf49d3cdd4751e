/*
 * Runs the resident desktop app: it builds the main window and a tray icon, starts the agent with
 * the configured server URL, and turns each agent status into ask windows. The close button only
 * hides the window, so the agent keeps running. The tray's exit path sets _exiting and shuts
 * everything down. _asks, keyed by SID, links each ask listed in the latest status to its open
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using RalneVex.Desktop.Models;
using RalneVex.Desktop.Services;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace RalneVex.Desktop;

/// <summary>
/// RalneVex の本体です(仕様書 §2.1)。
/// </summary>
public partial class App : Application
{
    private TrayIcon? _tray;
    private bool _exiting;

    public static MainWindow? Main { get; private set; }
    public static AppSettings Settings { get; } = AppSettings.Load();
    public static AgentHost Agent { get; } = new();

    /// <summary>接続の求めに出している窓。SID で引く。</summary>
    private readonly Dictionary<string, AskWindow> _asks = [];

    public App()
    {
        InitializeComponent();

        //  未処理の例外は記録して、アプリを落とさない。
        UnhandledException += (_, e) =>
        {
            Log.Write("未処理の例外: " + e.Exception);
            e.Handled = true;
        };
        // This handler only logs; it has no Handled flag to set.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Write("未処理の例外(AppDomain): " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Write("未処理の例外(Task): " + e.Exception);
            // Marking the exception observed stops it from being escalated later.
            e.SetObserved();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        //  --tray / --minimized を付けて起動されたときは窓を出さず、トレーにおく。
        var background = Environment.GetCommandLineArgs().Any(a =>
            a.Equals("--tray", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        Main = new MainWindow();
        // _exiting is set only by ExitApp, so every other close is turned into a hide.
        Main.AppWindow.Closing += (_, e) =>
        {
            //  × は終了ではない。エージェントが下がると受けられなくなる(仕様書 §4.1-③)。
            if (_exiting)
                return;
            e.Cancel = true;
            Main.AppWindow.Hide();
        };

        _tray = new TrayIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "ralnevex.ico"), "RalneVex");
        _tray.Open = ShowMain;
        _tray.Exit = ExitApp;

        // In background mode the window already exists but is never activated, so ShowMain can
        // bring it up later.
        if (background) Main.AppWindow.Hide();
        else Main.Activate();

        //  常駐を始める。接続の求めは通知ではなく最前面の窓で確かめる(仕様書 §8.3 ①)。
        Agent.StatusChanged += OnStatus;
        // OnStatus is subscribed before the agent starts, so the first status it reports already
        // opens prompts.
        Agent.StartAsync(Settings.ServerUrl);
    }

    /// <summary>状態が変わるたびに、届いている接続の求めで窓を出し、片づいた窓を畳む。</summary>
    private void OnStatus(AgentStatus st)
    {
        // The work runs on Main's dispatcher because it creates windows. If Main is null, the
        // status is ignored.
        Main?.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
        {
            //  片づいた求め(取り消された・答えた)の窓は畳む。
            foreach (var sid in _asks.Keys.ToList())
                if (!st.Asks.Any(x => x.SID == sid))
                {
                    var stale = _asks[sid];
                    _asks.Remove(sid);
                    stale.CloseQuietly();
                }

            //  新しく来た求めには窓を出し、窓に答えさせる。
            foreach (var a in st.Asks)
            {
                if (_asks.ContainsKey(a.SID)) continue;
                var w = new AskWindow(a);
                w.Answered += (sid, ok) =>
                {
                    var c = Agent.Control;
                    if (c is null) return;
                    // The answer is sent off the UI thread. A failure is only logged, and if
                    // Control is null the answer is dropped.
                    _ = Task.Run(async () =>
                    {
                        try { await c.AnswerAskAsync(sid, ok); }
                        catch (Exception ex) { Log.Write("接続の求めに答えられません: " + ex.Message); }
                    });
                };
                // An answered ask keeps its entry until a status drops it, so a status sent before
                // the agent took the answer opens no second prompt.
                w.Gone += sid => { if (Agent.Control?.Latest?.Asks.Any(x => x.SID == sid) != true) _asks.Remove(sid); };
                _asks[a.SID] = w;
            }
        });
    }

    private void ShowMain()
    {
        if (Main is null) return;
        Main.AppWindow.Show();
        Main.Activate();
    }

    /// <summary>終了する。常駐を了えてから窓とトレーを片づける。</summary>
    private void ExitApp()
    {
        _exiting = true;
        // Unsubscribing first means no new ask windows open while shutting down.
        Agent.StatusChanged -= OnStatus;
        // The values are copied because each window's Gone handler may remove its entry. Closing
        // quietly means no denial is sent for these windows.
        foreach (var w in _asks.Values.ToList()) w.CloseQuietly();
        Agent.Stop();
        _tray?.Dispose();
        Main?.Close();
        // _exiting was set first, so Main.Close above is not cancelled by the Closing handler.
        Exit();
    }
}
