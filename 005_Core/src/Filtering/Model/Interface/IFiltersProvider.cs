using JetBrains.velriRo.Workspace.Contract.Filtering;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Model.Interface
{
  /// <summary>The filters a coverage run is started with.</summary>
  public interface IFiltersProvider
  {
    /// <summary>
    /// Coverage filters and attribute filters are handed out as two separate sets, one per method.
    /// </summary>
    CoverageFilterSet GetCoverageFilters();
    AttributeFilterSet GetAttributeFilters();
  }

  /// <summary>The filters of covering an application (not tests).</summary>
  public interface ICoverApplicationFiltersProvider : IFiltersProvider
  {
  }
}
