namespace MinifierHelperWin;

internal static class CaptureSession
{
    // Staging-ring depth: a staged copy is read DEPTH - 1 frames after it was queued.
    public const int DEPTH = 3;
}
