/*
 * Wraps an IVsDocumentOpeningService so that its three methods can still be called when the
 * interface at run time does not match the one compiled against. Each method first tries the
 * direct interface call. If that throws MissingMethodException, it looks up a public method of the
 * same name on the implementation's runtime type and calls it through reflection, then copies any
 * out parameter back from the argument array.
 */
using Microsoft.VisualStudio.Editor.Internal;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Reflection;
using OLE = Microsoft.VisualStudio.OLE.Interop;

namespace TaskCanvas
{
    public class DocumentOpeningService
    {
        IVsDocumentOpeningService impl;

        public DocumentOpeningService(IVsDocumentOpeningService impl)
        {
            this.impl = impl;
        }

        public object /*IVsBuffer*/ FindAndLockDocument(IVsRunningDocumentTable rdt, string fileName, out uint docLockCookie)
        {
            try
            {
                return impl.FindAndLockDocument(rdt, fileName, out docLockCookie);
            }
            catch (MissingMethodException)
            {
                var info = impl.GetType().GetMethod("FindAndLockDocument");

                docLockCookie = 0;
                // Reflection writes out parameters into the argument array, not the local, so the
                // cookie is read back from index 2 after Invoke; it is set to 0 first because the
                // array initializer reads it.
                var arg = new object[] { rdt, fileName, docLockCookie };
                var ret = info.Invoke(impl, arg);
                docLockCookie = (uint)arg[2];
                return ret;
            }
        }

        public IVsDocumentOpeningExtensionMap CreateRegistryBasedExtensionMap(string registryKey)
        {
            try
            {
                return impl.CreateRegistryBasedExtensionMap(registryKey);
            }
            catch (MissingMethodException)
            {
                var info = impl.GetType().GetMethod("CreateRegistryBasedExtensionMap");

                var arg = new object[] { registryKey };
                var ret = info.Invoke(impl, arg);
                // If the reflected result is not an IVsDocumentOpeningExtensionMap, the as cast
                // returns null instead of throwing.
                return ret as IVsDocumentOpeningExtensionMap;
            }
        }

        public IVsTextLines CreateLockAndLoadBuffer(IVsRunningDocumentTable rdt, Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService editorAdaptersFactory, OLE.IServiceProvider serviceProvider, IVsDocumentOpeningExtensionMap extensionMap, string fileName, bool promptForEncoding, out uint cookie)
        {
            try
            {
                return impl.CreateLockAndLoadBuffer(rdt, editorAdaptersFactory, serviceProvider, extensionMap, fileName, promptForEncoding, out cookie);
            }
            catch (MissingMethodException)
            {
                var info = impl.GetType().GetMethod("CreateLockAndLoadBuffer");

                cookie = 0;
                var arg = new object[] { rdt, editorAdaptersFactory, serviceProvider, extensionMap, fileName, promptForEncoding, cookie };
                var ret = info.Invoke(impl, arg);
                // Index 6 is where cookie sits in arg, so this index must change if the argument
                // order changes.
                cookie = (uint)arg[6];
                return ret as IVsTextLines;
            }
        }
    }
}
