// Stand-in for "RalneVex Host", the agent that shares this PC: it would capture the screen and
// inject input, a device that can't be had here. It registers with the server as a device, does
// the host's side of a relay session for real (challenge, passcode check, ECDH and AES-GCM), sends
// a blank placeholder picture as its screen, writes each input event to its log instead of
// injecting it, and serves the app's control channel (a named pipe, one JSON message a line).
// Start:
//   dotnet run --project stubs/host -- --server http://127.0.0.1:5080 --data DIR
//   [--pipe NAME] [--id 123456789] [--name NAME] [--passcode CODE]
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalneVex.HostStub;

var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
var data = opt.GetValueOrDefault("data") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ralnevex", "host");
Directory.CreateDirectory(data);
var agent = new Agent(opt.GetValueOrDefault("server") ?? "http://127.0.0.1:5080", data, opt);
await Task.WhenAll(agent.ServerLoopAsync(), agent.ControlLoopAsync(opt.GetValueOrDefault("pipe") ?? "ralnevex-host"));

namespace RalneVex.HostStub
{
    sealed partial class Agent
    {
        public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        const string Eula = "# 利用許諾(スタンドイン)\n\nこのエージェントは開発用の代役です。\n\n- 画面は空の画像です\n- 入力はログに書くだけです\n";
        static readonly string EulaHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Eula)));

        readonly string _server, _statePath, _logPath;
        readonly State _s;
        readonly object _gate = new();
        readonly List<StreamWriter> _clients = [];
        readonly Dictionary<string, Session> _sessions = [];
        Peer? _serverPeer;
        int _triesLeft = MaxTries;
        DateTime _lockedUntil;
        const int MaxTries = 5, Iters = 100_000;

        public Agent(string server, string dataDir, Dictionary<string, string> opt)
        {
            _server = server.TrimEnd('/');
            _statePath = Path.Combine(dataDir, "state.json");
            _logPath = Path.Combine(dataDir, "host.log");
            _s = File.Exists(_statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath), Json)! : new State();
            if (opt.TryGetValue("id", out var id)) _s.Id = id;
            if (opt.TryGetValue("name", out var name)) _s.Name = name;
            if (opt.TryGetValue("passcode", out var pass)) _s.AutoPasscode = pass;
            Save();
            Log($"started: id {_s.Id}, server {_server}");
        }

        public void Log(string line)
        {
            lock (_gate) File.AppendAllText(_logPath, $"{DateTime.Now:HH:mm:ss.fff} {line}\n");
        }

        void Save() { lock (_gate) File.WriteAllText(_statePath, JsonSerializer.Serialize(_s, Json)); }

        Uri Ws(string path)
        {
            var u = new Uri(_server);
            return new Uri($"{(u.Scheme == "https" ? "wss" : "ws")}://{u.Authority}{u.AbsolutePath.TrimEnd('/')}{path}");
        }

        // ----- server: registration and relay requests -----

        public async Task ServerLoopAsync()
        {
            while (true)
            {
                try
                {
                    using var ws = new ClientWebSocket();
                    await ws.ConnectAsync(Ws("/ws/host"), default);
                    var peer = new Peer(ws);
                    var registered = _s.Name;
                    await peer.SendTextAsync(new { type = "register", id = _s.Id, name = registered, hostname = Environment.MachineName, platform = Platform });
                    await peer.SendTextAsync(new { type = "thumb", jpeg = Convert.ToBase64String(Screen.Jpeg) });
                    _serverPeer = peer;
                    //  A name set while registering is handed on here, since set_name saw no server yet.
                    if (_s.Name != registered) await peer.SendTextAsync(new { type = "name", name = _s.Name });
                    PushStatus();
                    while (await peer.ReceiveAsync() is { Text: { } text })
                    {
                        var m = JsonNode.Parse(text)!;
                        var sid = (string?)m["sid"] ?? "";
                        if ((string?)m["type"] == "relay")
                            _ = Task.Run(() => RunSessionAsync(sid, (string?)m["ip"] ?? ""));
                        else if ((string?)m["type"] == "bye" && Find(sid) is { } gone)
                            await gone.Peer.CloseAsync();
                    }
                }
                catch (Exception ex) { Log("server: " + ex.Message); }
                _serverPeer = null;
                PushStatus();
                await Task.Delay(2000);
            }
        }

        static string Platform => OperatingSystem.IsWindows() ? "windows" : "linux";

        Session? Find(string sid) { lock (_gate) return _sessions.GetValueOrDefault(sid); }

        // ----- the control channel -----

        public async Task ControlLoopAsync(string pipeName)
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                _ = Task.Run(() => ServeClientAsync(pipe));
            }
        }

        async Task ServeClientAsync(NamedPipeServerStream pipe)
        {
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            lock (_gate) _clients.Add(writer);
            PushStatus();
            try
            {
                using var reader = new StreamReader(pipe);
                while (await reader.ReadLineAsync() is { } line)
                {
                    var m = JsonNode.Parse(line)!;
                    string? error = null;
                    try { await CommandAsync((string?)m["cmd"] ?? "", m["args"] as JsonObject ?? []); }
                    catch (Exception ex) { error = ex.Message; }
                    Write(writer, error == null ? new { re = (int)m["id"]!, ok = true } : new { re = (int)m["id"]!, error });
                    if (error == null) PushStatus();
                }
            }
            catch (IOException) { }
            lock (_gate) _clients.Remove(writer);
            await pipe.DisposeAsync();
        }

        void Write(StreamWriter w, object message)
        {
            lock (_gate)
            {
                try { w.WriteLine(JsonSerializer.Serialize(message, Json)); }
                catch (IOException) { }
            }
        }

        void PushStatus()
        {
            var st = new { status = Status() };
            List<StreamWriter> clients;
            lock (_gate) clients = [.. _clients];
            foreach (var c in clients) Write(c, st);
        }

        object Status()
        {
            List<Session> sessions;
            lock (_gate) sessions = [.. _sessions.Values];
            return new
            {
                asks = sessions.Where(x => x.Asking).Select(x => new { sid = x.Sid, name = x.ViewerName, ip = x.Ip }),
                id = _s.Id, auto_passcode = _s.AutoPasscode, _s.Sharing, _s.NoticeBar, _s.AllowAsk,
                connected = _serverPeer != null,
                passcode_mode = _s.Mode, has_fixed = _s.FixedPasscode.Length > 0, _s.Name,
                server = _server, version = "0.1.0-stub", platform = Platform,
                video = "jpeg", encoder = "jpeg (stand-in)", fps = _s.Fps, scale = _s.Scale, kbps = _s.Kbps,
                monitors = new[] { new { name = "Display 1", w = Screen.W, h = Screen.H, primary = true } },
                sessions = sessions.Where(x => x.Authed).Select(x => new
                {
                    sid = x.Sid, since = x.Since, display = x.ViewerName, detail = x.Ip, transport = "relay",
                    input = x.Input, clip = x.Clip, files = x.Files,
                }),
                _s.Controllers,
                eula_required = _s.EulaAccepted == EulaHash ? null : new { hash = EulaHash, version = "1", body = Eula },
                _s.AudioOn, _s.AudioSource,
            };
        }

        async Task CommandAsync(string cmd, JsonObject a)
        {
            Log($"control: {cmd} {a.ToJsonString()}");
            switch (cmd)
            {
                case "ping": return;
                case "answer_ask":
                    var asking = Find((string?)a["sid"] ?? "") is { Asking: true } x ? x : throw new InvalidOperationException("その求めはもうありません");
                    await AnswerAskAsync(asking, (bool)a["ok"]!);
                    return;
                case "set_quality":
                    _s.Fps = (int)a["fps"]!; _s.Scale = (double)a["spp"]!; _s.Kbps = (int)a["kbps"]!;
                    break;
                case "set_audio": _s.AudioOn = (bool)a["on"]!; _s.AudioSource = (string?)a["source"] ?? "system"; break;
                case "accept_eula": _s.EulaAccepted = EulaHash; break;
                case "rotate_passcode": _s.AutoPasscode = State.NewPasscode(); break;
                case "set_sharing": _s.Sharing = (bool)a["on"]!; break;
                case "set_notice_bar": _s.NoticeBar = (bool)a["on"]!; break;
                case "set_allow_ask": _s.AllowAsk = (bool)a["on"]!; break;
                case "add_controller":
                    var pub = (string?)a["pub"] ?? "";
                    if (pub.Length == 0) throw new InvalidOperationException("公開鍵がありません");
                    _s.Controllers.RemoveAll(c => c.Pub == pub);
                    _s.Controllers.Add(new Controller { Label = (string?)a["label"] ?? "", Pub = pub });
                    break;
                case "remove_controller":
                    if (_s.Controllers.RemoveAll(c => c.Pub == (string?)a["pub"]) == 0) throw new InvalidOperationException("その操作側は登録されていません");
                    break;
                case "set_passcode_mode":
                    var mode = (string?)a["mode"] ?? "";
                    if (mode is not ("auto" or "fixed" or "both")) throw new InvalidOperationException("方式が違います: " + mode);
                    if (mode != "auto" && _s.FixedPasscode.Length == 0) throw new InvalidOperationException("固定パスコードが設定されていません");
                    _s.Mode = mode;
                    break;
                case "set_fixed_passcode":
                    var pass = (string?)a["pass"] ?? "";
                    if (pass.Length is > 0 and < 6) throw new InvalidOperationException("固定パスコードは 6 文字以上にしてください");
                    if (pass.Length == 0 && _s.Mode != "auto") _s.Mode = "auto";
                    _s.FixedPasscode = pass;
                    break;
                case "set_name":
                    _s.Name = (string?)a["name"] is { Length: > 0 } n ? n : throw new InvalidOperationException("端末名が空です");
                    if (_serverPeer is { } sp) await sp.SendTextAsync(new { type = "name", name = _s.Name });
                    break;
                case "disconnect":
                    await (Find((string?)a["sid"] ?? "") ?? throw new InvalidOperationException("そのセッションはありません")).Peer.CloseAsync();
                    return;
                case "show_panel": Log("show panel"); return;
                case "set_perm":
                    var s = Find((string?)a["sid"] ?? "") ?? throw new InvalidOperationException("そのセッションはありません");
                    s.Input = (bool)a["input"]!; s.Clip = (bool)a["clip"]!; s.Files = (bool)a["files"]!;
                    return;
                default: throw new InvalidOperationException("知らないコマンドです: " + cmd);
            }
            Save();
        }
    }

    sealed class Controller
    {
        public string Label { get; set; } = "";
        public string Pub { get; set; } = "";
    }

    /// <summary>What the agent keeps in its data folder.</summary>
    sealed class State
    {
        public string Id { get; set; } = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
        public string Name { get; set; } = Environment.MachineName;
        public string AutoPasscode { get; set; } = NewPasscode();
        public string FixedPasscode { get; set; } = "";
        public string AutoSalt { get; set; } = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        public string FixedSalt { get; set; } = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        public string Mode { get; set; } = "auto";
        public bool Sharing { get; set; } = true;
        public bool NoticeBar { get; set; } = true;
        public bool AllowAsk { get; set; }
        public List<Controller> Controllers { get; set; } = [];
        public int Fps { get; set; } = 15;
        public double Scale { get; set; } = 0.75;
        public int Kbps { get; set; } = 6000;
        public bool AudioOn { get; set; }
        public string AudioSource { get; set; } = "system";
        public string EulaAccepted { get; set; } = "";

        public static string NewPasscode() => System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    }

    /// <summary>The placeholder screen: one blank JPEG.</summary>
    static class Screen
    {
        public static readonly byte[] Jpeg = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "blank.jpg"));
        public const int W = 1280, H = 720;
    }

    /// <summary>A web socket that several tasks send on, one message at a time.</summary>
    sealed class Peer(WebSocket ws)
    {
        readonly SemaphoreSlim _lock = new(1, 1);

        public Task SendTextAsync(object o) =>
            SendAsync(JsonSerializer.SerializeToUtf8Bytes(o, Agent.Json), WebSocketMessageType.Text);

        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await _lock.WaitAsync();
            try { if (ws.State == WebSocketState.Open) await ws.SendAsync(data, type, true, default); }
            catch (WebSocketException) { }
            finally { _lock.Release(); }
        }

        public async Task<(string? Text, byte[]? Binary)> ReceiveAsync()
        {
            var buf = new byte[64 * 1024];
            using var ms = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await ws.ReceiveAsync(buf, default);
                    if (r.MessageType == WebSocketMessageType.Close) return (null, null);
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    return r.MessageType == WebSocketMessageType.Text ? (Encoding.UTF8.GetString(ms.ToArray()), null) : ("", ms.ToArray());
                }
            }
            catch (WebSocketException) { return (null, null); }
        }

        public async Task CloseAsync()
        {
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default); } catch { }
        }
    }
}
