// Stand-in for JetBrains.Collections.Viewable properties: a value whose changes reach the handlers advised on it (a new
// handler gets the current value first).
using System;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public class ViewableProperty<T> : IViewableProperty<T>
  {
    private readonly Signal<T> myChange = new Signal<T>();
    private T myValue;

    public ViewableProperty(T value) { myValue = value; }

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

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      myChange.Advise(lifetime, handler);
      if (lifetime.IsAlive) handler(myValue);
    }
  }
}
