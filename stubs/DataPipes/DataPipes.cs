// Stand-in for dotTrace's data pipes (JetBrains.Common.Util.DataPipes): a value that tells its subscribers what it is
// and each change of it, the controllers that set it, and pipes made of them. Everything is told on the thread that
// sets the value.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.Common.Util.DataPipes
{
  public interface IDataProvider<out T>
  {
    /// <summary>Calls the handler with the value now and with each new one while the lifetime lasts.</summary>
    void Subscribe(Lifetime lifetime, Action<T> handler);
  }

  public interface IDataController<T> : IDataProvider<T>
  {
    T Value { get; set; }
    /// <summary>Tells the subscribers the value again, changed in place.</summary>
    void RaiseChanged();
  }

  /// <summary>Tells the values of its source, which may be replaced.</summary>
  public interface IDataProxy<T> : IDataProvider<T>
  {
    IDataProvider<T> Source { set; }
  }

  /// <summary>Tells its subscribers that something changed.</summary>
  public interface IDataSignal
  {
  }

  public interface IAsyncDataProvider<out T> : IDataProvider<T>
  {
  }

  public interface IAsyncDataController<T> : IAsyncDataProvider<T>
  {
    T Value { get; set; }
  }

  /// <summary>The last value of a provider, kept while a lifetime lasts.</summary>
  public interface IDataSink<out T>
  {
    T Value { get; }
    IDataProvider<T> Provider { get; }
  }

  public sealed class DataUpdate<T>
  {
    public DataUpdate(T value) { Value = value; }
    public T Value { get; }
  }

  /// <summary>Controllers whose values change together.</summary>
  public interface IAsyncDataControllerGroup
  {
  }

  public static class DataProviders
  {
    public static IAsyncDataControllerGroup CreateAsyncGroup() => new AsyncDataControllerGroup();

    public static IDataController<T> Create<T>(T value) => new DataController<T>(value);

    public static IDataProvider<T> CreateConst<T>(T value) => new Pipe<T>((lifetime, handler) => handler(value));

    public static IDataProxy<T> CreateProxy<T>() => new Proxy<T>();

    /// <summary>The transform of each value, or the default for a default value.</summary>
    public static IDataProvider<TResult> TransformSafe<T, TResult>(this IDataProvider<T> provider, Func<T, TResult> transform) =>
      provider.Transform(value => value == null ? default : transform(value));

    public static IDataProvider<bool> Invert(this IDataProvider<bool> provider) => provider.Transform(value => !value);

    /// <summary>The values, told once the thread that set them is done; here, at once.</summary>
    public static IDataProvider<T> DeferUpdate<T>(this IDataProvider<T> provider) => provider;

    /// <summary>The values, told once they have stood for the interval; here, at once.</summary>
    public static IDataProvider<T> DeferUpdate<T>(this IDataProvider<T> provider, TimeSpan interval) => provider;

    /// <summary>The property takes each value of the provider.</summary>
    public static void FlowIntoProperty<T>(this IDataProvider<T> provider, Lifetime lifetime, IProperty<T> property) =>
      provider.Subscribe(lifetime, value => property.Value = value);

    /// <summary>The items of the collection, told anew at each change.</summary>
    public static IDataProvider<IReadOnlyCollection<T>> ToDataProvider<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime) =>
      new Pipe<IReadOnlyCollection<T>>((subscription, handler) =>
      {
        handler(collection.ToList());
        collection.AddRemove.Advise(subscription, _ => handler(collection.ToList()));
      });

    /// <summary>A property holding the provider's last value.</summary>
    public static IProperty<T> ToProperty<T>(this IDataProvider<T> provider, Lifetime lifetime, string id)
    {
      var property = new Property<T>(lifetime, id);
      provider.Subscribe(lifetime, value => property.Value = value);
      return property;
    }

    public static void BindToRd<T>(this IDataProvider<T> provider, Lifetime lifetime, JetBrains.Collections.Viewable.IViewableProperty<T> target) =>
      provider.Subscribe(lifetime, value => target.Value = value);

    /// <summary>The value (a collection changed in place), told anew at each RaiseChanged.</summary>
    public static IDataController<T> AsDataController<T>(this T value) => new DataController<T>(value);

    public static IDataProvider<TResult> Transform<T, TResult>(this IDataProvider<T> provider, Func<T, TResult> transform) =>
      new Pipe<TResult>((lifetime, handler) => provider.Subscribe(lifetime, value => handler(transform(value))));

    public static IDataProvider<T> ToDataProvider<T>(this IProperty<T> property) => new Pipe<T>((lifetime, handler) =>
    {
      handler(property.Value);
      property.Change.Advise(lifetime, args => handler(args.New));
    });

    public static IAsyncDataController<T> CreateAsync<T>(T value, IAsyncDataControllerGroup group = null) => new DataController<T>(value);

    /// <summary>The value the function makes of the two providers' values, made anew when either changes.</summary>
    public static IAsyncDataProvider<TResult> Combine<T1, T2, TResult>(this IDataProvider<T1> first, IDataProvider<T2> second, Func<T1, T2, TResult> combine) =>
      new Pipe<TResult>((lifetime, handler) =>
      {
        var (value1, has1, value2, has2) = (default(T1), false, default(T2), false);
        first.Subscribe(lifetime, value =>
        {
          (value1, has1) = (value, true);
          if (has2) handler(combine(value1, value2));
        });
        second.Subscribe(lifetime, value =>
        {
          (value2, has2) = (value, true);
          if (has1) handler(combine(value1, value2));
        });
      });

    /// <summary>The values of the provider, told on the main thread; here, on the thread that sets them.</summary>
    public static IDataProvider<T> SwitchToMainThread<T>(this IDataProvider<T> provider) => provider;

    /// <summary>The values of the provider; the action sees each update before the subscribers do.</summary>
    public static IDataProvider<T> TrackBeforeChange<T>(this IDataProvider<T> provider, Action<DataUpdate<T>> action) =>
      new Pipe<T>((lifetime, handler) => provider.Subscribe(lifetime, value =>
      {
        action(new DataUpdate<T>(value));
        handler(value);
      }));

    /// <summary>The values that pass the predicate.</summary>
    public static IDataProvider<T> Filter<T>(this IDataProvider<T> provider, Func<T, bool> predicate) =>
      new Pipe<T>((lifetime, handler) => provider.Subscribe(lifetime, value =>
      {
        if (predicate(value)) handler(value);
      }));

    public static IAsyncDataProvider<TResult> Combine<T1, T2, T3, TResult>(this IDataProvider<T1> first, IDataProvider<T2> second,
      IDataProvider<T3> third, Func<T1, T2, T3, TResult> combine) =>
      first.Combine(second, (a, b) => (a, b)).Combine(third, (ab, c) => combine(ab.a, ab.b, c));

    /// <summary>Subscribes the handler to the parts of each pair of a pair and a value.</summary>
    public static void Subscribe<T1, T2, T3>(this IDataProvider<Pair<Pair<T1, T2>, T3>> provider, Lifetime lifetime, Action<T1, T2, T3> handler) =>
      provider.Subscribe(lifetime, value => handler(value.First.First, value.First.Second, value.Second));

    public static IAsyncDataProvider<TResult> Combine<T1, T2, T3, T4, TResult>(this IDataProvider<T1> first, IDataProvider<T2> second,
      IDataProvider<T3> third, IDataProvider<T4> fourth, Func<T1, T2, T3, T4, TResult> combine) =>
      first.Combine(second, (a, b) => (a, b)).Combine(third.Combine(fourth, (c, d) => (c, d)), (ab, cd) => combine(ab.a, ab.b, cd.c, cd.d));

    /// <summary>Calls the handler once, with the first value that passes the predicate.</summary>
    public static void SubscribeFirst<T>(this IDataProvider<T> provider, Lifetime lifetime, Func<T, bool> predicate, Action<T> handler)
    {
      var subscription = Lifetime.Define(lifetime);
      provider.Subscribe(subscription.Lifetime, value =>
      {
        if (!predicate(value) || subscription.Lifetime.IsNotAlive) return;
        subscription.Terminate();
        handler(value);
      });
    }

    public static IDataSink<T> ToSink<T>(this IDataProvider<T> provider, Lifetime lifetime) => new Sink<T>(provider, lifetime);

    /// <summary>Subscribes the handler; an exception it throws is logged.</summary>
    public static void SubscribeSafe<T>(this IDataProvider<T> provider, Lifetime lifetime, Action<T> handler) =>
      provider.Subscribe(lifetime, value => JetBrains.Util.Logging.Logger.Catch(() => handler(value)));

    /// <summary>The platform's property (JetBrains.DataFlow), told to a subscriber at once and then at each change.</summary>
    private sealed class DataController<T> : Property<T>, IAsyncDataController<T>, IDataController<T>
    {
      private readonly Signal<T> myRaised = new Signal<T>("RaiseChanged");

      public DataController(T value) : base(Lifetime.Eternal, null) { Value = value; }

      public void RaiseChanged() => myRaised.Fire(Value);

      public void Subscribe(Lifetime lifetime, Action<T> handler)
      {
        handler(Value);
        Change.Advise(lifetime, args => handler(args.New));
        myRaised.Advise(lifetime, handler);
      }
    }

    private sealed class Sink<T> : IDataSink<T>
    {
      public Sink(IDataProvider<T> provider, Lifetime lifetime)
      {
        Provider = provider;
        provider.Subscribe(lifetime, value => Value = value);
      }

      public T Value { get; private set; }
      public IDataProvider<T> Provider { get; }
    }

    private sealed class Proxy<T> : IDataProxy<T>
    {
      private readonly Property<IDataProvider<T>> mySource = new Property<IDataProvider<T>>("Proxy.Source", null);

      public IDataProvider<T> Source { set => mySource.Value = value; }

      public void Subscribe(Lifetime lifetime, Action<T> handler) =>
        mySource.ForEachValue(lifetime, (sourceLifetime, source) => source?.Subscribe(sourceLifetime, handler));
    }

    private sealed class AsyncDataControllerGroup : IAsyncDataControllerGroup
    {
    }

    private sealed class Pipe<T> : IAsyncDataProvider<T>
    {
      private readonly Action<Lifetime, Action<T>> mySubscribe;

      public Pipe(Action<Lifetime, Action<T>> subscribe) { mySubscribe = subscribe; }

      public void Subscribe(Lifetime lifetime, Action<T> handler) => mySubscribe(lifetime, handler);
    }
  }

  /// <summary>Binds the frontend's properties to providers.</summary>
  public static class FlowIntoRd
  {
    /// <summary>The property takes each value of the provider.</summary>
    public static void BindToRd<T, TRd>(IDataProvider<T> provider, Lifetime lifetime, JetBrains.Collections.Viewable.IViewableProperty<TRd> target) where T : TRd =>
      provider.Subscribe(lifetime, value => target.Value = value);
  }
}
