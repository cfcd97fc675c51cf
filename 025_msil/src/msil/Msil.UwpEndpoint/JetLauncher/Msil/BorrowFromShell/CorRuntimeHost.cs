using System.Runtime.InteropServices;

namespace JetBrains.Launcher.Msil.BorrowFromShell
{
  /// <summary>
  ///   The runtime host interface of mscoree (.NET Framework on Windows); the slots not called are skipped.
  /// </summary>
  [ComImport, Guid("CB2F6722-AB3A-11D2-9C40-00C04FA30A3E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ICorRuntimeHost
  {
    /// <summary>
    /// Methods named _VtblGap reserve vtable slots: ten before GetDefaultDomain and three before
    /// CreateDomainEx. Declaration order is the native slot order, so reordering or removing these
    /// breaks every call.
    /// </summary>
    void _VtblGap1_10();

    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing on failure.
    /// </summary>
    [PreserveSig]
    int GetDefaultDomain([MarshalAs(UnmanagedType.IUnknown)] out object pAppDomain);

    void _VtblGap2_3();

    [PreserveSig]
    int CreateDomainEx([MarshalAs(UnmanagedType.LPWStr)] string pwzFriendlyName, [MarshalAs(UnmanagedType.IUnknown)] object pSetup,
      [MarshalAs(UnmanagedType.IUnknown)] object pEvidence, [MarshalAs(UnmanagedType.IUnknown)] out object pAppDomain);

    [PreserveSig]
    int CreateDomainSetup([MarshalAs(UnmanagedType.IUnknown)] out object pAppDomainSetup);
  }

  /// <summary>
  ///   The mscoree coclass that implements <see cref="ICorRuntimeHost"/>.
  /// </summary>
  [ComImport, Guid("CB2F6723-AB3A-11D2-9C40-00C04FA30A3E")]
  public class CorRuntimeHost
  {
  }
}
