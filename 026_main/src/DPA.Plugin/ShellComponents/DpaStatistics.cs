/*
 * Records plugin usage activities with the shell's usage statistics, always under the one fixed
 * group id.
 */
using DPA.Plugin.Interfaces;
using JetBrains.Application.ActivityTrackingNew;
using JetBrains.Diagnostics;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.ShellComponents;

[JetBrains.Application.ShellComponent]
public class DpaStatistics : IDpaStatistics
{
    public const string GroupId = "DPA Usage Statistics";

    private readonly UsageStatistics myUsageStatistics;

    public DpaStatistics(UsageStatistics usageStatistics)
    {
        myUsageStatistics = usageStatistics;
    }

    private static readonly ILogger ourLog = Logger.GetLogger<DpaStatistics>();
    public void TrackActivity(string activityId)
    {
        // Trace() yields null when trace logging is off, so the ?. skips the call and the message
        // string is never built.
        ourLog.Trace()?.Log($"DPA Usage Statistics: {activityId}");
        myUsageStatistics.TrackActivity(GroupId, activityId);
    }
}
