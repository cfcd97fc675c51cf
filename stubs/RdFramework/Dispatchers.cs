// Stand-in for the platform's Rd glue (JetBrains.Platform.RdFramework): the dispatchers that run a protocol's messages
// on the main thread, and the binder that keeps a platform property and a protocol property equal both ways.
using System;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace JetBrains.Platform.RdFramework.Impl
{
  /// <summary>Runs a protocol's messages on the main thread, in the order they come.</summary>
  public class RdDispatcher : IScheduler
  {
    private readonly IShellLocks myLocks;

    public RdDispatcher(IShellLocks locks) { myLocks = locks; }

    public void Queue(Action action) => myLocks.Dispatcher.BeginInvoke("RdDispatcher", action);
  }

  /// <summary>The dispatcher of a process whose main thread only pumps messages (the main thread runs them all alike here).</summary>
  public class PriorityRdDispatcher : RdDispatcher
  {
    public PriorityRdDispatcher(IShellLocks locks) : base(locks) { }
  }
}

namespace JetBrains.Platform.RdFramework.Util
{
  /// <summary>Binds platform properties to protocol properties, on whichever thread a side changes.</summary>
  public class RdFreeThreadedBinder
  {
    private readonly Lifetime myLifetime;

    public RdFreeThreadedBinder(Lifetime lifetime, IShellLocks locks, string id) { myLifetime = lifetime; }

    /// <summary>The protocol property takes the platform property's value, and each change of either goes to the other.</summary>
    public void Bind<T>(IProperty<T> property, IViewableProperty<T> rdProperty, string id)
    {
      rdProperty.Value = property.Value;
      property.Change.Advise(myLifetime, args => rdProperty.Value = args.New);
      rdProperty.Advise(myLifetime, value =>
      {
        if (!Equals(property.Value, value)) property.Value = value;
      });
    }
  }
}
