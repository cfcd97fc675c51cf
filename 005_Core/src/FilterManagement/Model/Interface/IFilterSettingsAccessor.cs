/*
 * Holds two contracts over the coverage filters in the settings. One reads the filters, adds
 * exclude filters and signals changes. The other turns coverage nodes or manual node filters into
 * such filters, asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.Filtering;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface
{
  /// <summary>The coverage filters of the settings.</summary>
  public interface IFilterSettingsAccessor
  {
    ISimpleSignal FilterSettingsChanged { get; }
    CoverageFilterSet GetCoverageFilters();
    AttributeFilterSet GetAttributeFilters();
    void AddExcludeCoverageFilters(IEnumerable<CoverageFilter> filters);
  }

  /// <summary>Turns coverage tree nodes into exclude filters of the settings.</summary>
  public interface ICoverageFiltersAdder
  {
    Task<bool> TryAddExcludeFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds);
    Task AddCoverageFilterAsync(AppliedManualNodesFilter[] filters, bool affectResultsImmediately);
  }
}
