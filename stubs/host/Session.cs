using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RalneVex.HostStub;

/// <summary>One viewer on the relay: the handshake, then the sealed channels.</summary>
sealed class Session(string sid, string ip, Peer peer)
{
    public string Sid { get; } = sid;
    public string Ip { get; } = ip;
    public Peer Peer { get; } = peer;
    public long Since { get; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public string ViewerName { get; set; } = "";
    public bool Asking, Answered, Authed, Input = true, Clip = true, Files = true;
    public readonly ECDiffieHellman Ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    public readonly byte[] Nonce = RandomNumberGenerator.GetBytes(32);
    public string HostPub = "", ViewerPub = "";
    public AesGcm? Seal, Open;
    public ulong Ctr;
    public uint Seq;
    public readonly SemaphoreSlim Kick = new(0);
}

sealed partial class Agent
{
    const byte ChCtrl = 0x01, ChVideo = 0x02, ChInput = 0x03;
    static readonly byte[] InfoH2V = Encoding.UTF8.GetBytes("ralnevex-relay-v1|h2v");
    static readonly byte[] InfoV2H = Encoding.UTF8.GetBytes("ralnevex-relay-v1|v2h");

    async Task RunSessionAsync(string sid, string ip)
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(Ws($"/ws/relay?sid={Uri.EscapeDataString(sid)}&role=host"), default);
        var s = new Session(sid, ip, new Peer(ws));
        lock (_gate) _sessions[sid] = s;
        Log($"relay {sid} from {ip}");
        try
        {
            while (await s.Peer.ReceiveAsync() is { Text: { } text, Binary: var bin })
            {
                if (bin != null) { OnSealed(s, bin); continue; }
                var m = JsonNode.Parse(text)!;
                switch ((string?)m["t"])
                {
                    case "relay_ready" when DateTime.UtcNow < _lockedUntil:
                        await s.Peer.SendTextAsync(new { t = "locked", retry_sec = (int)(_lockedUntil - DateTime.UtcNow).TotalSeconds + 1 });
                        return;
                    case "relay_ready" when !_s.Sharing:
                        await s.Peer.SendTextAsync(new { t = "denied", why = "この端末は共有をオフにしています" });
                        return;
                    case "relay_ready":
                        s.HostPub = Convert.ToBase64String(RawPublicKey(s.Ecdh));
                        await s.Peer.SendTextAsync(new
                        {
                            t = "challenge", nonce = Convert.ToBase64String(s.Nonce), host_pub = s.HostPub,
                            auto_salt = _s.AutoSalt, fixed_salt = _s.FixedSalt, iters = Iters, can_ask = _s.AllowAsk,
                        });
                        break;
                    case "ask" when _s.AllowAsk && !s.Authed:
                        (s.ViewerPub, s.ViewerName, s.Asking) = ((string?)m["ecdh"] ?? "", (string?)m["name"] ?? "", true);
                        Log($"ask {sid} from {s.ViewerName}");
                        PushStatus();
                        break;
                    case "auth" when !s.Authed:
                        (s.ViewerPub, s.ViewerName) = ((string?)m["ecdh"] ?? "", (string?)m["name"] ?? "");
                        if (PasscodeMatches(s, m)) { await AuthOkAsync(s); break; }
                        if (s.Asking || s.Answered) break;   // the person at this PC answers instead
                        var remaining = --_triesLeft;
                        Log($"auth_fail {sid}: {remaining} left");
                        if (remaining <= 0) (_lockedUntil, _triesLeft) = (DateTime.UtcNow.AddSeconds(60), MaxTries);
                        await s.Peer.SendTextAsync(new { t = "auth_fail", remaining });
                        return;
                }
            }
        }
        catch (Exception ex) { Log($"relay {sid}: {ex.Message}"); }
        finally
        {
            lock (_gate) _sessions.Remove(sid);
            s.Kick.Release();
            await s.Peer.CloseAsync();
            Log($"relay {sid} closed");
            PushStatus();
        }
    }

