namespace Microsoft.VisualStudio.Editor.Internal
{
  using System;
  using System.Runtime.InteropServices;
  using System.Security;
  using Microsoft.VisualStudio;
  using Microsoft.VisualStudio.Shell.Interop;
  using OLE = Microsoft.VisualStudio.OLE.Interop;
  using TextManager = Microsoft.VisualStudio.TextManager.Interop;

  /// <summary>
  /// Embedded COM type: the GUID and member order must match the native interface, since calls
  /// dispatch by vtable slot.
  /// </summary>
  [ComImport]
  [Guid("0621ED1C-7877-4C5D-B534-ACC090CA88D4")]
  [TypeIdentifier]
  public interface IVsDocumentOpeningService
  {
    /// <summary>
    /// The returned lock cookie is held in the running document table until released.
    /// </summary>
    TextManager::IVsTextLines OpenDocument(IVsRunningDocumentTable rdt, IVsDocumentOpeningExtensionMap extensionMap, string fileName, out uint docLockCookie);
    object FindAndLockDocument(IVsRunningDocumentTable rdt, string fileName, out uint docLockCookie);
    TextManager::IVsTextLines CreateLockAndLoadBuffer(IVsRunningDocumentTable rdt, IVsEditorAdaptersFactoryService editorAdaptersFactory, OLE::IServiceProvider serviceProvider, IVsDocumentOpeningExtensionMap extensionMap, string fileName, bool promptForEncoding, out uint cookie);
    IVsDocumentOpeningExtensionMap CreateRegistryBasedExtensionMap(string registryKey);
  }

  /// <summary>
  /// Visual Studio's own extension map, only handed between the service's methods; its GUID is
  /// not known here, so DocumentOpeningService falls back to reflection on a mismatch.
  /// </summary>
  public interface IVsDocumentOpeningExtensionMap
  {
  }
}
