using JetBrains.DataFlow;

namespace JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface
{
  /// <summary>Whether the editor shows the coverage of some snapshot.</summary>
  public interface IGlobalHighlightingState
  {
    IProperty<bool> HighlightingEnabled { get; }
  }

  /// <summary>Whether the editor shows this snapshot's coverage.</summary>
  public interface ISnapshotHighlightingState
  {
    IProperty<bool> HighlightingEnabled { get; }
  }
}
