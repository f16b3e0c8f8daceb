using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI;
using WinRT;

namespace MinifierHelperWin;

/// <summary>
/// The Windows calls behind CompositeSession, written against the packages'
/// APIs only (no DllImport) so the stand-in build serves the same calls.
/// </summary>
internal static class Interop
{
    internal sealed record MonitorInfo(string Device, nint Handle);

    // Lets a WinRT surface hand out the DXGI texture behind it.
    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface(in Guid iid);
    }

    // Every output of every adapter, by GDI name and HMONITOR.
    public static List<MonitorInfo> Monitors()
    {
        var list = new List<MonitorInfo>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            using (adapter)
                for (uint j = 0; adapter.EnumOutputs(j, out var output).Success; j++)
                    using (output)
                        list.Add(new MonitorInfo(output.Description.DeviceName, output.Description.Monitor));
        return list;
    }

    public static (ID3D11Device, ID3D11DeviceContext, IDirect3DDevice) CreateDevice()
    {
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 }, out ID3D11Device device, out ID3D11DeviceContext ctx).CheckError();
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        D3D11.CreateDirect3D11DeviceFromDXGIDevice(dxgi, out nint inspectable).CheckError();
        // FromAbi takes its own reference, so ours is released right after.
        try { return (device, ctx, MarshalInterface<IDirect3DDevice>.FromAbi(inspectable)); }
        finally { MarshalInterface<IDirect3DDevice>.DisposeAbi(inspectable); }
    }

    // A monitor's DisplayId is its HMONITOR; null when it can't be captured.
    public static GraphicsCaptureItem? CreateItemForMonitor(nint monitor) =>
        GraphicsCaptureItem.TryCreateFromDisplayId(new DisplayId((ulong)monitor));

    // False on Windows builds before exclusion lists.
    public static bool TrySetWindowExclusionList(GraphicsCaptureSession session, nint[] windows)
    {
        try
        {
            session.As<IDisplayGraphicsCaptureSession>()
                .SetWindowExclusionList(windows.Select(w => new WindowId((ulong)w)).ToArray());
            return true;
        }
        catch { return false; }
    }

    public static ID3D11Texture2D TextureFromSurface(IDirect3DSurface surface) =>
        new(surface.As<IDirect3DDxgiInterfaceAccess>().GetInterface(typeof(ID3D11Texture2D).GUID));
}
