/*
 * Forwards each activity id the frontend sends on the model's ReportActivityId signal to the
 * statistics tracker for as long as the lifetime lasts.
 */
using System;
using DPA.Plugin.Interfaces;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public class FrontendStatisticsSubscription
  {
    public FrontendStatisticsSubscription(Lifetime lifetime, DpaModel dpaModel, IDpaStatistics statistics)
    {
      dpaModel.ReportActivityId.Advise(lifetime, (Action<string>)statistics.TrackActivity);
    }
  }
}
