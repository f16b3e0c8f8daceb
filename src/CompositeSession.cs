using System.Drawing;
using System.Drawing.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace MinifierHelperWin;

/// <summary>
/// Cross-monitor composite: capture whole monitors, paint only the
/// designated regions into one frame the size of the line rect.
///
/// One WGC session per distinct monitor the composition touches. Each
/// session gets its own free-threaded pool and its own mip chain. A
/// background thread drains every pool and composes and pushes a JPEG
/// at most once per 1/fps.
/// </summary>
internal sealed class CompositeSession : IDisposable
{
    private sealed class MonitorFeed : IDisposable
    {
        public string Device = "";                     // "\\\\.\\DISPLAY1"
        public GraphicsCaptureItem Item = null!;
        public Direct3D11CaptureFramePool Pool = null!;
        public GraphicsCaptureSession Session = null!;
        public ID3D11Texture2D MipTex = null!;
        public ID3D11ShaderResourceView Srv = null!;
        public ID3D11Texture2D[] Staging = null!;
        public Bitmap Latest = null!;                  // coherent whole frame; guard with lock(this)
        public int Mip;
        public int OutW, OutH;
        public long Frames;

        public void Dispose()
        {
            // Session is closed before its pool so no frame arrives into a disposed pool.
            try { Session?.Dispose(); } catch { }
            try { Pool?.Dispose(); } catch { }
            if (Staging != null) foreach (var s in Staging) try { s.Dispose(); } catch { }
            try { Srv?.Dispose(); } catch { }
            try { MipTex?.Dispose(); } catch { }
            try { Latest?.Dispose(); } catch { }
        }
    }

    private readonly List<Interop.MonitorInfo> _monitors;
    private readonly nint _excludeHwnd;
    private readonly int _targetW, _targetH, _fps;
    private readonly List<SlotSpec> _slots;
    private readonly Dictionary<int, Bitmap> _stills = new();     // raw image slots, painted as-is
    private readonly Action<byte[], int, int> _onFrame;
    private readonly Action<string> _onStopped;
    private readonly Action<string> _onError;

    private ID3D11Device _device = null!;
    private ID3D11DeviceContext _ctx = null!;
    private IDirect3DDevice? _winrt;
    private Thread? _thread;
    private readonly List<MonitorFeed> _feeds = new();
    private volatile bool _running;

    public CompositeSession(List<Interop.MonitorInfo> monitors, nint excludeHwnd,
        int targetW, int targetH, int fps, List<SlotSpec> slots,
        Action<byte[], int, int> onFrame, Action<string> onStopped, Action<string> onError)
    {
        _monitors = monitors; _excludeHwnd = excludeHwnd;
        // Fps is clamped to 1..240 so frameMs stays between about 4 and 1000 ms.
        _targetW = Math.Max(1, targetW); _targetH = Math.Max(1, targetH); _fps = Math.Clamp(fps, 1, 240);
        _slots = slots; _onFrame = onFrame; _onStopped = onStopped; _onError = onError;
    }

    public void Start()
    {
        if (_running) return;
        var (dev, ctx, winrt) = Interop.CreateDevice();
        _device = dev; _ctx = ctx; _winrt = winrt;

        // still images first: no capture session behind them
        for (int i = 0; i < _slots.Count; i++)
            if (!string.IsNullOrEmpty(_slots[i].ImageBase64))
                try
                {
                    using var ms = new MemoryStream(Convert.FromBase64String(_slots[i].ImageBase64));
                    _stills[i] = new Bitmap(ms);
                }
                catch (Exception ex) { _onError($"slot {i} still image: {ex.Message}"); }

        // Several slots on one monitor share a single feed.
        foreach (var device in _slots.Where(s => !string.IsNullOrEmpty(s.Device)).Select(s => s.Device).Distinct())
        {
            var mon = _monitors.FirstOrDefault(m => m.Device == device);
            // Slots whose monitor is missing are painted black, not dropped.
            if (mon == null) { _onError($"no monitor named {device}; its slots will be empty"); continue; }
            try { _feeds.Add(BuildFeed(mon, winrt)); }
            catch (Exception ex) { _onError($"capture for {device}: {ex.Message}"); }
        }

        // Nothing is started when no slot can ever show content; callers see only the error.
        if (_feeds.Count == 0 && _stills.Count == 0)
        {
            _onError("composite has nothing to capture or paint");
            return;
        }

        // Set before StartCapture so a Closed event raised during startup is reported instead of
        // ignored.
        _running = true;
        foreach (var f in _feeds) f.Session.StartCapture();
        _thread = new Thread(Pump) { IsBackground = true, Name = "minifier-composite" };
        _thread.Start();
    }

