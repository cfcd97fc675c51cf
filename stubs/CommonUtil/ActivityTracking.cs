// Stand-in for the platform's anonymous usage statistics (JetBrains.Common.ActivityTracking): providers collect their
// entries, which are kept here and sent nowhere.
using System.Collections.Generic;

namespace JetBrains.Common.ActivityTracking
{
  public static class PlatformActivityTracker
  {
    public abstract class ActivityTrackingProviderBase
    {
      private readonly List<object> myEntries = new List<object>();

      protected ActivityTrackingProviderBase(string productId, string groupId) { }

      /// <summary>The entries collected in this tracking session.</summary>
      public IReadOnlyList<object> Entries => myEntries;

      protected void CollectStatistics(object entry) => myEntries.Add(entry);

      protected virtual void CleanupTrackingSession() => myEntries.Clear();
    }
  }
}
