/*
 * Fixed cleaner limits: containers hold up to 1000 candidates, the stack-trace factor is 2, and
 * issues are retained for 15 days.
 */
using System;
using JetBrains.Annotations;

namespace DPA.Plugin.Dal.Storage.Impl.Cleaner
{
  [UsedImplicitly]
  public class StorageCleanerConstants : IStorageCleanerConstants
  {
    public int MaxOutdatedIssuesCount { get; } = 1000;
    public int MaxActualIssuesUnderThresholdCount { get; } = 1000;
    public int StackTraceCleanFactor { get; } = 2;
    public TimeSpan OutdatedIssuesStoreTimeout { get; } = TimeSpan.FromDays(15);
  }
}
