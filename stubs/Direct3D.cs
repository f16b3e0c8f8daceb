// Stand-in for DXGI and Direct3D 11 (Vortice), compiled only in the StandIn build (the default off
// Windows). The outputs of its one adapter are the files in the folder named by MINIFIER_SCREENS,
// sorted by name: \\.\ plus the name without extension, HMONITOR = 1-based position.
// Textures are BGRA bytes per mip level, worked on the CPU.
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace SharpGen.Runtime
{
    public readonly record struct Result(int Code)
    {
        public bool Success => Code >= 0;
        public void CheckError() { if (!Success) throw new COMException(null, Code); }
    }

    public abstract class ComObject : IDisposable
    {
        /// <summary>
        /// Gives a new, unrelated T and never fails, whereas the real call queries this same object
        /// and throws when the interface is unsupported.
        /// </summary>
        public T QueryInterface<T>() where T : ComObject, new() => new();
        /// <summary>
        /// Releases nothing, unlike the real wrapper, which drops its COM reference.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Vortice.Direct3D
{
    public enum DriverType { Hardware }
    public enum FeatureLevel { Level_11_0 }
}

namespace Vortice.DXGI
{
    using SharpGen.Runtime;

    public enum Format { B8G8R8A8_UNorm }
    public record struct SampleDescription(int Count, int Quality);
    public record struct OutputDescription(string DeviceName, nint Monitor);

    public static class DXGI
    {
        internal static readonly Result NotFound = new(unchecked((int)0x887A0002));   // DXGI_ERROR_NOT_FOUND

        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1, new() => new();

        internal static string[] Screens()
        {
            var dir = Environment.GetEnvironmentVariable("MINIFIER_SCREENS");
            return Directory.Exists(dir) ? Directory.GetFiles(dir).Order(StringComparer.Ordinal).ToArray() : [];
        }
    }

    public class IDXGIFactory1 : ComObject
    {
        public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
        {
            adapter = new IDXGIAdapter1();
            return index == 0 ? default : DXGI.NotFound;
        }
    }

    public class IDXGIAdapter1 : ComObject
    {
        public Result EnumOutputs(uint index, out IDXGIOutput output)
        {
            var screens = DXGI.Screens();
            output = new IDXGIOutput();
            if (index >= screens.Length) return DXGI.NotFound;
            output.Description = new(@"\\.\" + Path.GetFileNameWithoutExtension(screens[index]), (nint)index + 1);
            return default;
        }
    }

    public class IDXGIOutput : ComObject { public OutputDescription Description; }
    public class IDXGIDevice : ComObject { }
}

namespace Vortice.Direct3D11
{
    using SharpGen.Runtime;
    using Windows.Graphics.DirectX.Direct3D11;

    public enum DeviceCreationFlags { BgraSupport }
    public enum ResourceUsage { Default, Staging }
    [Flags] public enum BindFlags { None, ShaderResource, RenderTarget }
    public enum CpuAccessFlags { None, Read }
    public enum ResourceOptionFlags { None, GenerateMips }
    public enum MapMode { Read }
    public enum MapFlags { None }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
        public ResourceOptionFlags MiscFlags;
    }

    public struct MappedSubresource { public nint DataPointer; public uint RowPitch; }

    public static class D3D11
    {
        /// <summary>
        /// Every argument is ignored and creation always succeeds.
        /// </summary>
        public static Result D3D11CreateDevice(object? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext context)
        {
            device = new ID3D11Device(); context = new ID3D11DeviceContext();
            return default;
        }

        public static Result CreateDirect3D11DeviceFromDXGIDevice(IDXGIDevice dxgiDevice, out nint inspectable)
        {
            inspectable = GCHandle.ToIntPtr(GCHandle.Alloc(new Direct3DDevice()));
            return default;
        }

        private sealed class Direct3DDevice : IDirect3DDevice { public void Dispose() { } }
    }

    public class ID3D11Texture2D : ComObject
    {
        internal readonly int Width, Height;
        internal readonly byte[][] Levels;
        internal GCHandle Pin;

        internal ID3D11Texture2D(int width, int height, int mipLevels)
        {
            Width = width; Height = height;
            // 0 asks for the full chain down to 1x1
            if (mipLevels == 0) mipLevels = Math.ILogB(Math.Max(width, height)) + 1;
            Levels = new byte[mipLevels][];
            for (int l = 0; l < mipLevels; l++) Levels[l] = new byte[W(l) * H(l) * 4];
        }

        // Takes over a texture handed out as a GCHandle.
        public ID3D11Texture2D(nint handle)
        {
            var h = GCHandle.FromIntPtr(handle);
            var t = (ID3D11Texture2D)h.Target!;
            h.Free();
            Width = t.Width; Height = t.Height; Levels = t.Levels;
        }

        internal int W(int level) => Math.Max(1, Width >> level);
        internal int H(int level) => Math.Max(1, Height >> level);
    }

    public class ID3D11ShaderResourceView : ComObject { internal ID3D11Texture2D Texture = null!; }

    public class ID3D11Device : ComObject
    {
        /// <summary>
        /// Only width, height and mip count are used; format, usage, bind and CPU-access flags are
        /// ignored, so any texture can be mapped here, unlike Direct3D.
        /// </summary>
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription d) => new((int)d.Width, (int)d.Height, (int)d.MipLevels);
        public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Texture2D t) => new() { Texture = t };
    }

    public class ID3D11DeviceContext : ComObject
    {
        public void CopySubresourceRegion(ID3D11Texture2D dst, uint dstLevel, uint dstX, uint dstY, uint dstZ,
            ID3D11Texture2D src, uint srcLevel)
        {
            int dl = (int)dstLevel, sl = (int)srcLevel, x = (int)dstX, y0 = (int)dstY;
            int w = Math.Min(src.W(sl), dst.W(dl) - x), h = Math.Min(src.H(sl), dst.H(dl) - y0);
            for (int y = 0; y < h; y++)
                Array.Copy(src.Levels[sl], y * src.W(sl) * 4, dst.Levels[dl], ((y + y0) * dst.W(dl) + x) * 4, w * 4);
        }

        // Each level is the 2x2 box average of the one above it.
        public void GenerateMips(ID3D11ShaderResourceView srv)
        {
            var t = srv.Texture;
            for (int l = 1; l < t.Levels.Length; l++)
            {
                byte[] a = t.Levels[l - 1], b = t.Levels[l];
                int aw = t.W(l - 1), ah = t.H(l - 1), bw = t.W(l);
                for (int y = 0; y < t.H(l); y++)
                    for (int x = 0; x < bw; x++)
                    {
                        int x1 = Math.Min(2 * x + 1, aw - 1), y1 = Math.Min(2 * y + 1, ah - 1);
                        for (int c = 0; c < 4; c++)
                            b[(y * bw + x) * 4 + c] = (byte)((a[(2 * y * aw + 2 * x) * 4 + c] + a[(2 * y * aw + x1) * 4 + c]
                                + a[(y1 * aw + 2 * x) * 4 + c] + a[(y1 * aw + x1) * 4 + c] + 2) / 4);
                    }
            }
        }

        public MappedSubresource Map(ID3D11Texture2D t, uint level, MapMode mode, MapFlags flags)
        {
            t.Pin = GCHandle.Alloc(t.Levels[level], GCHandleType.Pinned);
            // The pointer goes straight to the managed level array with rows packed at width * 4
            // bytes, while real drivers may pad rows so RowPitch exceeds that.
            return new MappedSubresource { DataPointer = t.Pin.AddrOfPinnedObject(), RowPitch = (uint)t.W((int)level) * 4 };
        }

        public void Unmap(ID3D11Texture2D t, uint level) => t.Pin.Free();
    }
}
