/*
 * P/Invoke declarations for shlwapi's PathRelativePathTo, which writes a relative path into a
 * caller-supplied buffer, and for user32's IsZoomed on a window handle.
 */
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace TaskCanvas
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Unicode CharSet binds the wide-character entry point; the StringBuilder must already
        /// hold MAX_PATH (260) characters of capacity.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern bool PathRelativePathTo(
            [Out] StringBuilder pszPath,
            [In] string pszFrom,
            [In] FileAttributes dwAttrFrom,
            [In] string pszTo,
            [In] FileAttributes dwAttrTo);
        }

    internal static class NativeWindowInterop
    {
        /// <summary>
        /// Whether the window is maximized.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsZoomed(System.IntPtr hWnd);
    }
}
