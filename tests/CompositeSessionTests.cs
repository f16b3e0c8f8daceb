using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace MinifierHelperWin.Tests;

// One class, so no two tests share MINIFIER_SCREENS at the same time.
public sealed class CompositeSessionTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty screens folder,
    /// and the constructor points MINIFIER_SCREENS at it.
    /// </summary>
    private readonly string _screens = Directory.CreateTempSubdirectory("screens").FullName;
    private readonly List<byte[]> _frames = new();
    private readonly List<string> _stops = new(), _errors = new();

    public CompositeSessionTests() => Environment.SetEnvironmentVariable("MINIFIER_SCREENS", _screens);

    public void Dispose() => Directory.Delete(_screens, true);

    private static Bitmap Image(int w, int h, Color left, Color right)
    {
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        g.Clear(left);
        using var brush = new SolidBrush(right);
        // The right half starts at w / 2 and spans w - w / 2, so odd widths are fully covered: w =
        // 5 paints columns 2 to 4.
        g.FillRectangle(brush, w / 2, 0, w - w / 2, h);
        return bmp;
    }

    private void Screen(string name, int w, int h, Color left, Color right)
    {
        using var bmp = Image(w, h, left, right);
        bmp.Save(Path.Combine(_screens, name + ".png"), ImageFormat.Png);
    }

    // Runs the composite on the monitors as Program does.
    private CompositeSession Start(int w, int h, params SlotSpec[] slots)
    {
        // Exclude handle 0 and 30 fps; the callbacks run on the composite thread, so each list is
        // touched only under its own lock.
        var session = new CompositeSession(Interop.Monitors(), 0, w, h, 30, slots.ToList(),
            (jpeg, _, _) => { lock (_frames) _frames.Add(jpeg); },
            reason => { lock (_stops) _stops.Add(reason); },
            message => { lock (_errors) _errors.Add(message); });
        session.Start();
        return session;
    }

    private static void Until(Func<bool> done)
    {
        // Polls every 20 ms; an assert failing inside done, or the 20 s limit, ends the test at
        // once.
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); !done(); Thread.Sleep(20))
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20), "timed out");
    }

    /// <summary>
    /// A tolerance of 40 per channel absorbs JPEG artefacts and mip averaging.
    /// </summary>
    private static bool Near(Color want, Color got) =>
        Math.Abs(want.R - got.R) < 40 && Math.Abs(want.G - got.G) < 40 && Math.Abs(want.B - got.B) < 40;

    [Fact]
    public void ComposesMonitorsStillsAndBlack()
    {
        Screen("DISPLAY1", 1920, 1080, Color.Red, Color.Blue);
        Screen("DISPLAY2", 640, 480, Color.Lime, Color.Lime);
        using var still = Image(50, 50, Color.Yellow, Color.Yellow);
        using var ms = new MemoryStream();
        still.Save(ms, ImageFormat.Png);

        using var session = Start(800, 300,
            new SlotSpec { Device = @"\\.\DISPLAY1", X = 0, Y = 0, W = 400, H = 225 },
            new SlotSpec { Device = @"\\.\DISPLAY2", X = 400, Y = 0, W = 200, H = 150 },
            new SlotSpec { X = 600, Y = 0, W = 100, H = 100, ImageBase64 = Convert.ToBase64String(ms.ToArray()) },
            new SlotSpec { Device = @"\\.\DISPLAY9", X = 700, Y = 0, W = 100, H = 100 });

        // the staging ring holds monitor content back a few frames
        var want = new (int X, int Y, Color C)[]
        {
            (100, 100, Color.Red), (300, 100, Color.Blue), (500, 75, Color.Lime), (650, 50, Color.Yellow),
            (750, 50, Color.Black), (650, 150, Color.Black), (200, 270, Color.Black),
        };
        Until(() =>
        {
            byte[] jpeg;
            // Only the newest frame is checked, since earlier ones may predate the monitor
            // content.
            lock (_frames) { if (_frames.Count == 0) return false; jpeg = _frames[^1]; }
            using var frame = new Bitmap(new MemoryStream(jpeg));
            Assert.Equal((800, 300), (frame.Width, frame.Height));
            return want.All(p => Near(p.C, frame.GetPixel(p.X, p.Y)));
        });
        // The still slot and both present monitors add no error, only the missing DISPLAY9.
        Assert.Equal(new[] { @"no monitor named \\.\DISPLAY9; its slots will be empty" }, _errors);
    }

    [Fact]
    public void NothingToShowReportsEachErrorAndStartsNothing()
    {
        using var session = Start(100, 100,
            new SlotSpec { Device = @"\\.\DISPLAY9", W = 50, H = 50 },
            new SlotSpec { ImageBase64 = "not base64!" });

        // The bad still image, slot 1 counting from zero, is reported before the missing monitor.
        Assert.StartsWith("slot 1 still image: ", _errors[0]);
        Assert.Equal(new[] { @"no monitor named \\.\DISPLAY9; its slots will be empty",
            "composite has nothing to capture or paint" }, _errors.Skip(1));
        // Gives a frame time to appear, proving that nothing was started.
        Thread.Sleep(200);
        Assert.Empty(_frames);
    }

    [Fact]
    public void UnpluggedMonitorStopsTheCapture()
    {
        Screen("DISPLAY3", 320, 200, Color.Red, Color.Red);
        using var session = Start(100, 100, new SlotSpec { Device = @"\\.\DISPLAY3", W = 100, H = 100 });
        // Waits for a first frame so capture is running before the monitor goes away.
        Until(() => { lock (_frames) return _frames.Count > 0; });

        // The stub's next TryGetNextFrame sees the file gone and raises Closed, which must yield
        // exactly one stop naming the device.
        File.Delete(Path.Combine(_screens, "DISPLAY3.png"));
        Until(() => { lock (_stops) return _stops.Count > 0; });
        Assert.Equal(new[] { @"capture item closed (\\.\DISPLAY3)" }, _stops);
    }
}
