// Stand-in for dotTrace's data pipes (JetBrains.Common.Util.DataPipes): a value that tells its subscribers what it is
// and each change of it, the controllers that set it, and pipes made of them. Everything is told on the thread that
// sets the value; a controller and a combination tell one value at a time, so that the last told is the last set.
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
    void Raise();
    void Subscribe(Lifetime lifetime, Action handler);
  }

  /// <summary>The lifetime of a pipe's asynchronous work.</summary>
  public sealed class DataPipeLifetime
  {
    public DataPipeLifetime(Lifetime lifetime) { Lifetime = lifetime; }

    public Lifetime Lifetime { get; }
  }

  /// <summary>Tells asynchronous work whether it should stop (its result is no longer wanted).</summary>
  public interface IExecutionController
  {
    bool IsInterrupted { get; }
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
        var (value1, has1, value2, has2, gate) = (default(T1), false, default(T2), false, new object());
        first.Subscribe(lifetime, value =>
        {
          lock (gate)
          {
            (value1, has1) = (value, true);
            if (has2) handler(combine(value1, value2));
          }
        });
        second.Subscribe(lifetime, value =>
        {
          lock (gate)
          {
            (value2, has2) = (value, true);
            if (has1) handler(combine(value1, value2));
          }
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

    public static readonly IDataProvider<bool> False = CreateConst(false);

    public static IDataProvider<T> Null<T>() where T : class => CreateConst<T>(null);

    public static IDataProvider<T> AsDataProvider<T>(this T value) => CreateConst(value);

    public static IDataSignal CreateSignal() => new DataSignal();

    public static DataPipeLifetime CreateDataPipeLifetime(this Lifetime lifetime) => new DataPipeLifetime(lifetime);

    /// <summary>The provider's value now.</summary>
    public static T GetValue<T>(this IDataProvider<T> provider)
    {
      var value = default(T);
      Lifetime.Using(lifetime => provider.Subscribe(lifetime, current => value = current));
      return value;
    }

    /// <summary>The property's values, told to a subscriber at once and then at each change.</summary>
    public static IDataProvider<T> ToDataProvider<T>(this JetBrains.Collections.Viewable.IViewableProperty<T> property, Lifetime lifetime) =>
      new Pipe<T>((subscription, handler) => property.Advise(subscription, handler));

    /// <summary>A property holding the controller's value, which sets the controller's value when set.</summary>
    public static IProperty<T> ToPropertyTwoWay<T>(this IDataController<T> controller, Lifetime lifetime, string id)
    {
      var property = new Property<T>(lifetime, id, controller.Value);
      controller.Subscribe(lifetime, value => property.Value = value);
      property.Change.Advise(lifetime, args => controller.Value = args.New);
      return property;
    }

    /// <summary>The property takes the provider's values.</summary>
    public static void FlowIntoProperty<T>(this IDataProvider<T> provider, Lifetime lifetime, IProperty<T> property) =>
      provider.Subscribe(lifetime, value => property.Value = value);

    public static IDataProvider<(T1, T2)> Combine<T1, T2>(this IDataProvider<T1> first, IDataProvider<T2> second) => first.Combine(second, (a, b) => (a, b));

    public static void Subscribe<T1, T2>(this IDataProvider<(T1, T2)> provider, Lifetime lifetime, Action<T1, T2> handler) =>
      provider.Subscribe(lifetime, value => handler(value.Item1, value.Item2));

    public static IDataProvider<TResult> Transform<T1, T2, TResult>(this IDataProvider<(T1, T2)> provider, Func<T1, T2, TResult> transform) =>
      provider.Transform(value => transform(value.Item1, value.Item2));

    public static IDataProvider<bool> And(this IDataProvider<bool> first, IDataProvider<bool> second) => first.Combine(second, (a, b) => a && b);

    public static void Subscribe<T>(this IDataProvider<T> provider, Lifetime lifetime, Action<Lifetime, T> handler) =>
      provider.SubscribeWithLifetimeSafe(lifetime, handler);

    /// <summary>Each value with a lifetime that ends with the next value.</summary>
    public static void SubscribeWithLifetimeSafe<T>(this IDataProvider<T> provider, Lifetime lifetime, Action<Lifetime, T> handler)
    {
      LifetimeDefinition current = null;
      provider.Subscribe(lifetime, value =>
      {
        current?.Terminate();
        current = Lifetime.Define(lifetime);
        var valueLifetime = current.Lifetime;
        JetBrains.Util.Logging.Logger.Catch(() => handler(valueLifetime, value));
      });
    }

    /// <summary>The transform of each value, made with a lifetime that ends with the next value (default for a default value).</summary>
    public static IDataProvider<TResult> TransformWithLifetimeSafe<T, TResult>(this IDataProvider<T> provider, Func<Lifetime, T, TResult> transform) =>
      new Pipe<TResult>((lifetime, handler) =>
        provider.SubscribeWithLifetimeSafe(lifetime, (valueLifetime, value) => handler(value == null ? default : transform(valueLifetime, value))));

    /// <summary>The values of the providers the provider gives, each while it is the current one.</summary>
    public static IDataProvider<T> Flatten<T>(this IDataProvider<IDataProvider<T>> provider) =>
      new Pipe<T>((lifetime, handler) => provider.SubscribeWithLifetimeSafe(lifetime, (innerLifetime, inner) =>
      {
        if (inner == null) handler(default);
        else inner.Subscribe(innerLifetime, handler);
      }));

    /// <summary>The provider's values while the flag is on; none while it is off.</summary>
    public static IDataProvider<T> ControlActivation<T>(this IDataProvider<T> provider, IDataProvider<bool> active) =>
      new Pipe<T>((lifetime, handler) => active.SubscribeWithLifetimeSafe(lifetime, (activeLifetime, isActive) =>
      {
        if (isActive) provider.Subscribe(activeLifetime, handler);
      }));

    /// <summary>The value the getter reads from the owner, read again each time the owner's event (subscribed by the
    /// actions given) fires.</summary>
    public static IDataProvider<TValue> AsDataProvider<TOwner, TValue, TArgs>(this TOwner owner, Func<TOwner, TValue> getValue,
      Action<TOwner, Action<TArgs>> subscribe, Action<TOwner, Action<TArgs>> unsubscribe) =>
      new Pipe<TValue>((lifetime, handler) =>
      {
        Action<TArgs> changed = _ => handler(getValue(owner));
        subscribe(owner, changed);
        lifetime.OnTermination(() => unsubscribe(owner, changed));
        handler(getValue(owner));
      });

    /// <summary>The transform of each value, made on a thread of its own; a new value interrupts the work for the last one,
    /// whose result is then dropped.</summary>
    public static IDataProvider<TResult> TransformAsync<T, TResult>(this IDataProvider<T> provider, DataPipeLifetime pipeLifetime,
      Func<T, IExecutionController, TResult> transform) =>
      new Pipe<TResult>((lifetime, handler) => provider.SubscribeWithLifetimeSafe(lifetime, (valueLifetime, value) =>
      {
        var controller = new ExecutionController(valueLifetime);
        System.Threading.Tasks.Task.Run(() =>
        {
          var result = transform(value, controller);
          if (!controller.IsInterrupted && pipeLifetime.Lifetime.IsAlive) handler(result);
        });
      }));

    /// <summary>Subscribes the handler; an exception it throws is logged.</summary>
    public static void SubscribeSafe<T>(this IDataProvider<T> provider, Lifetime lifetime, Action<T> handler) =>
      provider.Subscribe(lifetime, value => JetBrains.Util.Logging.Logger.Catch(() => handler(value)));

    /// <summary>The platform's property (JetBrains.DataFlow), told to a subscriber at once and then at each change.</summary>
    private sealed class DataController<T> : Property<T>, IAsyncDataController<T>, IDataController<T>
    {
      private readonly Signal<T> myRaised = new Signal<T>("RaiseChanged");
      private readonly object myLock = new object();

      public DataController(T value) : base(Lifetime.Eternal, null) { Value = value; }

      public new T Value
      {
        get => base.Value;
        set { lock (myLock) base.Value = value; }
      }

      public void RaiseChanged()
      {
        lock (myLock) myRaised.Fire(Value);
      }

      public void Subscribe(Lifetime lifetime, Action<T> handler)
      {
        lock (myLock)
        {
          handler(Value);
          Change.Advise(lifetime, args => handler(args.New));
          myRaised.Advise(lifetime, handler);
        }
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

    private sealed class ExecutionController : IExecutionController
    {
      private readonly Lifetime myLifetime;

      public ExecutionController(Lifetime lifetime) { myLifetime = lifetime; }

      public bool IsInterrupted => myLifetime.IsNotAlive;
    }

    private sealed class DataSignal : IDataSignal
    {
      private readonly Signal<JetBrains.Core.Unit> mySignal = new Signal<JetBrains.Core.Unit>("DataSignal");

      public void Raise() => mySignal.Fire(JetBrains.Core.Unit.Instance);
      public void Subscribe(Lifetime lifetime, Action handler) => mySignal.Advise(lifetime, _ => handler());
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
}

namespace JetBrains.Common.Util.DataPipes
{
  /// <summary>Pipes bound into the Rd properties of the frontend's models.</summary>
  public static class FlowIntoRd
  {
    public static void BindToRd<T>(this IDataProvider<T> provider, Lifetime lifetime, JetBrains.Collections.Viewable.IViewableProperty<T> target) =>
      provider.Subscribe(lifetime, value => target.Value = value);

    /// <summary>The target takes each value, converted (by default: as it is).</summary>
    public static void BindToRd<T, TTarget>(this IDataProvider<T> provider, Lifetime lifetime,
      JetBrains.Collections.Viewable.IViewableProperty<TTarget> target, Func<T, TTarget> convert = null) =>
      provider.Subscribe(lifetime, value => target.Value = convert != null ? convert(value) : (TTarget) (object) value);

    public static void BindToRd<T, TTarget>(this IDataProvider<T> provider, Lifetime lifetime,
      JetBrains.Collections.Viewable.IViewableProperty<TTarget> target, Func<Lifetime, T, TTarget> convert) =>
      provider.SubscribeWithLifetimeSafe(lifetime, (valueLifetime, value) => target.Value = convert(valueLifetime, value));

    /// <summary>The target follows the controller's value, and a value the target gets (from the frontend) is set on the controller.</summary>
    public static void BindTwoWayRd<T>(this IDataController<T> controller, Lifetime lifetime, JetBrains.Collections.Viewable.IViewableProperty<T> target)
    {
      controller.Subscribe(lifetime, value => target.Value = value);
      target.Advise(lifetime, value =>
      {
        if (!Equals(controller.Value, value)) controller.Value = value;
      });
    }
  }

  public static class BoolEx
  {
    public static IDataProvider<bool> Or(IDataProvider<bool> first, IDataProvider<bool> second) => first.Combine(second, (a, b) => a || b);
  }
}
