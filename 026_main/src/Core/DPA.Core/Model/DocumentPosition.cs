/*
 * Immutable source span given as start and end line and column, laid out as four ints at fixed
 * offsets.
 */
using System.Runtime.InteropServices;
using DPA.Plugin.Util;

namespace DPA.Plugin.Model {
  [StructLayout(LayoutKind.Explicit, Size = Size)]
  public readonly struct DocumentPosition {
    [FieldOffset(0)]
    public readonly int StartLine;
    [FieldOffset(4)]
    public readonly int StartColumn;
    [FieldOffset(8)]
    public readonly int EndLine;
    [FieldOffset(12)]
    public readonly int EndColumn;

    /// <summary>
    /// Four 4-byte ints at offsets 0, 4, 8 and 12 give 16 bytes; change this together with the
    /// FieldOffset values.
    /// </summary>
    public const int Size = 16;

    public DocumentPosition(int startLine, int startColumn, int endLine, int endColumn) {
      StartLine = startLine;
      StartColumn = startColumn;
      EndLine = endLine;
      EndColumn = endColumn;
    }

    /// <summary>
    /// Folds the four fields in start-to-end order through AddHash.
    /// </summary>
    public override int GetHashCode() {
      return
        StartLine.GetHashCode()
          .AddHash(StartColumn.GetHashCode())
          .AddHash(EndLine.GetHashCode())
          .AddHash(EndColumn.GetHashCode());
    }
  }
}
