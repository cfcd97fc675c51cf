using DPA.Plugin.Model;
using JetBrains.Annotations;

namespace DPA.Plugin.Dal.Storage.Impl
{
  public static class SequencePointEx
  {
    /// <summary>The line and column (from 1) where the sequence point is now: where its range went in the edited
    /// document when it was last closed, else where the PDB puts it.</summary>
    public static (int Line, int Column) GetActualPosition(this Model.SequencePoint sequencePoint, [CanBeNull] ModifiedRangeStorage modifiedRangeStorage) =>
      modifiedRangeStorage != null && modifiedRangeStorage.TryGetValue(sequencePoint.Id, out var modified)
        ? ((int) modified.Coords.Line + 1, (int) modified.Coords.Column + 1)
        : (sequencePoint.DocumentPosition.StartLine, sequencePoint.DocumentPosition.StartColumn);
  }
}
