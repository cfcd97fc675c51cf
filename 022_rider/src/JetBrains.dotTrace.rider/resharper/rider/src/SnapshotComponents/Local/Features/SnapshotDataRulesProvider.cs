/*
 * Per-snapshot registry of data rule providers that takes all its behaviour from
 * RiderBeControlsDataRuleProvider; the icicle view registers its graph's rules here.
 */
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Ide.Rider.ShellComponents;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features
{
  [SnapshotComponent]
  public class SnapshotDataRulesProvider : RiderBeControlsDataRuleProvider, IRiderDataRuleProviderPerSnapshot
  {
    public SnapshotDataRulesProvider()
    {
    }
  }
}
