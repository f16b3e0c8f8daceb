using System.Text.Json;

namespace MinifierHelperWin;

/// <summary>
/// Reads one JSON request line from stdin, runs the composite until the next
/// line or the end of stdin, and writes each callback as one JSON line.
/// </summary>
internal static class Program
{
    private sealed class Request
    {
        public int TargetW { get; set; }
        public int TargetH { get; set; }
        public int Fps { get; set; }
        public long ExcludeHwnd { get; set; }
        public List<SlotSpec> Slots { get; set; } = new();
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly object Out = new();

    // Frames come from the composite thread, so every line is written under one lock.
    private static void Emit(object evt)
    {
        var line = JsonSerializer.Serialize(evt, Json);
        lock (Out) { Console.Out.WriteLine(line); Console.Out.Flush(); }
    }

    private static void Main()
    {
        var req = JsonSerializer.Deserialize<Request>(Console.ReadLine() ?? "{}", Json) ?? new();
        using var session = new CompositeSession(Interop.Monitors(), (nint)req.ExcludeHwnd,
            req.TargetW, req.TargetH, req.Fps, req.Slots,
            (jpeg, w, h) => Emit(new { type = "frame", w, h, jpeg }),   // byte[] serializes as base64
            reason => Emit(new { type = "stopped", reason }),
            message => Emit(new { type = "error", message }));
        session.Start();
        Console.ReadLine();
    }
}
