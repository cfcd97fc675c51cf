/*
 * Creates three task schedulers, named Low, High and Urgent, from the shared scheduler manager.
 * All three are tied to one child lifetime of the given lifetime, so they end together with it.
 */
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Implementation
{
  [UsedImplicitly]
  public class PrioritySchedulers
  {
    public readonly ITaskScheduler Low;
    public readonly ITaskScheduler High;
    public readonly ITaskScheduler Urgent;

    public PrioritySchedulers(Lifetime lifetime, ITaskSchedulerManager manager)
    {
      var lifetimeDefinition = Lifetime.Define(lifetime, "PrioritySchedulers");
      Low = AddSchedulerWithHighestPriority(lifetimeDefinition.Lifetime, manager, "Low");
      High = AddSchedulerWithHighestPriority(lifetimeDefinition.Lifetime, manager, "High");
      Urgent = AddSchedulerWithHighestPriority(lifetimeDefinition.Lifetime, manager, "Urgent");
    }

    private static ITaskScheduler AddSchedulerWithHighestPriority(
      Lifetime lifetime,
      ITaskSchedulerManager manager,
      string moniker)
    {
      // The moniker only labels the AsyncLifetime, and no priority value is passed to the manager
      // here.
      return manager.CreateTaskScheduler(new AsyncLifetime(lifetime, moniker));
    }
  }
}
