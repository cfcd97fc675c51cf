using DPA.Plugin.Implementation;
using JetBrains.Common.Util.DataPipes;

namespace DPA.Plugin.SolutionComponents;

/// <summary>The include and exclude filters of issues that the solution's settings hold.</summary>
public interface IFilterSettings
{
    IDataProvider<FilterState> Provider { get; }
    void AddExcludeFilter(IssueFilter filter);
}
