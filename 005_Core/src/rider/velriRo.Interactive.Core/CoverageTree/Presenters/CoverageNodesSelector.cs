/*
 * Turns requests to select a coverage tree node into a signal that other presentation code can
 * subscribe to. Only this class can fire the signal, because it alone holds the token the signal
 * is locked with. Firing goes through the threading service, so subscribers are notified on the
 * thread it chooses, and only while the component's lifetime is alive.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.Lifetimes;


namespace JetBrains.velriRo.Interactive.Core.CoverageTree.Presenters
{
  [SnapshotPresentationComponent]
  public class CoverageNodesSelector : ICoverageNodesSelector
  {
    private readonly Lifetime myLifetime;
    private readonly IThreading myThreading;
    private readonly ReadonlyToken myReadonlyToken;


    public CoverageNodesSelector(Lifetime lifetime, [NotNull] IThreading threading)
    {
      myLifetime = lifetime;
      myThreading = threading ?? throw new ArgumentNullException(nameof(threading));

      // The same token both locks the signal at creation and unlocks it in SelectCoverageNode;
      // without it, Fire would be rejected.
      myReadonlyToken = new ReadonlyToken(nameof(SelectCoverageNodeRequested));
      SelectCoverageNodeRequested = new Signal<CoverageNodeId>(lifetime, nameof(SelectCoverageNodeRequested))
        .EnsureReadonly(lifetime, myReadonlyToken);
    }


    /// <summary>
    /// Runs immediately or queues the fire, bound to the component lifetime, so a request made
    /// after termination is dropped.
    /// </summary>
    public void SelectCoverageNode(CoverageNodeId nodeId) => myThreading.ExecuteOrQueue(
      myLifetime,
      "CoverageNodesSelector.SelectCoverageNode",
      () => { SelectCoverageNodeRequested.Fire(nodeId, myReadonlyToken); });


    public ISignal<CoverageNodeId> SelectCoverageNodeRequested { get; }
  }
}
