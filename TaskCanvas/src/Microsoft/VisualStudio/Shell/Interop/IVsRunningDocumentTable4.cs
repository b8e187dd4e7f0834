/*
 * Type-equivalent COM interface extending IVsRunningDocumentTable3 with a call mapping a document
 * cookie to its hierarchy and item ID.
 */
namespace Microsoft.VisualStudio.Shell.Interop
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Security;

  [Guid("86A4DA78-D580-4AE4-A1BE-F805BC663E04")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  [TypeIdentifier]
  public interface IVsRunningDocumentTable4 : IVsRunningDocumentTable3
  {
    /// <summary>
    /// Without PreserveSig, a failing HRESULT surfaces as an exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetDocumentHierarchyItem([In] uint cookie, [MarshalAs(UnmanagedType.Interface)] out IVsHierarchy hierarchy, out uint itemID);
  }
}
