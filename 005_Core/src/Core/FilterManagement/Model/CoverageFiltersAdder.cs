/*
 * Turns coverage tree nodes into exclude filters and stores them in settings in one call. Each
 * node id is passed to the filter factory, and all the filters it returns are collected into a
 * single list. The list is then handed to the settings accessor as one batch. If no node yields a
 * filter, nothing is written and the result is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.velriRo.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.velriRo.Workspace;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Model
{
  [SnapshotClientModelComponent]
  internal class CoverageFiltersAdder : ICoverageFiltersAdder
  {
    [NotNull] private readonly IFilterSettingsAccessor myFilterSettingsAccessor;
    [NotNull] private readonly ICoverageFiltersFactory myFiltersFactory;

    public CoverageFiltersAdder(
      [NotNull] IFilterSettingsAccessor filterSettingsAccessor,
      [NotNull] ICoverageFiltersFactory filtersFactory)
    {
      // Both dependencies are required; a null argument fails at construction rather than on first
      // use.
      myFilterSettingsAccessor = filterSettingsAccessor ?? throw new ArgumentNullException(nameof(filterSettingsAccessor));
      myFiltersFactory = filtersFactory ?? throw new ArgumentNullException(nameof(filtersFactory));
    }

    public async Task<bool> TryAddExcludeFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds)
    {
      var allNewExcludeFilters = new List<CoverageFilter>();

      // Nodes are processed one at a time, each awaiting the factory before the next starts.
      foreach (CoverageNodeId nodeId in nodeIds)
      {
        // A null result from the factory is treated the same as an empty one, so that node simply
        // contributes nothing.
        var newExcludeFilters = (await myFiltersFactory.TryCreateExcludeFiltersByCoverageNode(nodeId))?.ToList();
        if (!newExcludeFilters.IsNullOrEmpty())
        {
          allNewExcludeFilters.AddRange(newExcludeFilters);
        }
      }

      // With no filters at all, the settings are left untouched and false is returned.
      if (allNewExcludeFilters.Count == 0)
      {
        return false;
      }

      // All filters go in one call, so nodes processed earlier are not written on their own.
      myFilterSettingsAccessor.AddExcludeCoverageFilters(allNewExcludeFilters.ToArray());

      return true;
    }

    public Task AddCoverageFilterAsync(AppliedManualNodesFilter[] filters, bool affectResultsImmediately)
    {
      // Node ids from every filter are flattened into one sequence. The Boolean result is not
      // surfaced, because the return type is a plain Task.
      return TryAddExcludeFiltersByCoverageNodes(filters.SelectMany(filter => filter.NodeIds));
    }
  }
}
