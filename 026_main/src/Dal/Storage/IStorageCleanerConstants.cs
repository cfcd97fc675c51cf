/*
 * Tuning values for storage cleaning: three integer limits or factors, plus a timeout for keeping
 * outdated issues.
 */
using System;

namespace DPA.Plugin.Dal.Storage {
  public interface IStorageCleanerConstants {
    int MaxOutdatedIssuesCount { get; }
    int MaxActualIssuesUnderThresholdCount { get; }
    int StackTraceCleanFactor { get; }
    TimeSpan OutdatedIssuesStoreTimeout { get; }
  }
}
