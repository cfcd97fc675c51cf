/*
 * Publishes allocation total thresholds per issue type as a data provider whose value is a
 * read-only dictionary.
 */
using System.Collections.Generic;
using DPA.Plugin.Model;
using JetBrains.Common.Util.DataPipes;

namespace DPA.Plugin.Interfaces {
  public interface IPresentingRelevanceThreshold {
    IDataProvider<IReadOnlyDictionary<IssueType, long>> AllocationTotalAmountThresholds { get; }
  }
}
