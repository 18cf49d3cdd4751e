/*
 * Runs one remote session page. On navigation it reads the session parameters, wires an H.264
 * renderer and a relay client, then connects. Control messages are moved onto the UI thread and
 * handled in OnCtrl; on auth_ok it builds the monitor list, sends the quality preset and asks for
 * a keyframe. H.264 frames go straight to the renderer. JPEG frames are either decoded into an
 * image view or, when marked as stills, re-encoded as PNG files. Pointer and key input is mapped
 * to remote frame pixels and sent only while CanSend holds, and Cleanup runs once, guarded by
 * _closing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RalneVex.Desktop.Viewer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RalneVex.Desktop.Pages
{
    public sealed partial class SessionPage : Page
    {
        /// <summary>
        /// Taken from the navigation parameter; when it is null the page leaves the session at
        /// once.
        /// </summary>
        private SessionParams _p;
        private RelayClient _client;
        private H264Renderer _renderer;
        private DispatcherTimer _statsTimer;
        /// <summary>
        /// Starts as "h264" and is replaced by the auth_ok "video" value; "jpeg" swaps the video
        /// element for the image view.
        /// </summary>
        private string _videoMode = "h264";
        /// <summary>
        /// Last known remote frame size. It is written by renderer size changes, OnVideo and
        /// OnJpegAsync, and read by ToFrame and UpdateStats; 0 means not yet known.
        /// </summary>
        private int _frameW, _frameH;
        /// <summary>
        /// _authed is set by auth_ok and cleared by Closed, and gates every send. _closing makes
        /// Cleanup run only once.
        /// </summary>
        private bool _authed, _viewOnly, _closing;
        /// <summary>
        /// Codes of keys currently held: added on the first key down and removed on key up.
        /// </summary>
        private readonly HashSet<string> _held = new(); // KeyCode set
        /// <summary>
        /// Environment.TickCount64 value of the last pointer move sent, used for the 16 ms
        /// throttle.
        /// </summary>
        private long _lastMoveTicks;
        /// <summary>
        /// Values from the most recent host "stats" message, read each second by UpdateStats.
        /// </summary>
        private (int FpsOut, int KbpsOut, string Codec, string Enc, bool Relay) _hostStats = (0, 0, "", "", false);
        /// <summary>
        /// Renderer frame count at the previous stats tick, so the difference between ticks is
        /// received frames per second.
        /// </summary>
        private long _framesAtLastTick;
        /// <summary>
        /// _jpegBusy drops live JPEG frames while one is decoding, _fillingMonitors mutes
        /// Monitor_Changed during a rebuild, and _finalShown latches the end-of-session overlay.
        /// </summary>
        private bool _jpegBusy, _fillingMonitors, _finalShown;

        public SessionPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            _p = e.Parameter as SessionParams;
            if (_p == null) { App.Main?.ExitSession(); return; }
            TitleText.Text = $"{_p.DeviceName} ({Models.Fmt.DeviceId(_p.DeviceId)})";
            SelectByTag(PresetCombo, _p.Preset);

            // 処理済みのキーイベントも受け取るよう Page 自身で購読する
            AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
            AddHandler(KeyUpEvent, new KeyEventHandler(OnKeyUp), true);

            _renderer = new H264Renderer(DispatcherQueue);
            // Decoder requests for a keyframe are forwarded as a control message; the
            // null-conditional covers requests that arrive after Cleanup has cleared the client.
            _renderer.KeyFrameNeeded += () => _client?.CtrlAsync(new { t = "keyframe" });
            // Size reports from the renderer are applied through the DispatcherQueue, so the frame
            // size is updated on the UI thread.
            _renderer.SizeChanged += (w, h) => DispatcherQueue.TryEnqueue(() => { _frameW = w; _frameH = h; });
            Video.SetMediaPlayer(_renderer.Player);
            // Ticks once per second, so the frame difference taken in UpdateStats is a per-second
            // rate.
            _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _statsTimer.Tick += (_, _) => UpdateStats();
            _statsTimer.Start();

            _client = new RelayClient(_p.ServerUrl, _p.DeviceId, _p.Passcode, _p.OrgToken);
            _client.Status += (text, err) => DispatcherQueue.TryEnqueue(() => ShowOverlay(text, err, false));
            _client.Ctrl += m => DispatcherQueue.TryEnqueue(() => OnCtrl(m));
            // Not enqueued: OnVideo runs on whatever thread raises the event and pushes frames
            // straight to the renderer.
            _client.Video += OnVideo;
            _client.Jpeg += f => DispatcherQueue.TryEnqueue(async () => await OnJpegAsync(f));
            // Clearing _authed makes CanSend false, so input stops at once; the overlay is final,
            // so any later status cannot replace it.
            _client.Closed += reason => DispatcherQueue.TryEnqueue(() => { _authed = false; ShowOverlay(reason, true, final: true); });
            // All handlers are attached before connecting, so no message from the first exchange
            // arrives without a subscriber.
            try
            {
                await _client.ConnectAsync();
            }
            catch (Exception ex)
            {
                Services.Log.Write($"session: connect {ex}");
                ShowOverlay("接続できません: " + ex.Message, true, final: true);
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e) => Cleanup();

        /// <summary>
        /// Can be reached from auth_fail, locked, the disconnect button and navigation away; the
        /// _closing guard makes repeated calls do nothing.
        /// </summary>
        private void Cleanup()
        {
            if (_closing) return;
            _closing = true;
            _statsTimer?.Stop();
            _statsTimer = null;
            // The field is cleared before disposal so that code using _client?. and the null check
            // in Key_Click stop sending; disposal is started but not awaited.
            var c = _client; _client = null;
            if (c != null) _ = c.DisposeAsync().AsTask(); // 戻るボタンでも WebSocket を確実に閉じる
            try { Video.SetMediaPlayer(null); } catch { /* ignore */ }
            _renderer?.Dispose();
            _renderer = null;
        }

        /// <summary>
        /// Dispatches on the "t" field. A missing "t" yields null and, like any unknown type,
        /// matches no case.
        /// </summary>
        private void OnCtrl(JsonElement m)
        {
            string t = m.TryGetProperty("t", out var tEl) ? tEl.GetString() : null;
            switch (t)
            {
                case "auth_ok":
                    _authed = true;
                    _client?.MarkAuthed();
                    // Only a JSON literal true enables view-only; a missing or other value keeps
                    // input enabled.
                    _viewOnly = m.TryGetProperty("view_only", out var vo) && vo.ValueKind == JsonValueKind.True;
                    _videoMode = m.TryGetProperty("video", out var vm) ? (vm.GetString() ?? "h264") : "h264";
                    if (m.TryGetProperty("name", out var nm) && nm.GetString() is { Length: > 0 } rn)
                        TitleText.Text = rn + " (" + Models.Fmt.DeviceId(_p.DeviceId) + ")"; // 端末画面の表示名
                    // _authed is already true here, so preset changes pass their guard, while the
                    // _fillingMonitors flag keeps the rebuilt monitor list from sending "select".
                    FillMonitors(m);
                    ApplyPreset(TagOf(PresetCombo));
                    Overlay.Visibility = Visibility.Collapsed;
                    if (_videoMode == "jpeg")
                    {
                        Video.Visibility = Visibility.Collapsed; // 消さないと黒い画面に隠れる
                        JpegView.Visibility = Visibility.Visible;
                        Toast("この端末は JPEG 配信です(H.264 非対応)");
                    }
                    InputSurface.Focus(FocusState.Programmatic);
                    // A keyframe is requested right after authentication so that the decoder has a
                    // starting frame.
                    _client?.CtrlAsync(new { t = "keyframe" });
                    break;
                case "auth_fail":
                    // When "remaining" is absent the message shows 0 tries left.
                    int rem = m.TryGetProperty("remaining", out var remEl) ? remEl.GetInt32() : 0;
                    ShowOverlay($"パスコードが違います(残り {rem} 回)", true, final: true);
                    // The overlay shown just before stays visible, because _finalShown blocks any
                    // later status text.
                    Cleanup();
                    break;
                case "locked":
                    int sec = m.TryGetProperty("retry_sec", out var secEl) ? secEl.GetInt32() : 0;
                    ShowOverlay($"端末がロックされています({sec} 秒後に再試行してください)", true, final: true);
                    Cleanup();
                    break;
                case "stats":
                    // Each missing field falls back to 0, an empty string or false.
                    _hostStats = (m.TryGetProperty("fps", out var fpsEl) ? fpsEl.GetInt32() : 0,
                                  m.TryGetProperty("kbps", out var kbpsEl) ? kbpsEl.GetInt32() : 0,
                                  m.TryGetProperty("codec", out var codecEl) ? (codecEl.GetString() ?? "") : "",
                                  m.TryGetProperty("enc", out var encEl) ? (encEl.GetString() ?? "") : "",
                                  m.TryGetProperty("relay", out var relayEl) && relayEl.ValueKind == JsonValueKind.True);
                    break;
            }
        }

        private void FillMonitors(JsonElement m)
        {
            // ComboBox の Items.Add / SelectedItem の変更は SelectionChanged を発火する。
            // 構築中に select メッセージを送らないよう、構築中だけ採取しない。
            _fillingMonitors = true;
            try { FillMonitorsCore(m); }
            finally { _fillingMonitors = false; }
        }

        /// <summary>
        /// With two or more monitors, an "all" entry is placed first. For example, monitors 0 and 1
        /// give three items, and the one tagged "0" is then selected.
        /// </summary>
        private void FillMonitorsCore(JsonElement m)
        {
            MonitorCombo.Items.Clear();
            if (!m.TryGetProperty("monitors", out var ms) || ms.ValueKind != JsonValueKind.Array) return;
            var list = ms.EnumerateArray().ToList();
            if (list.Count > 1)
                MonitorCombo.Items.Add(new ComboBoxItem { Content = "全モニタ", Tag = "all" });
            foreach (var mon in list)
            {
                // A missing id becomes 0 and a missing name becomes "モニタ {id}"; the id string is
                // the tag that Monitor_Changed parses back.
                int id = mon.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
                string name = mon.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? $"モニタ {id}") : $"モニタ {id}";
                int w = mon.TryGetProperty("w", out var wEl) ? wEl.GetInt32() : 0;
                int h = mon.TryGetProperty("h", out var hEl) ? hEl.GetInt32() : 0;
                bool primary = mon.TryGetProperty("primary", out var primaryEl) && primaryEl.ValueKind == JsonValueKind.True;
                MonitorCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{name} {w}×{h}{(primary ? " ★" : "")}",
                    Tag = id.ToString(),
                });
            }
            // If no monitor has id 0, SelectByTag falls back to the first item when nothing is
            // selected.
            SelectByTag(MonitorCombo, "0");
        }

        /// <summary>
        /// Runs off the UI thread (see the Video subscription) and only records the size and hands
        /// the frame on.
        /// </summary>
        private void OnVideo(VideoFrame f)
        {
            _frameW = f.Width; _frameH = f.Height;
            _renderer?.Push(f);
        }

        private async Task OnJpegAsync(JpegFrame f)
        {
            // スクリーンショット(still)は表示せずファイルに保存する
            if (f.IsStill) { await SaveStillAsync(f); return; }
            // Runs on the UI thread; a live frame that arrives while an earlier one is still being
            // decoded is dropped, not queued. Stills are checked first and bypass this gate.
            if (_jpegBusy) return;
            _jpegBusy = true;
            try
            {
                _frameW = f.Width; _frameH = f.Height;
                var stream = new InMemoryRandomAccessStream();
                try
                {
                    // The JPEG bytes are copied into an in-memory stream and rewound, because
                    // BitmapImage reads from the current position.
                    await stream.WriteAsync(CryptographicBuffer.CreateFromByteArray(f.Data));
                    stream.Seek(0);
                    var bmp = new BitmapImage();
                    await bmp.SetSourceAsync(stream);
                    JpegView.Source = bmp;
                }
                finally { stream.Dispose(); }
            }
            catch (Exception ex) { Services.Log.Write($"session: jpeg {ex.Message}"); }
            finally { _jpegBusy = false; }
        }

        /// <summary>
        /// Files go to a "ralnevex" folder under Pictures, named from the device id and the local
        /// time to the second.
        /// </summary>
        private async Task SaveStillAsync(JpegFrame f)
        {
            // デコードしたピクセル列を新しいストリームへ PNG として書き直して保存する(元のメタデータは持ち込まない)
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ralnevex");
                Directory.CreateDirectory(dir);
                string name = $"screenshot-{_p?.DeviceId}-{DateTime.Now:yyyyMMdd-HHmmss}.png";
                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(CryptographicBuffer.CreateFromByteArray(f.Data));
                stream.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(stream);
                var px = await decoder.GetPixelDataAsync();
                var folder = await StorageFolder.GetFolderFromPathAsync(dir);
                // GenerateUniqueName gives a distinct name when two stills land in the same
                // second.
                var file = await folder.CreateFileAsync(name, CreationCollisionOption.GenerateUniqueName);
                using (var outStream = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outStream);
                    // The pixels are written as BGRA8 with alpha ignored, at the source size and
                    // DPI.
                    encoder.SetPixelData(
                        BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Ignore,
                        decoder.PixelWidth, decoder.PixelHeight,
                        decoder.DpiX, decoder.DpiY,
                        px.DetachPixelData()
                    );
                    await encoder.FlushAsync();
                }
                Toast("保存しました: " + file.Path);
            }
            catch (Exception ex) { Toast("スクリーンショットを保存できません: " + ex.Message); }
        }

        // --- コントロール ---------------------------------------------

        private static void SelectByTag(ComboBox box, string tag)
        {
            // The first item whose string tag matches is selected. With no match, an existing
            // selection is kept, or the first item is chosen if nothing is selected.
            foreach (var o in box.Items)
            {
                if (o is ComboBoxItem c && (c.Tag as string) == tag) { box.SelectedItem = c; return; }
            }
            if (box.SelectedItem == null && box.Items.Count > 0) box.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns "" when nothing is selected or the tag is not a string, and callers treat "" as
        /// "do nothing".
        /// </summary>
        private static string TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        private void Monitor_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_authed || _fillingMonitors) return; // auth_ok 時の再構築中は採取しない
            string tag = TagOf(MonitorCombo);
            if (tag.Length == 0) return;
            // "all" is sent with id 0. Any other tag was made by id.ToString(), so int.Parse turns
            // it back into the monitor id.
            _client?.CtrlAsync(tag == "all"
                ? new { t = "select", mode = "all", id = 0 }
                : new { t = "select", mode = "single", id = int.Parse(tag) });
        }

        private void Preset_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Before auth only the combo box changes; auth_ok applies whatever is selected at that
            // point.
            if (!_authed) return;
            ApplyPreset(TagOf(PresetCombo));
        }

        private void ApplyPreset(string preset)
        {
            // An unknown preset uses the "balanced" values for fps, spp and kbps, but its rate
            // still comes from the switch below: "speed" 40, "quality" 85, anything else 60.
            if (!SettingsPage.Presets.TryGetValue(preset, out var q))
                q = SettingsPage.Presets["balanced"];
            int rate = preset switch { "speed" => 40, "quality" => 85, _ => 60 };
            _client?.CtrlAsync(new
            {
                t = "quality",
                fps = q.fps,
                spp = q.spp,
                rate,
                kbps = q.kbps,
            });
        }

        /// <summary>
        /// CanSend includes a non-null client, so the null-forgiving call cannot meet a null
        /// client.
        /// </summary>
        private void Cad_Click(object sender, RoutedEventArgs e) { if (CanSend) _client!.InputAsync(new { t = "cad" }); }

        private async void Key_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the key code that is sent.
            if (sender is not Button b || b.Tag is not string code || !CanSend) return;
            await _client!.InputAsync(new { t = "kd", k = code });
            // Sends down, then up 30 ms later, as one tap. Focus then returns to the surface so
            // typing goes to the remote again. A session closed during the delay gets no key up.
            await Task.Delay(30);
            if (_client == null) return;
            await _client.InputAsync(new { t = "ku", k = code });
            InputSurface.Focus(FocusState.Programmatic);
        }

        private void Shot_Click(object sender, RoutedEventArgs e)
        {
            // Sends a "still" request; the reply comes back as a JPEG frame marked still, which
            // OnJpegAsync saves instead of showing.
            if (!_authed) return;
            Toast("スクリーンショットを取得しています…");
            _client?.CtrlAsync(new { t = "still" });
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            Cleanup();
            App.Main?.ExitSession();
        }

        // --- 入力 -------------------------------------------------------
        // 座標はビュー上の位置→端末の実画素。レターボックスを考慮する。

        private (int X, int Y) ToFrame(Point p)
        {
            // Fits the frame into the view while keeping its aspect ratio. For a 1000×500 view and
            // a 1920×1080 frame, scale is min(0.521, 0.463) = 0.463, giving 111 px of width bars,
            // so ox is 55.6 and oy is 0. The point (500, 250) then maps to (960, 540).
            double vw = VideoHost.ActualWidth, vh = VideoHost.ActualHeight;
            // Until a frame size is known, the view size is used, which gives scale 1 and no
            // offset.
            double fw = _frameW > 0 ? _frameW : vw, fh = _frameH > 0 ? _frameH : vh;
            if (fw <= 0 || fh <= 0 || vw <= 0 || vh <= 0) return (0, 0);
            double scale = Math.Min(vw / fw, vh / fh);
            if (scale <= 0) return (0, 0);
            double ox = (vw - fw * scale) / 2, oy = (vh - fh * scale) / 2;
            int x = (int)Math.Round((p.X - ox) / scale);
            int y = (int)Math.Round((p.Y - oy) / scale);
            // Points inside the bars or outside the view are clamped to the frame edge, from 0 to
            // size − 1.
            return (Math.Clamp(x, 0, (int)fw - 1), Math.Clamp(y, 0, (int)fh - 1));
        }

        private bool CanSend => _authed && !_viewOnly && _client != null;

        private void Surface_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!CanSend) return;
            // 16ms 以内の連続した移動は間引く
            long tick = Environment.TickCount64;
            // At most one move is sent per 16 ms; moves inside that window are dropped, not
            // delayed.
            if (tick - _lastMoveTicks < 16) return;
            _lastMoveTicks = tick;
            var (x, y) = ToFrame(e.GetCurrentPoint(InputSurface).Position);
            _client!.InputAsync(new { t = "mm", x, y });
        }

        private void Surface_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Focus is taken before the CanSend check, so keys go to the surface even while input
            // is blocked.
            InputSurface.Focus(FocusState.Programmatic);
            if (!CanSend) return;
            // Capturing the pointer means the release still arrives here when the button is let go
            // outside the surface.
            InputSurface.CapturePointer(e.Pointer);
            var pt = e.GetCurrentPoint(InputSurface);
            var (x, y) = ToFrame(pt.Position);
            _client!.InputAsync(new { t = "md", button = ButtonOf(pt.Properties.PointerUpdateKind), x, y });
            e.Handled = true;
        }

        private void Surface_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (!CanSend) return;
            InputSurface.ReleasePointerCapture(e.Pointer);
            var pt = e.GetCurrentPoint(InputSurface);
            var (x, y) = ToFrame(pt.Position);
            _client!.InputAsync(new { t = "mu", button = ButtonOf(pt.Properties.PointerUpdateKind), x, y });
            e.Handled = true;
        }

        private void Surface_PointerWheel(object sender, PointerRoutedEventArgs e)
        {
            if (!CanSend) return;
            var pt = e.GetCurrentPoint(InputSurface);
            var (x, y) = ToFrame(pt.Position);
            // The wheel delta is negated for vertical scrolling, so one notch away from the user
            // (+120) sends dy = -120. Horizontal scrolling negates it again, so dx keeps the
            // original sign.
            double delta = -pt.Properties.MouseWheelDelta;
            if (pt.Properties.IsHorizontalMouseWheel)
                _client!.InputAsync(new { t = "wh", dx = -delta, dy = 0.0, x, y });
            else
                _client!.InputAsync(new { t = "wh", dx = 0.0, dy = delta, x, y });
            e.Handled = true;
        }

        private void Surface_PointerExited(object sender, PointerRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Maps right to 2 and middle to 1; left and every other update kind, including the extra
        /// buttons, map to 0.
        /// </summary>
        private static int ButtonOf(Microsoft.UI.Input.PointerUpdateKind k) => k switch
        {
            Microsoft.UI.Input.PointerUpdateKind.RightButtonPressed => 2,
            Microsoft.UI.Input.PointerUpdateKind.RightButtonReleased => 2,
            Microsoft.UI.Input.PointerUpdateKind.MiddleButtonPressed => 1,
            Microsoft.UI.Input.PointerUpdateKind.MiddleButtonReleased => 1,
            _ => 0
        };

        // --- キーボード -------------------------------------------------

        // キーを端末へ送ってよいかの判定。送信できないとき、またはテキスト入力系のコントロールに
        // フォーカスがあるときは送らない。
        private bool KeysGoToRemote()
        {
            if (!CanSend) return false;
            // A focused text box, password box, combo box or suggest box keeps its keys local, so
            // typing in them never reaches the remote.
            var f = FocusManager.GetFocusedElement(XamlRoot);
            if (f is TextBox || f is PasswordBox || f is ComboBox || f is AutoSuggestBox || f is RichEditBox) return false;
            return true;
        }

        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (!KeysGoToRemote()) return;
            // The scan code mapping is tried first, with the virtual key as a fallback. Unmapped
            // keys are left unhandled, so local handling still sees them.
            string code = KeyCodes.FromScan(e.KeyStatus.ScanCode, e.KeyStatus.IsExtendedKey)
                          ?? KeyCodes.FromVirtualKey(e.Key);
            if (code == null) return;
            e.Handled = true;
            // Repeats are still marked handled, so they do not act locally either, but only the
            // first press is sent.
            if (e.KeyStatus.WasKeyDown) return; // リピートは送らない
            _held.Add(code);
            _client!.InputAsync(new { t = "kd", k = code });
        }

        private void OnKeyUp(object sender, KeyRoutedEventArgs e)
        {
            if (!KeysGoToRemote()) return;
            // Uses the same mapping as key down, so each "ku" carries the same code as its "kd".
            string code = KeyCodes.FromScan(e.KeyStatus.ScanCode, e.KeyStatus.IsExtendedKey)
                          ?? KeyCodes.FromVirtualKey(e.Key);
            if (code == null) return;
            e.Handled = true;
            _held.Remove(code);
            _client!.InputAsync(new { t = "ku", k = code });
        }

        // --- 表示 -------------------------------------------------------

        private void VideoHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Non-final statuses show the spinner and hide the close button; final ones do the
        /// reverse. Only messages flagged as errors are logged.
        /// </summary>
        private void ShowOverlay(string text, bool error, bool final)
        {
            if (_finalShown) return; // 終了後(認証失敗/外部断)に届く遅延 Closed/Status で終了画面を上書きしない
            if (final) _finalShown = true;
            Overlay.Visibility = Visibility.Visible;
            OverlayText.Text = text;
            Spinner.IsActive = !final;
            OverlayClose.Visibility = final ? Visibility.Visible : Visibility.Collapsed;
            if (error) Services.Log.Write("session: " + text);
        }

        private void UpdateStats()
        {
            long frames = _renderer?.FramesReceived ?? 0;
            // Counts only frames that passed through the renderer. With the 1 s timer, this is
            // received frames per second.
            long recvFps = frames - _framesAtLastTick;
            _framesAtLastTick = frames;
            // An empty or "-" encoder name hides the parenthesised part, and the codec falls back
            // to the upper-cased video mode.
            string enc = string.IsNullOrEmpty(_hostStats.Enc) || _hostStats.Enc == "-" ? "" : " (" + _hostStats.Enc + ")";
            StatsText.Text = $"{(_hostStats.Codec.Length > 0 ? _hostStats.Codec.ToUpperInvariant() : _videoMode.ToUpperInvariant())}{enc}  " +
                             $"送信 {_hostStats.FpsOut}fps / {_hostStats.KbpsOut}kbps  受信 {recvFps}fps  {_frameW}×{_frameH}  経路 リレー(443/WSS, 端末間 ECDH+AES-GCM)";
        }

        /// <summary>
        /// Timestamp of the newest toast, used to decide which delayed clear may run.
        /// </summary>
        private long _toastAt;

        private void Toast(string text)
        {
            ToastText.Text = text;
            long at = Environment.TickCount64; // 後発の Toast を消さないよう、最新の表示のときだけ消す
            _toastAt = at;
            // For example, toast A at t and toast B at t+2 s: A's clear at t+6 s sees a newer
            // stamp and leaves B, which is cleared at t+8 s. The continuation runs off the UI
            // thread, hence the TryEnqueue.
            _ = Task.Delay(6000).ContinueWith(_ => DispatcherQueue.TryEnqueue(() =>
            {
                if (_toastAt == at) ToastText.Text = "";
            }));
        }
    }
}
