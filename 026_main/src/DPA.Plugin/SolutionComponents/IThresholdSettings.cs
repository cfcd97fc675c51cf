using System.Collections.Generic;
using DPA.Plugin.Model;
using JetBrains.Common.Util.DataPipes;

namespace DPA.Plugin.SolutionComponents;

/// <summary>The allocation amount, per issue type, over which an issue is shown.</summary>
public interface IThresholdSettings
{
    IDataSink<IReadOnlyDictionary<IssueType, long>> Sink { get; }
    IDataProvider<IReadOnlyDictionary<IssueType, long>> DataProvider { get; }
    void SetThreshold(IssueType type, long valueInBytes);
}
