/*
 * Converts an absolute file path into a path relative to a base directory, and compares two paths
 * ignoring case.
 */
using System;
using System.Text;

namespace TaskCanvas
{
  class FileUtils
  {
    private const int MAX_PATH = 260;
    public static string GetLocalPath(string baseDirectory, string absolutePath)
    {
      // Paths longer than MAX_PATH are refused, because the native call writes into a buffer of
      // that size.
      if (baseDirectory.Length > MAX_PATH || absolutePath.Length > MAX_PATH)
      {
        return null;
      }
      StringBuilder relativePath = new StringBuilder(MAX_PATH);
      if (!NativeMethods.PathRelativePathTo(
                    relativePath,
                    baseDirectory,
                    System.IO.FileAttributes.Directory,
                    absolutePath,
                    System.IO.FileAttributes.Normal))
      {
        return null;
      }
      var path = relativePath.ToString();
      // A result that leaves the base directory counts as not local and returns null.
      if (path.StartsWith(".."))
      {
        return null;
      }
      // For example, .\src\a.cs becomes src\a.cs.
      if (path.StartsWith(".\\"))
      {
        path = path.Substring(2);
      }
      return path;
    }

    public static bool SamePath(string p1, string p2)
    {
      return String.Compare(p1, p2, true) == 0;
    }
  }
}