    private MonitorFeed BuildFeed(Interop.MonitorInfo mon, IDirect3DDevice winrt)
    {
        var f = new MonitorFeed { Device = mon.Device };
        // A feed that fails partway is disposed here, since the caller never gets it.
        try
        {
            f.Item = Interop.CreateItemForMonitor(mon.Handle)
                ?? throw new InvalidOperationException($"CreateForMonitor failed for {mon.Device}");
            f.Item.Closed += (_, _) =>
            {
                // Closed events during or after Dispose are dropped, since _running is cleared first
                // there.
                if (_running) _onStopped($"capture item closed ({mon.Device})");
            };
            // Free-threaded so frames can be taken from Pump without a dispatcher; two buffers keep
            // the pool from stalling between drains.
            f.Pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrt, DirectXPixelFormat.B8G8R8A8UIntNormalized,
                2, f.Item.Size);
            f.Session = f.Pool.CreateCaptureSession(f.Item);
            try
            {
                // Borderless access is best effort; if the request fails or times out the yellow
                // border stays and capture still runs.
                GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().Wait(TimeSpan.FromSeconds(5));
                f.Session.IsBorderRequired = false;
            }
            catch { }
            f.Session.IsCursorCaptureEnabled = true;
            if (_excludeHwnd != 0) Interop.TrySetWindowExclusionList(f.Session, new[] { _excludeHwnd });

            // widest slot on this monitor decides how far to minify
            int minW = _slots.Where(s => s.Device == mon.Device).Select(s => s.W).DefaultIfEmpty(1).Max();
            int W = f.Item.Size.Width, H = f.Item.Size.Height;
            f.OutW = W; f.OutH = H; f.Mip = 0;
            // Halve while the next level is still at least as wide as the widest slot; a 3840x2160
            // monitor with a 900-wide slot stops at mip 2, 960x540. The cap of 12 bounds the loop.
            while (f.OutW / 2 >= minW && f.OutH / 2 >= 1 && f.Mip < 12) { f.OutW /= 2; f.OutH /= 2; f.Mip++; }

            // MipLevels 0 asks for the full chain down to 1x1, and GenerateMips needs both
            // render-target and shader-resource binding.
            f.MipTex = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)W, Height = (uint)H, MipLevels = 0, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None, MiscFlags = ResourceOptionFlags.GenerateMips,
            });
            f.Srv = _device.CreateShaderResourceView(f.MipTex);
            f.Staging = new ID3D11Texture2D[CaptureSession.DEPTH];
            for (int i = 0; i < CaptureSession.DEPTH; i++)
                f.Staging[i] = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)f.OutW, Height = (uint)f.OutH, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Read, MiscFlags = ResourceOptionFlags.None,
                });
            f.Latest = new Bitmap(f.OutW, f.OutH, PixelFormat.Format32bppArgb);
            return f;
        }
        catch { f.Dispose(); throw; }
    }

    // Runs on its own background thread: drains every feed's pool, then
    // composes and pushes at most once per 1/fps. The single D3D
    // immediate context is touched from here only.
    private void Pump()
    {
        using var composed = new Bitmap(_targetW, _targetH, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(composed);
        // the regions are scaled into their rects; favour smooth resampling
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 70L);

        double frameMs = 1000.0 / _fps;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double nextPaint = 0;
        try
        {
            while (_running)
            {
                bool any = false;
                foreach (var f in _feeds) any |= DrainOne(f);
                if (!any) Thread.Sleep(2);
                // Draining runs every pass so pools never back up; painting only happens once
                // frameMs has passed.
                if (sw.Elapsed.TotalMilliseconds < nextPaint) continue;
                // The next deadline counts from now rather than from the last deadline, so a slow
                // pass pushes later frames back instead of bunching them.
                nextPaint = sw.Elapsed.TotalMilliseconds + frameMs;
                g.Clear(Color.Black);
                // a still image takes the slot; otherwise the slot's monitor feed
                for (int i = 0; i < _slots.Count; i++)
                {
                    var s = _slots[i];
                    var dst = new Rectangle(s.X, s.Y, s.W, s.H);
                    // A slot keyed in _stills ignores its Device even if one is set.
                    if (_stills.TryGetValue(i, out var still)) { g.DrawImage(still, dst); continue; }
                    var feed = _feeds.FirstOrDefault(f => f.Device == s.Device);
                    // DrainOne writes Latest under the same lock
                    if (feed?.Latest != null) lock (feed) g.DrawImage(feed.Latest, dst);
                    // no feed / no frame yet → rect stays black
                }
                using var ms = new MemoryStream();
                composed.Save(ms, enc, ep);
                _onFrame(ms.ToArray(), _targetW, _targetH);
            }
        }
        catch (Exception ex)
        {
            if (_running) _onError($"composite loop: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the feed's next pooled frame, updates its mip chain and
    /// staging ring, and copies the oldest staged level into feed.Latest.
    /// Returns false when no pooled frame was waiting.
    /// </summary>
    private unsafe bool DrainOne(MonitorFeed feed)
    {
        using var wf = feed.Pool.TryGetNextFrame();
        if (wf == null) return false;
        using var src = Interop.TextureFromSurface(wf.Surface);

        // copy into mip 0, regenerate the chain, stage the minified level
        _ctx.CopySubresourceRegion(feed.MipTex, 0, 0, 0, 0, src, 0);
        _ctx.GenerateMips(feed.Srv);
        // Staging is sized to the chosen level, so the copy source must be exactly level Mip of
        // the chain.
        _ctx.CopySubresourceRegion(feed.Staging[(int)(feed.Frames % CaptureSession.DEPTH)], 0, 0, 0, 0, feed.MipTex, (uint)feed.Mip);

        // The ring needs DEPTH frames queued before the first read; with DEPTH 3, frames 0 and 1
        // only stage, and frame 2 reads the slot written two frames earlier, so the mapped copy is
        // not still in flight.
        if (feed.Frames++ < CaptureSession.DEPTH - 1) return true;
        // After the increment Frames counts staged frames, so Frames - DEPTH is the oldest slot still
        // held; with DEPTH 3 and Frames 3 this is slot 0.
        var st = feed.Staging[(int)((feed.Frames - CaptureSession.DEPTH) % CaptureSession.DEPTH)];

        var mapped = _ctx.Map(st, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        // Pump draws Latest under this same lock, so a half-written frame is never painted.
        lock (feed)
        {
            var bd = feed.Latest.LockBits(new Rectangle(0, 0, feed.OutW, feed.OutH),
                             ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Copy row by row because the mapped row pitch can be wider than the bitmap stride;
            // only OutW * 4 bytes of each row are pixels.
            for (int y = 0; y < feed.OutH; y++)
                Buffer.MemoryCopy((byte*)mapped.DataPointer + y * (int)mapped.RowPitch,
                                  (byte*)bd.Scan0 + y * bd.Stride,
                                  bd.Stride, feed.OutW * 4);
            feed.Latest.UnlockBits(bd);
        }
        _ctx.Unmap(st, 0);
        return true;
    }

    public void Dispose()
    {
        _running = false;
        // The join is bounded; if Pump is mid-encode past 500 ms the feeds are disposed under it,
        // and any resulting exception is swallowed because _running is already false.
        try { _thread?.Join(500); } catch { }
        foreach (var f in _feeds) f.Dispose();
        _feeds.Clear();
        foreach (var still in _stills.Values) try { still.Dispose(); } catch { }
        _stills.Clear();
        // The devices go last, after every pool, texture and view made from them.
        try { _winrt?.Dispose(); } catch { }
        try { _ctx?.Dispose(); } catch { }
        try { _device?.Dispose(); } catch { }
        _ctx = null!; _device = null!; _winrt = null;
    }
}
