/*
 * Runs a line-based JSON protocol over the agent's named pipe. Each command is written as one line
 * holding an increasing id, the command name and an args object. The caller then waits in a
 * pending table keyed by that id. A background read loop started by the constructor completes
 * those waits when a line's re field matches, and treats lines carrying a status object as state
 * updates. When the pipe ends, every pending call is completed with a disconnect error and Closed
 * fires.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalneVex.Desktop.Models;

namespace RalneVex.Desktop.Services;

/// <summary>
/// この PC のエージェントとの制御チャネル。名前付きパイプに 1 行 1 つの JSON を流す。
/// 命令には返事が来る(断られたら error)。状態は変わるたびに status で届く。
/// </summary>
public sealed class ControlClient : IDisposable
{
    /// <summary>
    /// Snake-case naming lets keys such as auto_passcode and eula_required fill the matching
    /// PascalCase properties of AgentStatus.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    readonly NamedPipeClientStream _pipe;
    readonly StreamWriter _writer;
    readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// An entry is removed by its reply, by a failed write or by a timeout.
    /// </summary>
    readonly ConcurrentDictionary<int, TaskCompletionSource<string?>> _pending = new();
    int _nextId;

    /// <summary>最後に届いた状態。</summary>
    public AgentStatus? Latest { get; private set; }
    public event Action<AgentStatus>? StatusChanged;
    /// <summary>エージェントとの接続が切れた。</summary>
    public event Action? Closed;

    ControlClient(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        // The read loop runs on the thread pool, so StatusChanged and Closed are raised off the UI
        // thread.
        _ = Task.Run(ReadLoopAsync);
    }

    /// <summary>エージェントのパイプに繋ぐ。timeout のうちに繋がらなければ null。</summary>
    public static async Task<ControlClient?> ConnectAsync(string pipeName, TimeSpan timeout)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds);
            return new ControlClient(pipe);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            // Only timeouts and I/O errors count as not connected; the pipe is disposed here
            // because no client ever takes ownership of it.
            pipe.Dispose();
            return null;
        }
    }

    async Task ReadLoopAsync()
    {
        try
        {
            using var reader = new StreamReader(_pipe, Encoding.UTF8);
            while (await reader.ReadLineAsync() is { } line)
            {
                // A line that is not JSON throws JsonException, which ends the loop and closes the
                // channel.
                var m = JsonNode.Parse(line);
                // A status replaces Latest before subscribers hear of it. Any other line with re
                // is a reply: a missing or null error completes the call with null, meaning
                // success. A reply whose id is no longer pending, such as a timed-out call, is
                // dropped.
                if (m?["status"] is JsonObject st && st.Deserialize<AgentStatus>(Json) is { } status)
                {
                    Latest = status;
                    StatusChanged?.Invoke(status);
                }
                else if (m?["re"] is { } re && _pending.TryRemove((int)re, out var call))
                    call.TrySetResult((string?)m["error"]);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or JsonException) { Log.Write("control: " + ex.Message); }
        // Reached after any handled ending, so no caller waits out the full ten seconds once the
        // pipe is gone.
        foreach (var call in _pending.Values) call.TrySetResult("エージェントとの接続が切れました");
        Closed?.Invoke();
    }

    /// <summary>命令を送って返事を待つ。断られたらその理由で投げる。</summary>
    async Task CallAsync(string cmd, object? args = null)
    {
        // Ids start at 1 and stay unique across threads.
        var id = Interlocked.Increment(ref _nextId);
        var call = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so even an immediate reply finds it.
        _pending[id] = call;
        // The lock keeps concurrent calls from interleaving their lines on the pipe.
        await _sendLock.WaitAsync();
        // With no args an empty object is sent, so the first ping writes
        // {"id":1,"cmd":"ping","args":{}}.
        try { await _writer.WriteLineAsync(JsonSerializer.Serialize(new { id, cmd, args = args ?? new { } })); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _pending.TryRemove(id, out _);
            throw new InvalidOperationException("エージェントとの接続が切れました", ex);
        }
        finally { _sendLock.Release(); }

        // After ten seconds without a reply the call gives up; a later reply finds no pending
        // entry and is ignored.
        if (await Task.WhenAny(call.Task, Task.Delay(TimeSpan.FromSeconds(10))) != call.Task)
        {
            _pending.TryRemove(id, out _);
            throw new TimeoutException("エージェントが応答しません");
        }
        // A null result means success; any string is the agent's reason and becomes the exception
        // message.
        if (await call.Task is { } error) throw new InvalidOperationException(error);
    }

    public Task PingAsync() => CallAsync("ping");
    public Task AnswerAskAsync(string sid, bool ok) => CallAsync("answer_ask", new { sid, ok });
    public Task SetQualityAsync(int fps, double spp, int kbps) => CallAsync("set_quality", new { fps, spp, kbps });
    public Task SetAudioAsync(bool on, string source) => CallAsync("set_audio", new { on, source });
    public Task AcceptEulaAsync() => CallAsync("accept_eula");
    public Task RotatePasscodeAsync() => CallAsync("rotate_passcode");
    public Task SetSharingAsync(bool on) => CallAsync("set_sharing", new { on });
    public Task SetNoticeBarAsync(bool on) => CallAsync("set_notice_bar", new { on });
    public Task SetAllowAskAsync(bool on) => CallAsync("set_allow_ask", new { on });
    public Task AddControllerAsync(string label, string pub) => CallAsync("add_controller", new { label, pub });
    public Task RemoveControllerAsync(string pub) => CallAsync("remove_controller", new { pub });
    /// <summary>"auto" | "fixed" | "both"</summary>
    public Task SetPasscodeModeAsync(string mode) => CallAsync("set_passcode_mode", new { mode });
    /// <summary>"" で消す。</summary>
    public Task SetFixedPasscodeAsync(string pass) => CallAsync("set_fixed_passcode", new { pass });
    public Task SetNameAsync(string name) => CallAsync("set_name", new { name });
    public Task DisconnectAsync(string sid) => CallAsync("disconnect", new { sid });
    public Task ShowPanelAsync() => CallAsync("show_panel");
    public Task SetPermAsync(string sid, bool input, bool clip, bool files) => CallAsync("set_perm", new { sid, input, clip, files });

    public void Dispose()
    {
        _pipe.Dispose();
        _sendLock.Dispose();
    }
}
