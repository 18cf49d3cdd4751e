/*
 * Brings up the local agent and owns the single control channel to it. StartAsync first tries the
 * named pipe briefly, in case a resident service is already listening. If none answers, it
 * launches the agent executable with the server URL and data folder and waits longer for the pipe.
 * Set moves State and Message through Starting, Running or Failed and raises Changed, while status
 * messages from the channel are relayed through StatusChanged. Stop drops the channel and kills
 * only a process this class started.
 */
using System.Diagnostics;
using Microsoft.Win32;
using RalneVex.Desktop.Models;

namespace RalneVex.Desktop.Services;

/// <summary>
/// この PC のエージェント(RalneVex Host)。常駐版が聞いていればそれに繋ぎ、いなければ自分で起こして
/// 制御チャネル(ControlClient)を張る。
/// </summary>
public sealed class AgentHost
{
    /// <summary>エージェントの制御チャネルの名前付きパイプ。</summary>
    public const string PipeName = "ralnevex-host";
    const string AgentExe = "ralnevex-host.exe";
    const string ServiceName = "RalneVexHost";

    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ralnevex", "host");
    public static string AgentLogPath => Path.Combine(DataDir, "host.log");

    public event Action<AgentStatus>? StatusChanged;
    /// <summary>State・Message・Control・AttachedToService のどれかが変わった。</summary>
    public event Action? Changed;

    public AgentState State { get; private set; }
    public string Message { get; private set; } = "";
    public ControlClient? Control { get; private set; }
    /// <summary>自分で起こしたのではなく、常駐版(サービス)に繋いでいる。</summary>
    public bool AttachedToService { get; private set; }

    /// <summary>
    /// Serializes StartAsync, so two overlapping starts cannot both launch an agent or attach
    /// twice.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    Process? _process;

    /// <summary>エージェントの実行ファイル。入れた場所、なければアプリの隣。見つからなければ null。</summary>
    public static string? FindAgent() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RalneVex", "Host", AgentExe),
        Path.Combine(AppContext.BaseDirectory, AgentExe),
    }.FirstOrDefault(File.Exists);

    /// <summary>常駐版の Windows サービスが入っているか。</summary>
    public static bool ResidentAgentInstalled
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            return key != null;
        }
    }

    public async Task StartAsync(string serverUrl)
    {
        await _gate.WaitAsync();
        try
        {
            Set(AgentState.Starting, "エージェントに接続しています…");
            // 500 ms is only enough to reach an agent that is already listening; a freshly
            // launched one gets 15 seconds below.
            var c = await ControlClient.ConnectAsync(PipeName, TimeSpan.FromMilliseconds(500));
            AttachedToService = c != null;
            if (c == null)
            {
                var exe = FindAgent();
                if (exe == null) { Set(AgentState.Failed, "RalneVex Host が見つかりません"); return; }
                Directory.CreateDirectory(DataDir);
                _process = Process.Start(new ProcessStartInfo(exe)
                {
                    ArgumentList = { "--server", serverUrl, "--data", DataDir },
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                c = await ControlClient.ConnectAsync(PipeName, TimeSpan.FromSeconds(15));
                // The launched process is killed so it does not keep running with no channel to
                // it.
                if (c == null) { Kill(); Set(AgentState.Failed, "エージェントが応答しません"); return; }
            }
            Control = c;
            // Statuses that arrive before these handlers are attached are still stored in c.Latest
            // by the read loop, and that value is replayed once the ping succeeds.
            c.StatusChanged += st => StatusChanged?.Invoke(st);
            c.Closed += () =>
            {
                // A channel that Stop or a restart has already replaced must not mark the newer
                // state as failed.
                if (Control != c) return;
                Control = null;
                Set(AgentState.Failed, "エージェントとの接続が切れました");
            };
            Set(AgentState.Running, "エージェントの応答を待っています…");
            // The ping proves the agent answers commands; a refusal or timeout throws into the
            // catch below, and the state becomes Failed.
            await c.PingAsync();
            Set(AgentState.Running, "");
            if (c.Latest is { } latest) StatusChanged?.Invoke(latest);
        }
        catch (Exception ex)
        {
            Log.Write("agent: " + ex);
            Set(AgentState.Failed, "エージェントを起動できません: " + ex.Message);
        }
        finally { _gate.Release(); }
    }

    public async Task RestartAsync(string serverUrl)
    {
        Stop();
        await StartAsync(serverUrl);
    }

    /// <summary>繋ぎを切り、自分で起こしたエージェントなら止める。常駐版は止めない。</summary>
    public void Stop()
    {
        var c = Control;
        // Control is cleared before Dispose, so the Closed handler fired by the ending read loop
        // sees a different channel and reports no failure.
        Control = null;
        c?.Dispose();
        Kill();
        AttachedToService = false;
        Set(AgentState.Stopped, "");
    }

    void Kill()
    {
        //  The agent is waited for, so a restart doesn't attach to the one that is going away.
        try { if (_process is { HasExited: false }) { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } }
        catch (Exception ex) { Log.Write("agent: stop " + ex.Message); }
        _process?.Dispose();
        _process = null;
    }

    void Set(AgentState state, string message)
    {
        State = state;
        Message = message;
        Changed?.Invoke();
    }
}
