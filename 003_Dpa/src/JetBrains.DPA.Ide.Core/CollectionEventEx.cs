/*
 * Publishes a collection's item count through a data controller, re-reading Count only when the
 * grouping event fires instead of on every add or remove. The controller starts at 0 and keeps
 * that value until the first change has been grouped and handled.
 */
using System;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Threading;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
  public static class CollectionEventEx
  {
    public static IDataController<int> ThrottlingCountController<T>(this IReadonlyCollectionEvents<T> readonlyCollectionEvents, Lifetime lifetime, IShellLocks shellLocks, TimeSpan span)
    {
      var countController = DataProviders.Create(0);
      var groupingEvent = shellLocks.CreateGroupingEvent(lifetime, "FastCountController", span,
        () => countController.Value = readonlyCollectionEvents.Count);
      // Each add or remove only signals the grouping event, so a burst of changes within the span
      // ends in a single Count read.
      readonlyCollectionEvents.AddRemove.Advise(lifetime, () => groupingEvent.FireIncomingDontProlongate());

      return countController;
    }
  }
}
