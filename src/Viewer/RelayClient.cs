/*
 * Connects as the viewer to a remote host through a relay server, using a signaling socket to
 * request the pairing and a relay socket to carry the session. On the relay socket, text frames
 * carry a plaintext JSON handshake. In it, a challenge is answered with passcode HMACs that are
 * bound to both ECDH public keys. Binary frames are AES-GCM frames sealed with direction-specific
 * keys derived from that exchange. Decrypted control JSON is raised as Ctrl events and video as
 * Video or Jpeg events, and JPEG frames sent in parts are reassembled first. Any loop that ends,
 * and any rejection, funnels through Fail, so Closed fires at most once.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalneVex.Desktop.Services;

namespace RalneVex.Desktop.Viewer;

/// <summary>
/// 中継接続（リレー経由）の VIEWER 側。
/// 認証のやり取りは平文 JSON、その後の制御・入力・映像は ECDH で
/// 張ったセッション鍵で AES-GCM に包んで流す。中継サーバは中身を読めない。
/// </summary>
public sealed class RelayClient : IAsyncDisposable
{
    /// <summary>
    /// The channel byte is the first plaintext byte of each encrypted frame; on receive, OnBinary
    /// acts only on control and video.
    /// </summary>
    public const byte ChCtrl = 0x01;
    public const byte ChVideo = 0x02;
    public const byte ChInput = 0x03;
    public const byte ChFile = 0x04;
    public const byte ChAudio = 0x05;
    const byte FlagBinary = 0x01;
    /// <summary>
    /// Lowest PBKDF2 iteration count accepted from a challenge, and also the count used when the
    /// challenge omits it.
    /// </summary>
    const int MinIters = 100_000;
    /// <summary>
    /// HKDF info labels split one shared secret and nonce into two different keys, one for
    /// receiving (host to viewer) and one for sending.
    /// </summary>
    static readonly byte[] InfoH2V = Encoding.UTF8.GetBytes("ralnevex-relay-v1|h2v");
    static readonly byte[] InfoV2H = Encoding.UTF8.GetBytes("ralnevex-relay-v1|v2h");

    readonly string _serverUrl, _deviceId, _passcode, _orgToken;
    /// <summary>
    /// A single token cancels both receive loops and every pending send or receive; CloseAsync
    /// cancels it.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// One semaphore serializes sends on both sockets, since a ClientWebSocket allows one
    /// outstanding send at a time; it also keeps counter order equal to send order.
    /// </summary>
    readonly SemaphoreSlim _sendLock = new(1, 1);

    ClientWebSocket? _sig;                  // シグナリング
    ClientWebSocket? _relay;                // リレー
    ECDiffieHellman? _ecdh;
    string _pubB64 = "";
    /// <summary>
    /// Both stay null until DeriveKeys runs, so SendAsync and OnBinary drop everything before a
    /// challenge is answered.
    /// </summary>
    AesGcm? _seal, _open;
    /// <summary>
    /// Supplies the last 8 bytes of each outgoing nonce and is reset to zero whenever new keys are
    /// derived.
    /// </summary>
    ulong _ctr;
    /// <summary>
    /// _closed makes Fail report once, _authSent marks that an answer was already sent, and
    /// _shutDown makes CloseAsync run once.
    /// </summary>
    bool _closed, _authSent, _shutDown;

    /// <summary>認証が通ったかどうか。false の間は入力を送らない。</summary>
    public bool Authed { get; private set; }
    /// <summary>中継セッション ID。</summary>
    public string Sid { get; } = RandomHex(8);
    /// <summary>
    /// Taken from the "id" field of the first signaling message, and empty if that field is absent.
    /// </summary>
    public string ViewerId { get; private set; } = "";

    public event Action<string, bool>? Status;          // (message, isError)
    public event Action<JsonElement>? Ctrl;
    public event Action<VideoFrame>? Video;              // H.264
    public event Action<JpegFrame>? Jpeg;                 // JPEG
    public event Action<string>? Closed;

    public RelayClient(string serverUrl, string deviceId, string passcode, string orgToken)
    {
        // Trimming the trailing slash lets WsUri append paths without producing "//".
        _serverUrl = serverUrl.TrimEnd('/');
        _deviceId = deviceId;
        _passcode = passcode;
        // A null token becomes empty, which ConnectAsync treats as no Authorization header.
        _orgToken = orgToken ?? "";
    }

    static string RandomHex(int n)
    {
        // Each byte gives two hex characters, so n/2+1 bytes cover n; for n = 8, 5 bytes give 10
        // characters, cut to 8.
        var b = new byte[n / 2 + 1];
        RandomNumberGenerator.Fill(b);
        return Convert.ToHexString(b).ToLowerInvariant()[..n];
    }

    Uri WsUri(string path)
    {
        var u = new Uri(_serverUrl);
        var scheme = u.Scheme == "https" ? "wss" : "ws";
        return new Uri($"{scheme}://{u.Authority}{u.AbsolutePath.TrimEnd('/')}{path}");
    }

    // ----- シグナリング経由で relay を申し込む -----

    public async Task ConnectAsync()
    {
        // Steps run in a fixed order: signaling socket and greeting, relay socket, relay request,
        // then the ECDH key. The key exists before the relay loop starts, so the challenge handler
        // can use _pubB64.
        Status?.Invoke("シグナリングサーバーへ接続しています…", false);
        _sig = new ClientWebSocket();
        _sig.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        if (!string.IsNullOrEmpty(_orgToken))
            _sig.Options.SetRequestHeader("Authorization", "Bearer " + _orgToken);
        await _sig.ConnectAsync(WsUri("/ws/viewer"), _cts.Token).ConfigureAwait(false);
        // A close frame or a binary first message gives null and throws IOException; after 10
        // seconds the linked token cancels the receive and the exception reaches the caller.
        var first = await ReceiveTextAsync(_sig, TimeSpan.FromSeconds(10)).ConfigureAwait(false)
            ?? throw new IOException("シグナリングサーバーが応答しません");
        using (var wdoc = JsonDocument.Parse(first))
            if (wdoc.RootElement.TryGetProperty("id", out var wv)) ViewerId = wv.GetString() ?? "";
        // Runs unobserved in the background and only reacts to error and bye messages.
        _ = Task.Run(SignalLoopAsync);

        Status?.Invoke("リレーに接続しています…", false);
        _relay = new ClientWebSocket();
        _relay.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        await _relay.ConnectAsync(WsUri($"/ws/relay?sid={Uri.EscapeDataString(Sid)}&role=viewer"), _cts.Token).ConfigureAwait(false);

        // The request names the device and the session id over signaling, and the relay socket
        // above already waits under that sid.
        await SendSignalAsync(new { type = "relay", device_id = _deviceId, sid = Sid }).ConfigureAwait(false);
        Status?.Invoke("端末の応答を待っています…", false);

        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The key goes out as base64 of the 65-byte uncompressed point, and this same string is
        // hashed into the auth data.
        _pubB64 = Convert.ToBase64String(ExportRawPublicKey(_ecdh));
        _ = Task.Run(RelayLoopAsync);
    }

    async Task SendSignalAsync(object o)
    {
        var ws = _sig;
        // Sends are silently dropped while the socket is missing or not open.
        if (ws is null || ws.State != WebSocketState.Open) return;
        var b = JsonSerializer.SerializeToUtf8Bytes(o);
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try { await ws.SendAsync(b, WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    async Task SignalLoopAsync()
    {
        try
        {
            // Ends on cancellation, on a closed socket or close frame, or on an error or bye
            // message.
            while (!_cts.IsCancellationRequested && _sig?.State == WebSocketState.Open)
            {
                var text = await ReceiveTextAsync(_sig, Timeout.InfiniteTimeSpan).ConfigureAwait(false);
                if (text is null) break;
                using var doc = JsonDocument.Parse(text);
                var typ = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (typ == "error")
                {
                    var code = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "不明なエラー";
                    // "peer offline" maps to a specific message; any other code is shown as
                    // received.
                    Fail(code == "peer offline" ? "その端末はオフラインです" : "エラー: " + code);
                    return;
                }
                if (typ == "bye") { Fail("相手から切断されました"); return; }
            }
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested) { Log.Write("relay: signal loop " + ex.Message); }
    }

    async Task RelayLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested && _relay?.State == WebSocketState.Open)
            {
                // Text frames are handshake JSON; every binary frame is treated as AES-GCM.
                var (mt, data) = await ReceiveAsync(_relay).ConfigureAwait(false);
                if (data is null) break;
                if (mt == WebSocketMessageType.Text) await OnPlainAsync(Encoding.UTF8.GetString(data)).ConfigureAwait(false);
                else OnBinary(data);
            }
            // A normal end, by close frame or loop condition, reports the close description,
            // worded by whether Authed was set. Fail ignores this if CloseAsync already set
            // _closed.
            var desc = _relay?.CloseStatusDescription;
            var closeStatus = _relay?.CloseStatus;
            Log.Write($"relay: closed status={closeStatus} desc={desc}");
            var suffix = string.IsNullOrEmpty(desc) ? "" : "(" + desc + ")";
            Fail(Authed ? "接続が切れました" + suffix : "リレー接続が閉じられました" + suffix);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Write("relay: " + ex);
            // Socket and IO errors read as a lost connection; any other exception, including a
            // malformed challenge, reports its message.
            bool lost = ex is WebSocketException or IOException;
            Fail(lost ? (Authed ? "接続が切れました(相手が切断したか、通信が途切れました)" : "リレー接続が切れました")
                      : "リレー接続でエラー: " + ex.Message);
        }
    }

    // ----- 平文の制御メッセージ -----

    async Task OnPlainAsync(string text)
    {
        JsonDocument doc;
        // Text that is not JSON is ignored.
        try { doc = JsonDocument.Parse(text); } catch { return; }
        using (doc)
        {
            var t = doc.RootElement.TryGetProperty("t", out var tv) ? tv.GetString() : "";
            if (t == "relay_ready") { Status?.Invoke("端末とペアリングしました。認証中…", false); return; }
            if (t == "challenge")
            {
                // A second challenge after an answer is taken to mean the passcode was refused,
                // and it ends the session.
                if (_authSent) { Fail("パスコードが受け付けられませんでした"); return; }
                _authSent = true;
                await AnswerChallengeAsync(doc.RootElement).ConfigureAwait(false);
                return;
            }
            if (t == "denied")
            {
                var why = doc.RootElement.TryGetProperty("why", out var w) ? w.GetString() : "";
                Fail(string.IsNullOrEmpty(why) ? "相手に断られました" : why);
                return;
            }
            // 認証後の制御メッセージは AES-GCM 経由でのみ受け付ける
            if (Authed) return;
            // Before Authed is set, other plaintext messages pass through as Ctrl events; after
            // it, only decrypted control frames do.
            Ctrl?.Invoke(doc.RootElement.Clone());
        }
    }

    async Task AnswerChallengeAsync(JsonElement m)
    {
        // A missing nonce, auto_salt or fixed_salt makes GetProperty throw, which ends the relay
        // loop through its error path.
        var nonce = m.GetProperty("nonce").GetString() ?? "";
        // ECDH 公開鍵を返さない古いエージェントは拒否する
        var hostPub = m.TryGetProperty("host_pub", out var hp) ? hp.GetString() ?? "" : "";
        var autoSalt = Convert.FromBase64String(m.GetProperty("auto_salt").GetString() ?? "");
        var fixedSalt = Convert.FromBase64String(m.GetProperty("fixed_salt").GetString() ?? "");
        int iters = m.TryGetProperty("iters", out var it) ? it.GetInt32() : MinIters;

        if (hostPub.Length == 0)
        {
            Fail("端末が ECDH 公開鍵を返しませんでした(古いエージェント?)");
            return;
        }
        // 反復の少ない PBKDF2 で答えると、返した HMAC からパスコードを安く割り出せる
        if (iters < MinIters)
        {
            Fail("端末が弱いパスコード検査を求めました");
            return;
        }

        var nonceBytes = Convert.FromBase64String(nonce);
        // The signed data is the nonce bytes, then the viewer key text, then the host key text, so
        // each HMAC is tied to this one key exchange.
        byte[] data = Concat(nonceBytes, Encoding.UTF8.GetBytes(_pubB64), Encoding.UTF8.GetBytes(hostPub));
        var pwd = Encoding.UTF8.GetBytes(_passcode);
        // The same passcode is stretched with two salts, and one HMAC per derived key goes out in
        // the auth message.
        var kAuto = Rfc2898DeriveBytes.Pbkdf2(pwd, autoSalt, iters, HashAlgorithmName.SHA256, 32);
        var kFixed = Rfc2898DeriveBytes.Pbkdf2(pwd, fixedSalt, iters, HashAlgorithmName.SHA256, 32);

        // Keys are set before anything is sent, so encrypted frames arriving right after the auth
        // message can already be opened.
        DeriveKeys(hostPub, nonceBytes);

        // 相手の許可を求められる場合は先に ask を送る
        if (m.TryGetProperty("can_ask", out var ca) && ca.ValueKind == JsonValueKind.True)
        {
            await SendPlainAsync(JsonSerializer.Serialize(new
            {
                t = "ask", ecdh = _pubB64, v = true, name = Environment.MachineName,
            })).ConfigureAwait(false);
            Status?.Invoke("相手の許可を待っています。相手の画面の「許可する」を押してもらってください", false);
        }

        byte[] authAuto = HMACSHA256.HashData(kAuto, data);
        byte[] authFixed = HMACSHA256.HashData(kFixed, data);
        await SendPlainAsync(JsonSerializer.Serialize(new
        {
            t = "auth", ecdh = _pubB64, v = true, name = Environment.MachineName,
            auth_auto = Convert.ToBase64String(authAuto), auth_fixed = Convert.ToBase64String(authFixed),
        })).ConfigureAwait(false);
        Status?.Invoke("認証中(リレー)…", false);
    }

    void DeriveKeys(string hostPubB64, byte[] nonce)
    {
        // ImportRawPublicKey throws on a malformed key, and that exception leaves through the
        // relay loop's error path.
        var peer = ImportRawPublicKey(Convert.FromBase64String(hostPubB64));
        var shared = _ecdh!.DeriveRawSecretAgreement(peer.PublicKey);
        _open?.Dispose(); _seal?.Dispose();
        // The challenge nonce is the HKDF salt; 32-byte keys with 16-byte tags, and the receive
        // key uses the host-to-viewer label.
        _open = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, nonce, InfoH2V), 16);
        _seal = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, nonce, InfoV2H), 16);
        _ctr = 0;
        // The raw shared secret is wiped once both keys exist.
        CryptographicOperations.ZeroMemory(shared);
    }

    // ----- AES-GCM 包みの受信 -----

    void OnBinary(byte[] buf)
    {
        var open = _open;
        // Frames shorter than 30 bytes (12 nonce, 16 tag, 2 header) are skipped; a 100-byte frame
        // leaves 72 bytes of ciphertext, and after the header 70 of payload.
        if (open is null || buf.Length < 12 + 16 + 2) return;
        var nonce = buf.AsSpan(0, 12);
        int cl = buf.Length - 12 - 16;
        var plain = new byte[cl];
        try { open.Decrypt(nonce, buf.AsSpan(12, cl), buf.AsSpan(12 + cl, 16), plain); }
        catch (CryptographicException) { return; }   // 復号できないものは捨てる

        // plain[1], the flags byte, is not read on receive.
        byte ch = plain[0];
        var payload = plain.AsSpan(2);
        switch (ch)
        {
            case ChCtrl:
                try
                {
                    // Control payloads that fail to parse are dropped.
                    using var doc = JsonDocument.Parse(payload.ToArray());
                    Ctrl?.Invoke(doc.RootElement.Clone());
                }
                catch { }
                break;
            case ChVideo: OnVideo(payload); break;
            default: break;
        }
    }

    void OnVideo(ReadOnlySpan<byte> p)
    {
        // H.264 header is 12 bytes: kind, four unread bytes, keyframe flag at 5, then big-endian
        // width, height and duration, followed by the Annex B data.
        if (p.Length < 12) return;
        byte kind = p[0];
        if (kind == 2)       // H.264 access units (Annex B)
        {
            bool keyframe = p[5] == 1;
            int width = BinaryPrimitives.ReadUInt16BigEndian(p[6..]), height = BinaryPrimitives.ReadUInt16BigEndian(p[8..]);
            int durMs = BinaryPrimitives.ReadUInt16BigEndian(p[10..]);
            Video?.Invoke(new VideoFrame(p[12..].ToArray(), keyframe, durMs, width, height));
        }
        else if (kind == 1)       // JPEG frame (分割送信)
        {
            // A JPEG part header is 14 bytes (kind, seq u32, index, count, width, height, flags),
            // and the chunk follows it.
            if (p.Length < 14) return;
            uint seq = BinaryPrimitives.ReadUInt32BigEndian(p[1..]);
            int idx = BinaryPrimitives.ReadUInt16BigEndian(p[5..]);
            int n = BinaryPrimitives.ReadUInt16BigEndian(p[7..]);
            int fw = BinaryPrimitives.ReadUInt16BigEndian(p[9..]);
            int fh = BinaryPrimitives.ReadUInt16BigEndian(p[11..]);
            byte flags = p[13];
            // Parts with a zero count or an index outside the count are dropped.
            if (n <= 0 || idx >= n) return;
            // The first part seen for a seq fixes the part count, size and flags; later parts'
            // header values are ignored.
            if (!_jpegs.TryGetValue(seq, out var a)) { a = new() { Parts = new byte[n][], W = fw, H = fh, Flags = flags }; _jpegs[seq] = a; }
            // A repeated index is neither stored again nor counted twice.
            if (a.Parts[idx] == null) { a.Parts[idx] = p.Slice(14, p.Length - 14).ToArray(); a.Got++; }
            if (a.Got < n) return;
            // For seq 7 with count 3, parts arriving as 0, 2, 1 complete on the third; any pending
            // seq below 7 is then discarded.
            _jpegs.Remove(seq);
            // それより古い未完成のフレームは捨てる
            foreach (var k in _jpegs.Keys.Where(k => k < seq).ToList())
                _jpegs.Remove(k);

            var joined = new byte[a.Parts.Sum(q => q?.Length ?? 0)];
            int pos = 0;
            // Got equal to the count means every slot is filled, so no part is null here.
            foreach (var c in a.Parts) { c!.CopyTo(joined, pos); pos += c.Length; }
            // Bit 0 of the flags byte becomes the frame's boolean.
            Jpeg?.Invoke(new JpegFrame(joined, a.W, a.H, (a.Flags & 1) != 0));
        }
    }
    /// <summary>
    /// Pending reassemblies keyed by seq, touched only from OnVideo on the relay loop.
    /// </summary>
    readonly Dictionary<uint, JpegAsm> _jpegs = new();

    async Task SendPlainAsync(string text)
    {
        var ws = _relay;
        if (ws is null || ws.State != WebSocketState.Open) return;
        var b = Encoding.UTF8.GetBytes(text);
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try { await ws.SendAsync(b, WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    /// <summary>control / input をセッション鍵の AES-GCM で包んで送る。</summary>
    public async Task SendAsync(byte ch, byte flags, ReadOnlyMemory<byte> payload)
    {
        // The fields are copied once so that CloseAsync nulling _relay mid-send can't change the
        // socket used.
        var ws = _relay; var seal = _seal;
        if (seal is null || ws is null || ws.State != WebSocketState.Open) return;
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var nonce = new byte[12];
            // The nonce is four zero bytes followed by the big-endian counter, incremented under
            // the lock so no two frames share a value.
            BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), _ctr++);
            var plain = new byte[2 + payload.Length];
            plain[0] = ch; plain[1] = flags; payload.Span.CopyTo(plain.AsSpan(2));
            // The layout matches what OnBinary expects: nonce, ciphertext, then the 16-byte tag.
            var frame = new byte[12 + plain.Length + 16];
            nonce.CopyTo(frame, 0);
            seal.Encrypt(nonce, plain, frame.AsSpan(12, plain.Length), frame.AsSpan(12 + plain.Length, 16));
            await ws.SendAsync(frame, WebSocketMessageType.Binary, true, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Write("relay: send " + ex.Message); }
        finally { _sendLock.Release(); }
    }

    public Task SendJsonAsync(byte ch, object o) => SendAsync(ch, 0, JsonSerializer.SerializeToUtf8Bytes(o));
    public Task CtrlAsync(object o) => SendJsonAsync(ChCtrl, o);
    /// <summary>
    /// Input is dropped silently until MarkAuthed is called.
    /// </summary>
    public Task InputAsync(object o) => Authed ? SendJsonAsync(ChInput, o) : Task.CompletedTask;
    /// <summary>認証済みとして入力の送信を許可する。</summary>
    public void MarkAuthed() => Authed = true;

    void Fail(string reason)
    {
        // Only the first reason is reported; later failures are ignored.
        if (_closed) return;
        _closed = true;
        Closed?.Invoke(reason);
    }

    public async Task CloseAsync()
    {
        // Fail がもう _closed を立てていても、ソケットとループは閉じる
        if (_shutDown) return;
        // Setting _closed stops loops that end after shutdown from raising Closed.
        _shutDown = _closed = true;
        // bye goes out before cancellation, because SendSignalAsync sends with _cts.Token.
        try { await SendSignalAsync(new { type = "bye", device_id = _deviceId, sid = Sid }).ConfigureAwait(false); } catch { }
        _cts.Cancel();
        foreach (var ws in new[] { _relay, _sig })
        {
            try
            {
                // CancellationToken.None keeps the close handshake from failing on the already
                // cancelled token.
                if (ws is not null && ws.State == WebSocketState.Open)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            ws?.Dispose();
        }
        _relay = null; _sig = null;
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
        // Runs after CloseAsync, so cancellation has been requested before the ciphers and key are
        // disposed.
        _seal?.Dispose(); _open?.Dispose(); _ecdh?.Dispose();
        _cts.Dispose(); _sendLock.Dispose();
    }

    // ----- WebSocket ユーティリティ -----

    async Task<string?> ReceiveTextAsync(ClientWebSocket ws, TimeSpan timeout)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        // With an infinite timeout only the session token can end the wait.
        if (timeout != Timeout.InfiniteTimeSpan) cts.CancelAfter(timeout);
        var (mt, data) = await ReceiveAsync(ws, cts.Token).ConfigureAwait(false);
        return data is not null && mt == WebSocketMessageType.Text ? Encoding.UTF8.GetString(data) : null;
    }

    async Task<(WebSocketMessageType type, byte[]? data)> ReceiveAsync(ClientWebSocket ws, CancellationToken ct = default)
    {
        // A default token means the session token.
        var token = ct == default ? _cts.Token : ct;
        // Messages larger than the 64 KiB buffer build up across reads in the stream.
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, token).ConfigureAwait(false);
            // A close frame is reported with null data, which callers treat as end of stream.
            if (r.MessageType == WebSocketMessageType.Close)
                return (WebSocketMessageType.Close, null);
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return (r.MessageType, ms.ToArray());
        }
    }

    // ----- ECDH P-256 公開鍵の受け渡し -----

    static byte[] ExportRawPublicKey(ECDiffieHellman ecdh)
    {
        var p = ecdh.ExportParameters(false);
        var x = Pad32(p.Q.X!); var y = Pad32(p.Q.Y!);
        // The 0x04 prefix marks an uncompressed point: 1 + 32 + 32 = 65 bytes, matching
        // ImportRawPublicKey.
        var raw = new byte[65]; raw[0] = 0x04;
        x.CopyTo(raw, 1); y.CopyTo(raw, 33);
        return raw;
    }

    static ECDiffieHellman ImportRawPublicKey(byte[] raw)
    {
        if (raw.Length != 65 || raw[0] != 0x04) throw new CryptographicException("ECDH 公開鍵の形式が不正です");
        var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = raw[1..33], Y = raw[33..65] } };
        // Validate checks that the parameters are consistent before the key is created.
        p.Validate();
        return ECDiffieHellman.Create(p);
    }

    /// <summary>
    /// Left-pads with zeros: a 31-byte coordinate is copied at offset 1.
    /// </summary>
    static byte[] Pad32(byte[] b) { if (b.Length == 32) return b; var r = new byte[32]; b.CopyTo(r, 32 - b.Length); return r; }

    static byte[] Concat(params byte[][] parts)
    {
        var r = new byte[parts.Sum(p => p.Length)];
        int o = 0; foreach (var p in parts) { p.CopyTo(r, o); o += p.Length; }
        return r;
    }

    /// <summary>
    /// Reassembly state for one JPEG seq: part slots, the number filled, and the size and flags
    /// from its first part.
    /// </summary>
    sealed class JpegAsm
    {
        public byte[][] Parts = Array.Empty<byte[]>();
        public int Got;
        public int W, H;
        public byte Flags;
    }
}
