using System;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.DataFlow;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Presenters.Interface
{
  /// <summary>The target frameworks the coverage tree shows, chosen among those of the snapshot.</summary>
  public interface ITargetFrameworkFilterFeaturePresenter
  {
    IProperty<string> Text { get; }
    IProperty<string> Description { get; }
    IProperty<bool> Visible { get; }
    IProperty<bool> AreAllSelected { get; }
    IBindableCollection<TargetFrameworkId> AllItems { get; }
    IBindableCollection<TargetFrameworkId> SelectedItems { get; }
  }

  /// <summary>The nodes excluded from the coverage tree by hand or by the settings' filters.</summary>
  public interface IManualFilterFeaturePresenter
  {
    bool HasNodesExcludedByFilteringSettings { get; }
    bool HasManuallyExcludedNodes { get; }
    ISimpleSignal ExcludedNodesChanged { get; }
    void ResetManuallyExcludedNodes();
  }
}
