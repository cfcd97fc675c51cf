// Stand-in for the platform's bindable collections (JetBrains.Application.UI.BindableLinq): a list that tells its
// handlers each item added or removed, and an actioner that calls back for the items of such a list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Application.UI.BindableLinq.Interfaces
{
  public interface IBindableView<T> : IEnumerable<T>
  {
    event Action<T> ItemAdded;
    event Action<T> ItemRemoved;
  }

  public interface IBindableCollection<T> : IBindableView<T>, IDisposable
  {
    int Count { get; }
    void Add(T item);
    void AddRange(IEnumerable<T> items);
    bool Remove(T item);
    void RemoveRange(IEnumerable<T> items);
    /// <summary>Makes the items these, telling what goes and what comes.</summary>
    void Reset(IEnumerable<T> items);
  }
}

namespace JetBrains.Application.UI.BindableLinq.Collections
{
  using JetBrains.Application.UI.BindableLinq.Interfaces;

  public sealed class BindableCollection<T> : IBindableCollection<T>
  {
    private readonly List<T> myItems = new List<T>();

    public event Action<T> ItemAdded;
    public event Action<T> ItemRemoved;

    public int Count => myItems.Count;

    public void Add(T item)
    {
      myItems.Add(item);
      ItemAdded?.Invoke(item);
    }

    public void AddRange(IEnumerable<T> items)
    {
      foreach (var item in items.ToList()) Add(item);
    }

    public bool Remove(T item)
    {
      if (!myItems.Remove(item)) return false;
      ItemRemoved?.Invoke(item);
      return true;
    }

    public void RemoveRange(IEnumerable<T> items)
    {
      foreach (var item in items.ToList()) Remove(item);
    }

    public void Reset(IEnumerable<T> items)
    {
      var newItems = items.ToList();
      RemoveRange(myItems.Except(newItems));
      AddRange(newItems.Except(myItems));
    }

    public IEnumerator<T> GetEnumerator() => myItems.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
      ItemAdded = null;
      ItemRemoved = null;
    }
  }
}

namespace JetBrains.Application.UI.BindableLinq.Dependencies.Instances
{
  using JetBrains.Application.UI.BindableLinq.Interfaces;

  public static class ElementActioner<T>
  {
    /// <summary>Calls back for each item added to or removed from the view, until disposed.</summary>
    public static IDisposable Create(IBindableView<T> view, Action<T> onAdded, Action<T> onRemoved)
    {
      view.ItemAdded += onAdded;
      view.ItemRemoved += onRemoved;
      return new Subscription(() =>
      {
        view.ItemAdded -= onAdded;
        view.ItemRemoved -= onRemoved;
      });
    }

    private sealed class Subscription : IDisposable
    {
      private readonly Action myDispose;
      public Subscription(Action dispose) { myDispose = dispose; }
      public void Dispose() => myDispose();
    }
  }
}

namespace JetBrains.Application.UI.UIAutomation
{
  /// <summary>The base of the presenters that the frontend binds to.</summary>
  public abstract class AAutomation { }
}

namespace JetBrains.Application.UI.Utils
{
  /// <summary>Characters of a text to highlight: from the start, so many.</summary>
  public readonly struct HighlightedRange
  {
    public HighlightedRange(int start, int length)
    {
      Start = start;
      Length = length;
    }

    public int Start { get; }
    public int Length { get; }
    public int Count => Length;
  }
}

namespace JetBrains.Application.UI.PopupLayout
{
  /// <summary>Where a popup that an action opens is placed (the frontend places it).</summary>
  public class PopupWindowContextSource
  {
    public PopupWindowContextSource() { }

    public PopupWindowContextSource(System.Func<JetBrains.Lifetimes.Lifetime, PopupWindowContext> create) { }
  }

  /// <summary>Where a popup is shown.</summary>
  public class PopupWindowContext { }
}

namespace JetBrains.Application.UI.BindableLinq.DataFlow
{
  using JetBrains.Application.UI.BindableLinq.Interfaces;

  public static class BindableCollectionSignalEx
  {
    /// <summary>Fires the items each time one is added or removed, while the lifetime lasts.</summary>
    public static JetBrains.Collections.Viewable.ISignal<IEnumerable<T>> ToSignal<T>(this IBindableView<T> view, JetBrains.Lifetimes.Lifetime lifetime)
    {
      var signal = new JetBrains.Collections.Viewable.Signal<IEnumerable<T>>();
      void Fire(T _) => signal.Fire(view.ToList());
      view.ItemAdded += Fire;
      view.ItemRemoved += Fire;
      lifetime.OnTermination(() =>
      {
        view.ItemAdded -= Fire;
        view.ItemRemoved -= Fire;
      });
      return signal;
    }
  }
}
