/*
 * Feeds H.264 frames into a live MediaStreamSource played by a muted MediaPlayer. Push and the
 * source's sample requests meet under one lock. A frame either fills a deferred request at once or
 * waits in a bounded queue. A request that finds the queue empty is deferred until the next Push.
 * Frames before the first key frame are dropped, and an overfull queue is discarded; both lead to
 * a throttled key-frame request raised on the dispatcher thread.
 */
using Microsoft.UI.Dispatching;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Security.Cryptography;

namespace RalneVex.Desktop.Viewer;

/// <summary>
/// 届いた H.264 のアクセスユニット(Annex B)を MediaStreamSource に流して MediaPlayer で復号する。
/// キーフレームが来るまでは捨てて、キーフレームを求めつづける。
/// </summary>
public sealed class H264Renderer : IDisposable
{
    /// <summary>
    /// At the 33 ms default duration, 30 queued frames is about one second of video.
    /// </summary>
    const int MaxQueued = 30;

    readonly DispatcherQueue _dispatcher;
    readonly MediaStreamSource _source;
    readonly Queue<VideoFrame> _queue = new();
    readonly object _gate = new();
    /// <summary>
    /// Set only while the player waits with nothing queued; the next Push completes it directly.
    /// </summary>
    MediaStreamSourceSampleRequest? _request;
    MediaStreamSourceSampleRequestDeferral? _deferral;
    TimeSpan _timestamp;
    bool _haveKey, _disposed;
    int _width, _height;
    long _received, _lastAsk;

    public MediaPlayer Player { get; }
    /// <summary>キーフレームがないと復号を始められない(または追いつけなくなった)。</summary>
    public event Action? KeyFrameNeeded;
    /// <summary>フレームの大きさが変わった(幅, 高さ)。</summary>
    public event Action<int, int>? SizeChanged;
    /// <summary>復号に回したフレームの数。</summary>
    public long FramesReceived => Interlocked.Read(ref _received);

    public H264Renderer(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
        _source = new MediaStreamSource(new VideoStreamDescriptor(VideoEncodingProperties.CreateH264()))
        {
            BufferTime = TimeSpan.Zero,
            CanSeek = false,
            IsLive = true,
        };
        _source.SampleRequested += OnSampleRequested;
        Player = new MediaPlayer
        {
            Source = MediaSource.CreateFromMediaStreamSource(_source),
            RealTimePlayback = true,
            IsMuted = true,
        };
        Player.Play();
    }

    public void Push(VideoFrame f)
    {
        if (_disposed) return;
        if (f.Width > 0 && f.Height > 0 && (f.Width != _width || f.Height != _height))
        {
            (_width, _height) = (f.Width, f.Height);
            SizeChanged?.Invoke(_width, _height);
        }
        lock (_gate)
        {
            // Frames before a key frame cannot be decoded, so each is dropped and a key frame is
            // asked for.
            if (!_haveKey && !f.Key) { AskKeyFrame(); return; }
            _haveKey = true;
            Interlocked.Increment(ref _received);
            if (_request != null)
            {
                _request.Sample = Sample(f);
                // Completing the deferral hands the sample to the player, and both are cleared so
                // the next request starts fresh.
                _deferral!.Complete();
                (_request, _deferral) = (null, null);
                return;
            }
            _queue.Enqueue(f);
            //  復号が追いつかない時は溜めたものを捨てて、次のキーフレームからやり直す。
            if (_queue.Count > MaxQueued)
            {
                _queue.Clear();
                _haveKey = false;
                AskKeyFrame();
            }
        }
    }

    void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        lock (_gate)
        {
            if (_queue.TryDequeue(out var f)) { args.Request.Sample = Sample(f); return; }
            if (_disposed) return;   //  Sample を返さなければ流れの終わり
            _request = args.Request;
            _deferral = args.Request.GetDeferral();
        }
    }

    MediaStreamSample Sample(VideoFrame f)
    {
        var s = MediaStreamSample.CreateFromBuffer(CryptographicBuffer.CreateFromByteArray(f.Data), _timestamp);
        // Timestamps are the running sum of durations, not arrival times: frames with DurMs 0, 40
        // and 0 get times 0, 33 and 73 ms.
        s.Duration = TimeSpan.FromMilliseconds(f.DurMs > 0 ? f.DurMs : 33);
        s.KeyFrame = f.Key;
        _timestamp += s.Duration;
        return s;
    }

    /// <summary>求めは 1 秒に 1 回まで。</summary>
    void AskKeyFrame()
    {
        long now = Environment.TickCount64;
        // TickCount64 counts milliseconds, so asks within 1000 ms of the last one are dropped; the
        // event is posted so handlers run on the dispatcher's thread.
        if (now - _lastAsk < 1000) return;
        _lastAsk = now;
        _dispatcher.TryEnqueue(() => KeyFrameNeeded?.Invoke());
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _queue.Clear();
            // Completing a pending request without a sample ends the stream for the player.
            _deferral?.Complete();
            (_request, _deferral) = (null, null);
        }
        _source.SampleRequested -= OnSampleRequested;
        Player.Dispose();
    }
}
