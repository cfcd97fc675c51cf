// Stand-in for JetBrains.Collections.Viewable signals: Fire calls every handler advised for a lifetime still alive.
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public interface ISource<out T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
  }

  public interface ISignal<T> : ISource<T>
  {
    void Fire(T value);
  }

  /// <summary>A value whose changes are advised; a new handler gets the current value first, if there is one.</summary>
  public interface IViewableProperty<T> : ISource<T>
  {
    T Value { get; set; }
    /// <summary>The value, if one was set.</summary>
    JetBrains.Core.Maybe<T> Maybe { get; }
    /// <summary>Each new value.</summary>
    ISource<T> Change { get; }
  }

  public class Signal<T> : ISignal<T>
  {
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      if (lifetime.IsNotAlive) return;
      lock (myHandlers) myHandlers.Add(handler);
      lifetime.OnTermination(() => { lock (myHandlers) myHandlers.Remove(handler); });
    }

    public void Fire(T value)
    {
      Action<T>[] handlers;
      lock (myHandlers) handlers = myHandlers.ToArray();
      foreach (var handler in handlers) handler(value);
    }
  }
}
