/*
 * IUnknown-based, type-equivalent COM callback interface for solution-open and project-batch load
 * notifications; every method has PreserveSig, so each returns its HRESULT as an int rather than
 * throwing.
 */
namespace Microsoft.VisualStudio.Shell.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Security;

  /// <summary>
  /// Declaration order sets the vtable slots, so the methods must keep this order and none may be
  /// inserted or removed.
  /// </summary>
  [Guid("6ACFF38A-0D6C-4792-B9D2-9469D60A2AD7")]
  [ComImport]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [TypeIdentifier]
  public interface IVsSolutionLoadEvents
  {
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    int OnBeforeOpenSolution(
      [In, MarshalAs(UnmanagedType.LPWStr)] string pszSolutionFilename);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    int OnBeforeBackgroundSolutionLoadBegins();

    /// <summary>
    /// The out flag is returned to the caller alongside the HRESULT.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    int OnQueryBackgroundLoadProjectBatch(out bool pfShouldDelayLoadToNextIdle);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    int OnBeforeLoadProjectBatch([In] bool fIsBackgroundIdleBatch);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    int OnAfterLoadProjectBatch([In] bool fIsBackgroundIdleBatch);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    int OnAfterBackgroundSolutionLoadComplete();
  }
}
