namespace MinifierHelperWin;

/// <summary>
/// One rect of the composed frame: X, Y, W, H place it; it shows the whole
/// of monitor Device (a GDI name such as "\\.\DISPLAY1"), or the still
/// image when ImageBase64 is set.
/// </summary>
internal sealed class SlotSpec
{
    public string Device { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public string ImageBase64 { get; set; } = "";
}
