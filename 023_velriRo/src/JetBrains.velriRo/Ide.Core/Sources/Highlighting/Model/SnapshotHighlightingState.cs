/*
 * Holds one snapshot's highlighting on/off flag, starting false and living as long as the given
 * lifetime; HighlightingManager reads and writes it.
 */
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.Highlighting.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Ide.Core.Highlighting.Model
{
  [SnapshotClientModelComponent]
  internal class SnapshotHighlightingState : ISnapshotHighlightingState
  {
    public SnapshotHighlightingState(Lifetime lifetime)
    {
      HighlightingEnabled = new Property<bool>(lifetime, "SnapshotHighlightingState.HighlightingEnabled", false);
    }
    
    public IProperty<bool> HighlightingEnabled { get; }
  }
}
