// Stand-in for the platform's usage statistics (JetBrains.Application.ActivityTrackingNew): the activities tracked, counted
// per group; nothing is sent anywhere.
using System.Collections.Generic;

namespace JetBrains.Application.ActivityTrackingNew
{
  [ShellComponent]
  public class UsageStatistics
  {
    private readonly Dictionary<(string, string), int> myCounts = new Dictionary<(string, string), int>();

    public void TrackActivity(string groupId, string activityId)
    {
      lock (myCounts) myCounts[(groupId, activityId)] = GetCount(groupId, activityId) + 1;
    }

    public int GetCount(string groupId, string activityId)
    {
      lock (myCounts) return myCounts.TryGetValue((groupId, activityId), out var count) ? count : 0;
    }
  }
}
