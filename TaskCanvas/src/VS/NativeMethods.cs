using Microsoft.VisualStudio.OLE.Interop;
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace TaskCanvas.VS
{
    /// <summary>
    /// Native Methods
    /// </summary>
    class NativeMethods
    {
        /// <summary>
        /// Create Stream On HGlobal
        /// </summary>
        [DllImport("Ole32.dll", EntryPoint = "CreateStreamOnHGlobal")]
        internal static extern void CreateStreamOnHGlobal(IntPtr hGlobal, [MarshalAs(UnmanagedType.Bool)] bool deleteOnRelease, out IStream stream);
    }
}
