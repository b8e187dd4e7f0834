using System;

namespace TaskCanvas
{
  /// <summary>
  /// Helper class that exposes all GUIDs used across VS Package.
  /// </summary>
  internal static class GuidList
  {
    /// <summary>
    /// Must match the GUIDs declared in the package command table and registration.
    /// </summary>
    public const string EditorFactoryString = "744cdd94-09cc-4d45-8187-30902553b562";
    public const string PackageGuidString = "15cc10f7-d80c-47d4-beae-e95e9a44ebc5";

    public const string guidPageGeneralString = "E16BD1DD-16A6-4035-81D4-DA999FD4E7B5";

    public static readonly Guid EditorFactory = new Guid(EditorFactoryString);

    /// <summary>
    /// The command set for every id in PkgCmdIDList.
    /// </summary>
    public static readonly Guid CommandSet = new Guid("7cd4425d-899a-4386-8a76-ff4054b45b3e");
  }
}
