using JetBrains.Profiler.Windows.Options;
using JetBrains.velriRo.Workspace.Contract.Filtering;

namespace JetBrains.velriRo.UnityService.Parameters
{
  /// <summary>What Rider tells the Unity coverage service in its config file (JSON): the Unity to start, where to say how
  /// to connect, and what to measure.</summary>
  public class UnityServiceConfigParameters
  {
    public string UnityPath { get; set; }
    public string UnityArgs { get; set; }
    public string ConnectionsFolderPath { get; set; }
    public CoverageFilterSet CoverageFilters { get; set; }
    public AttributeFilterSet AttributeFilters { get; set; }
    /// <summary>What the coverage core logs, if Rider sets it.</summary>
    public CoreLogMask? CoreConfiguration { get; set; }
  }
}