    bool PasscodeMatches(Session s, JsonNode m)
    {
        var data = Concat(s.Nonce, Encoding.UTF8.GetBytes(s.ViewerPub), Encoding.UTF8.GetBytes(s.HostPub));
        bool Check(string pass, string salt, string field) => pass.Length > 0 && (string?)m[field] is { } given &&
            CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(given), HMACSHA256.HashData(
                Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pass), Convert.FromBase64String(salt), Iters, HashAlgorithmName.SHA256, 32), data));
        return (_s.Mode != "fixed" && Check(_s.AutoPasscode, _s.AutoSalt, "auth_auto"))
            || (_s.Mode != "auto" && Check(_s.FixedPasscode, _s.FixedSalt, "auth_fixed"));
    }

    async Task AnswerAskAsync(Session s, bool ok)
    {
        s.Answered = true;
        if (ok) { await AuthOkAsync(s); return; }
        s.Asking = false;
        await s.Peer.SendTextAsync(new { t = "denied", why = "相手に断られました" });
        await s.Peer.CloseAsync();
    }

    async Task AuthOkAsync(Session s)
    {
        using (var peer = ImportRawPublicKey(Convert.FromBase64String(s.ViewerPub)))
        {
            var shared = s.Ecdh.DeriveRawSecretAgreement(peer.PublicKey);
            s.Seal = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, s.Nonce, InfoH2V), 16);
            s.Open = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, s.Nonce, InfoV2H), 16);
        }
        (s.Asking, s.Authed, _triesLeft) = (false, true, MaxTries);
        Log($"auth_ok {s.Sid} ({s.ViewerName})");
        await s.Peer.SendTextAsync(new
        {
            t = "auth_ok", view_only = false, video = "jpeg", name = _s.Name,
            monitors = new[] { new { id = 0, name = "Display 1", w = Screen.W, h = Screen.H, primary = true } },
        });
        PushStatus();
        _ = Task.Run(() => StreamAsync(s));
    }

    /// <summary>The placeholder screen twice a second (at once on a key frame request), and stats.</summary>
    async Task StreamAsync(Session s)
    {
        while (Find(s.Sid) == s)
        {
            await SendFrameAsync(s, still: false);
            await SendSealedAsync(s, ChCtrl, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new { t = "stats", fps = 2, kbps = Screen.Jpeg.Length * 16 / 1000, codec = "jpeg", enc = "-", relay = true }));
            await s.Kick.WaitAsync(500);
        }
    }

    async Task SendFrameAsync(Session s, bool still)
    {
        const int Part = 16 * 1024;
        var jpeg = Screen.Jpeg;
        int n = (jpeg.Length + Part - 1) / Part;
        uint seq = ++s.Seq;
        for (int i = 0; i < n; i++)
        {
            var chunk = jpeg.AsSpan(i * Part, Math.Min(Part, jpeg.Length - i * Part));
            var p = new byte[14 + chunk.Length];
            p[0] = 1;
            BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(1), seq);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(5), (ushort)i);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(7), (ushort)n);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(9), Screen.W);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(11), Screen.H);
            p[13] = (byte)(still ? 1 : 0);
            chunk.CopyTo(p.AsSpan(14));
            await SendSealedAsync(s, ChVideo, p);
        }
    }

    async Task SendSealedAsync(Session s, byte ch, byte[] payload)
    {
        byte[] frame;
        lock (s)
        {
            var nonce = new byte[12];
            BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), s.Ctr++);
            var plain = new byte[2 + payload.Length];
            plain[0] = ch; plain[1] = 1;
            payload.CopyTo(plain, 2);
            frame = new byte[12 + plain.Length + 16];
            nonce.CopyTo(frame, 0);
            s.Seal!.Encrypt(nonce, plain, frame.AsSpan(12, plain.Length), frame.AsSpan(12 + plain.Length, 16));
        }
        await s.Peer.SendAsync(frame, WebSocketMessageType.Binary);
    }

    void OnSealed(Session s, byte[] buf)
    {
        if (s.Open is null || buf.Length < 12 + 16 + 2) return;
        int cl = buf.Length - 12 - 16;
        var plain = new byte[cl];
        try { s.Open.Decrypt(buf.AsSpan(0, 12), buf.AsSpan(12, cl), buf.AsSpan(12 + cl), plain); }
        catch (CryptographicException) { Log($"relay {s.Sid}: undecryptable message dropped"); return; }
        var json = Encoding.UTF8.GetString(plain, 2, plain.Length - 2);
        if (plain[0] == ChInput)
            Log(s.Input ? $"input {s.Sid} {json}" : $"input {s.Sid} dropped (view only)");
        else if (plain[0] == ChCtrl)
        {
            Log($"ctrl {s.Sid} {json}");
            var t = (string?)JsonNode.Parse(json)?["t"];
            if (t == "keyframe") s.Kick.Release();
            else if (t == "still") _ = SendFrameAsync(s, still: true);
        }
    }

    static byte[] RawPublicKey(ECDiffieHellman ecdh)
    {
        var q = ecdh.ExportParameters(false).Q;
        return [0x04, .. q.X!, .. q.Y!];
    }

    static ECDiffieHellman ImportRawPublicKey(byte[] raw) => ECDiffieHellman.Create(new ECParameters
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint { X = raw[1..33], Y = raw[33..65] },
    });

    static byte[] Concat(params byte[][] parts) => [.. parts.SelectMany(p => p)];
}
