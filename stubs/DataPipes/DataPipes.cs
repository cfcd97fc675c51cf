// Stand-in for dotTrace's data pipes (JetBrains.Common.Util.DataPipes): a value that tells its subscribers what it is
// and each change of it, the controllers that set it, and pipes made of them. Everything is told on the thread that
// sets the value.
using System;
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

  /// <summary>Controllers whose values change together.</summary>
  public sealed class AsyncDataControllerGroup
  {
  }

  public static class DataProviders
  {
    public static AsyncDataControllerGroup CreateAsyncGroup() => new AsyncDataControllerGroup();

    public static IDataController<T> Create<T>(T value) => new DataController<T>(value);

    /// <summary>The value (a collection changed in place), told anew at each RaiseChanged.</summary>
    public static IDataController<T> AsDataController<T>(this T value) => new DataController<T>(value);

    public static IDataProvider<TResult> Transform<T, TResult>(this IDataProvider<T> provider, Func<T, TResult> transform) =>
      new Pipe<TResult>((lifetime, handler) => provider.Subscribe(lifetime, value => handler(transform(value))));

    public static IDataProvider<T> ToDataProvider<T>(this IProperty<T> property) => new Pipe<T>((lifetime, handler) =>
    {
      handler(property.Value);
      property.Change.Advise(lifetime, args => handler(args.New));
    });

    public static IAsyncDataController<T> CreateAsync<T>(T value, AsyncDataControllerGroup group = null) => new DataController<T>(value);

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

    /// <summary>The values of the provider, each traced to the logger as the function presents it.</summary>
    public static IDataProvider<T> TraceUpdates<T>(this IDataProvider<T> provider, ILogger logger, string name, Func<T, string> present) =>
      new Pipe<T>((lifetime, handler) => provider.Subscribe(lifetime, value =>
      {
        logger.Trace("{0}: {1}", name, present(value));
        handler(value);
      }));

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

    private sealed class Pipe<T> : IAsyncDataProvider<T>
    {
      private readonly Action<Lifetime, Action<T>> mySubscribe;

      public Pipe(Action<Lifetime, Action<T>> subscribe) { mySubscribe = subscribe; }

      public void Subscribe(Lifetime lifetime, Action<T> handler) => mySubscribe(lifetime, handler);
    }
  }
}
