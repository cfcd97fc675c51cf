/*
 * Builds one BeSnapshot control per snapshot from the data of the top methods, call tree, filters
 * panel and icicle components. It binds the flame graph and top methods visibility settings to it
 * for the snapshot lifetime, then exposes it through Data.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Ide.Rider.Settings;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features
{
  [SnapshotComponent]
  public class SnapshotViewBuilder : IBeSnapshotBuilder
  {
    
    public SnapshotViewBuilder(Lifetime lifetime,
      RiderDotTraceTopMethods topMethods,
      RiderDotTraceCallTree callTree,
      RiderDotTraceFiltersPanel filtersPanel,
      RiderDotTraceIcicle icicle,
      IRiderViewSettingsProvider viewSettings)
    {
      var beSnapshot = new BeSnapshot(topMethods.Data, callTree.Data, filtersPanel.Data, icicle.Data);
      
      viewSettings.ShowFlameGraph.BindToRd(lifetime, beSnapshot.ShowFlameGraph);
      viewSettings.ShowTopMethods.BindToRd(lifetime, beSnapshot.ShowTopMethods);

      Data = beSnapshot;
    }

    public BeControl Data { get; }
  }
}
