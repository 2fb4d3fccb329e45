/*
 * COM interop declarations for WinRT Direct3D device interfaces, each bound to its interface GUID
 * and declared as IUnknown-based, so methods map in their declared order.
 * IDirect3DDxgiInterfaceAccess lets a caller pull a native DXGI or Direct3D interface pointer out
 * of a WinRT device object.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure.Interop
{
    [ComImport]
    [Guid("A37624AB-8D5F-4650-9D3E-9EAE3D9BC670")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDirect3DDevice : IInspectable
    {
        void Trim();
    }

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDirect3DDxgiInterfaceAccess
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so the caller must check it before
        /// using ppv.
        /// </summary>
        [PreserveSig]
        int GetInterface([In] ref Guid iid, out nint ppv);
    }

    [ComImport]
    [Guid("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IInspectable
    {
        void GetIids(out int iidCount, out nint iids);
        void GetRuntimeClassName(out nint className);
        void GetTrustLevel(out int trustLevel);

    }
}
