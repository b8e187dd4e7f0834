/*
 * Interop struct pairing a GUID with an integer id, with sequential 8-byte-packed layout;
 * TypeIdentifier makes it type-equivalent to the embedded interop type.
 */
namespace Microsoft.VisualStudio.Imaging.Interop
{
  using System;
  using System.Runtime.InteropServices;
  using Microsoft.VisualStudio;

  [StructLayout(LayoutKind.Sequential, Pack = 8), TypeIdentifier("EC05985A-3DBD-49E4-B02A-8C111AD14285", "Microsoft.VisualStudio.Imaging.Interop.ImageMoniker")]
  public struct ImageMoniker
  {
    public Guid Guid;
    public int Id;
  }
}
