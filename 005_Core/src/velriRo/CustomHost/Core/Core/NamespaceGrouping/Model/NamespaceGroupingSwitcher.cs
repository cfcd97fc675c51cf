/*
 * Drives namespace grouping from the snapshot presentation state: grouping is enabled exactly when
 * namespaces are not flattened, and it follows each later change of the flag for the snapshot's
 * lifetime.
 */
using JetBrains.DataFlow;
using JetBrains.velriRo.Interactive.Core.PresentationState.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Grouping;
using JetBrains.Lifetimes;

namespace JetBrains.velriRo.Interactive.Core.NamespaceGrouping.Model
{
  [SnapshotClientModelComponent]
  internal class NamespaceGroupingSwitcher
  {
    public NamespaceGroupingSwitcher(Lifetime lifetime, ISnapshotPresentationState snapshotPresentationState,
      INamespaceGroupingConfigurator configurator)
    {
      PropertyBinding.CreateNot(snapshotPresentationState.FlattenNamespaces, lifetime)
        .FlowInto(lifetime, configurator.GroupingEnabled);
    }
  }
}
