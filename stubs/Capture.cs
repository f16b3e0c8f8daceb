// Stand-in for Windows.Graphics.Capture and its WinRT glue, compiled only in the StandIn build.
// A capture item is a screen file of MINIFIER_SCREENS (see Direct3D.cs); its pool gives a frame at
// most every 16 ms once the session has started. Deleting the file unplugs the monitor: Closed is
// raised once and no more frames come. A stand-in ABI pointer is a GCHandle of the object.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI;

namespace Windows.Graphics { public record struct DisplayId(ulong Value); public record struct SizeInt32(int Width, int Height); }
namespace Windows.UI { public record struct WindowId(ulong Value); }
namespace Windows.Graphics.DirectX { public enum DirectXPixelFormat { B8G8R8A8UIntNormalized } }
namespace Windows.Graphics.DirectX.Direct3D11 { public interface IDirect3DDevice : IDisposable { } public interface IDirect3DSurface { } }

namespace Windows.Graphics.Capture
{
    public enum GraphicsCaptureAccessKind { Borderless }

    public static class GraphicsCaptureAccess
    {
        public static Task RequestAccessAsync(GraphicsCaptureAccessKind kind) => Task.CompletedTask;
    }

    // The stand-in session has no windows to exclude, so it doesn't implement this.
    public interface IDisplayGraphicsCaptureSession { void SetWindowExclusionList(IEnumerable<WindowId> windows); }

    public sealed class GraphicsCaptureItem
    {
        internal readonly string Path;
        internal readonly ID3D11Texture2D Texture;
        internal bool IsClosed;
        public readonly SizeInt32 Size;
        public event Action<GraphicsCaptureItem, object?>? Closed;

        private GraphicsCaptureItem(string path)
        {
            using var bmp = new Bitmap(path);
            Path = path; Size = new(bmp.Width, bmp.Height);
            Texture = new ID3D11Texture2D(bmp.Width, bmp.Height, 1);
            var bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < bmp.Height; y++)
                Marshal.Copy(bd.Scan0 + y * bd.Stride, Texture.Levels[0], y * bmp.Width * 4, bmp.Width * 4);
            bmp.UnlockBits(bd);
        }

        public static GraphicsCaptureItem? TryCreateFromDisplayId(DisplayId id)
        {
            var screens = DXGI.Screens();
            return id.Value >= 1 && id.Value <= (ulong)screens.Length ? new(screens[id.Value - 1]) : null;
        }

        internal void Close() { IsClosed = true; Closed?.Invoke(this, null); }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        internal bool Started;
        public bool IsBorderRequired = true, IsCursorCaptureEnabled;
        public void StartCapture() => Started = true;
        public void Dispose() => Started = false;
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        public IDirect3DSurface Surface = null!;
        /// <summary>
        /// Disposing does nothing here, whereas on Windows it hands the frame's buffer back to the
        /// pool.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private GraphicsCaptureItem _item = null!;
        private readonly GraphicsCaptureSession _session = new();
        private long _last;

        /// <summary>
        /// Device, format, buffer count and size are all ignored here; the Windows pool allocates
        /// its buffers from them.
        /// </summary>
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format,
            int buffers, SizeInt32 size) => new();

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) { _item = item; return _session; }

        public Direct3D11CaptureFrame? TryGetNextFrame()
        {
            long now = Environment.TickCount64;
            if (!_session.Started || _item.IsClosed || now - _last < 16) return null;
            _last = now;
            if (!File.Exists(_item.Path)) { _item.Close(); return null; }
            // Every frame wraps the one texture decoded when the item was made, so later edits to
            // the screen file never show.
            return new Direct3D11CaptureFrame { Surface = new Surface(_item.Texture) };
        }

        public void Dispose() => _session.Dispose();

        private sealed class Surface(ID3D11Texture2D texture) : IDirect3DSurface, MinifierHelperWin.Interop.IDirect3DDxgiInterfaceAccess
        {
            /// <summary>
            /// The requested iid is ignored, and each call allocates a new handle to the same
            /// texture.
            /// </summary>
            public nint GetInterface(in Guid iid) => GCHandle.ToIntPtr(GCHandle.Alloc(texture));
        }
    }
}

namespace WinRT
{
    public static class MarshalInterface<T>
    {
        public static T FromAbi(nint abi) => (T)GCHandle.FromIntPtr(abi).Target!;
        public static void DisposeAbi(nint abi) => GCHandle.FromIntPtr(abi).Free();
    }

    public static class CastExtensions { public static T As<T>(this object value) => (T)value; }
}

namespace System
{
    public static class TaskExtensions { public static Task AsTask(this Task task) => task; }
}
