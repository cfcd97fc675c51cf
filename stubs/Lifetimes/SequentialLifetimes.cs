// Stand-in for JetBrains.Lifetimes helpers: lifetimes one after another (a new one ends the last), and a lifetime that
// an action runs within only while it is alive.
using System;

namespace JetBrains.Lifetimes
{
  public sealed class SequentialLifetimes
  {
    private readonly Lifetime myParent;
    private LifetimeDefinition myCurrent;

    public SequentialLifetimes(Lifetime parent) { myParent = parent; }

    /// <summary>Ends the current lifetime and starts the next one.</summary>
    public Lifetime Next()
    {
      myCurrent?.Terminate();
      myCurrent = Lifetime.Define(myParent);
      return myCurrent.Lifetime;
    }

    /// <summary>Starts the next lifetime and runs the action with it.</summary>
    public void Next(Action<Lifetime> action) => action(Next());

    public void TerminateCurrent()
    {
      myCurrent?.Terminate();
      myCurrent = null;
    }
  }

  public sealed class SynchronizedLifetime
  {
    private readonly object myLock = new object();

    public SynchronizedLifetime(Lifetime lifetime) { Lifetime = lifetime; }

    public Lifetime Lifetime { get; }

    public void ExecuteIfNotTerminated(Action action)
    {
      lock (myLock)
        if (Lifetime.IsAlive) action();
    }
  }
}
