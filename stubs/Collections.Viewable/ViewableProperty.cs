// Stand-in for JetBrains.Collections.Viewable properties: a value whose changes reach the handlers advised on it (a new
// handler gets the current value first), and the lifetime that lasts while a flag is true.
using System;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public class ViewableProperty<T> : IViewableProperty<T>
  {
    private readonly Signal<T> myChange = new Signal<T>();
    private T myValue;

    public ViewableProperty(T value = default) { myValue = value; }

    public T Value
    {
      get => myValue;
      set
      {
        lock (myChange)
        {
          if (Equals(myValue, value)) return;
          myValue = value;
        }
        myChange.Fire(value);
      }
    }

    /// <summary>The changes, without the current value.</summary>
    public ISource<T> Change => myChange;
    public JetBrains.Core.Maybe<T> Maybe => new JetBrains.Core.Maybe<T>(Value);

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      myChange.Advise(lifetime, handler);
      if (lifetime.IsAlive) handler(myValue);
    }
  }

  public static class ViewablePropertyEx
  {
    public static bool HasValue<T>(this IViewableProperty<T> property) => property.Maybe.HasValue;

    /// <summary>Calls the handler with each value until it returns true.</summary>
    public static void WhenTrue(this ISource<bool> source, Lifetime lifetime, Func<bool, bool> handler)
    {
      var until = lifetime.CreateNested();
      source.Advise(until.Lifetime, value =>
      {
        if (handler(value)) until.Terminate();
      });
    }

    /// <summary>Each time the flag becomes true, runs the handler with a lifetime that ends when it turns false.</summary>
    public static void WhenTrue(this IViewableProperty<bool> property, Lifetime lifetime, Action<Lifetime> handler)
    {
      LifetimeDefinition whileTrue = null;
      property.Advise(lifetime, value =>
      {
        whileTrue?.Terminate();
        whileTrue = null;
        if (!value) return;
        whileTrue = lifetime.CreateNested();
        handler(whileTrue.Lifetime);
      });
    }
  }
}
