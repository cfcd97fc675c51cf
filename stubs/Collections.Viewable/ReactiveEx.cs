// Stand-in for JetBrains.Collections.Viewable's reactive helpers: viewing a property (each value for a lifetime that ends
// with the next value) and handling a source's first value only.
using System;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public static class ReactiveEx
  {
    public static void View<T>(this IViewableProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler)
    {
      LifetimeDefinition current = null;
      property.Advise(lifetime, value =>
      {
        current?.Terminate();
        current = lifetime.CreateNested();
        handler(current.Lifetime, value);
      });
    }

    /// <summary>Calls the handler with each value until it returns true.</summary>
    public static void AdviseUntil<T>(this ISource<T> source, Lifetime lifetime, Func<T, bool> handler)
    {
      var until = lifetime.CreateNested();
      source.Advise(until.Lifetime, value =>
      {
        if (until.IsAlive && handler(value)) until.Terminate();
      });
    }

    public static void AdviseOnce<T>(this ISource<T> source, Lifetime lifetime, Action<T> handler)
    {
      var once = lifetime.CreateNested();
      source.Advise(once.Lifetime, value =>
      {
        if (!once.IsAlive) return;
        once.Terminate();
        handler(value);
      });
    }
  }
}
