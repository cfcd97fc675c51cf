/*
 * Supplies the thread ordering for timeline channels. It is a data provider wrapping a fixed
 * comparison that sorts threads by payload, largest first.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Components;
using JetBrains.Common.Timeline.EventLog.Interface;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.DataStructures.Snapshot;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Timeline.EventsData;
using JetBrains.DotTrace.Features.SnapshotComponents.Local.Timeline.Model;
using JetBrains.DotTrace.Features.Timeline.Threads;

namespace JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Timeline
{
  [SnapshotComponent]
  public class RiderThreadChannelsModel : IHideImplementation<ChannelsContainer>, ITimelineChannelsModel
  {
    public IDataProvider<Comparison<WithPayload<ThreadId>>> ComparisonProvider
    {
      get
      {
        // Each read of the property builds a new provider around a new delegate.
        return new Comparison<WithPayload<ThreadId>>((x, y) =>
        {
          // The arguments are swapped to sort in descending order. For payloads 5.0 as x and 2.0
          // as y the result is -1, so the 5.0 thread comes first.
          return Comparer<double>.Default.Compare(y.Payload, x.Payload);
        }).AsDataProvider();
      }
    }
  }
}
