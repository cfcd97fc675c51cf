/*
 * Exposes the number of active issues from the codebase filter service as a data provider whose
 * value is refreshed through the throttled count controller, with changes grouped over a
 * one-second span, so the indicator does not recount on each single change.
 */
using System;
using DPA.Plugin.Interfaces.Services;
using JetBrains.Application.Threading;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public class IndicatorIssuesCount
  {
    public IDataProvider<int> Count { get; }
    
    public IndicatorIssuesCount(Lifetime lifetime,
      ICodebaseFilterService codebaseFilterService, IShellLocks shellLocks)
    {
      var activeIssuesCollection = codebaseFilterService.ActiveIssues;
      Count = activeIssuesCollection.ThrottlingCountController(lifetime, shellLocks, TimeSpan.FromSeconds(1));
    }
  }
}
