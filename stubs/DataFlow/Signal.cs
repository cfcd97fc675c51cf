// Stand-in for the platform's signals of JetBrains.DataFlow: the viewable signal, made for a lifetime and named.
using JetBrains.Lifetimes;

namespace JetBrains.DataFlow
{
  public interface ISignal<T> : Collections.Viewable.ISignal<T> { }

  public class Signal<T> : Collections.Viewable.Signal<T>, ISignal<T>
  {
    public Signal(Lifetime lifetime, string id) { }
    public Signal(string id) { }
  }
}
