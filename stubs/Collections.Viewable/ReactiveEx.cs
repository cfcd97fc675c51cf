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

    /// <summary>Views the values that are not null.</summary>
    public static void ViewNotNull<T>(this IViewableProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class =>
      property.View(lifetime, (valueLifetime, value) =>
      {
        if (value != null) handler(valueLifetime, value);
      });

    /// <summary>Handles the values that are not null.</summary>
    public static void AdviseNotNull<T>(this ISource<T> source, Lifetime lifetime, Action<T> handler) where T : class =>
      source.Advise(lifetime, value =>
      {
        if (value != null) handler(value);
      });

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
