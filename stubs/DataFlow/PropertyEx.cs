// Stand-in for the platform's property helpers of JetBrains.DataFlow: reacting to a property's value (now and after each
// change) for a lifetime per value, bindings between properties, the property that never changes, and signals that only
// their owner may fire.
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.DataFlow
{
  public static class ISignalEx
  {
    /// <summary>Fires the target each time the source fires, for the lifetime.</summary>
    public static void FlowInto<T>(Collections.Viewable.ISource<T> source, Lifetime lifetime, ISimpleSignal target) => source.Advise(lifetime, _ => target.Fire());
  }

  public static class PropertyEx
  {
    public static void Advise_HasNew<T>(this Collections.Viewable.ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime,
      Action<PropertyChangedEventArgs<T>> handler) => change.Advise(lifetime, args => { if (args.HasNew) handler(args); });

    public static void Advise_NewNotNull<T>(this Collections.Viewable.ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime,
      Action<PropertyChangedEventArgs<T>> handler) where T : class => change.Advise(lifetime, args => { if (args.New != null) handler(args); });

    public static void Advise_NoAcknowledgement<T>(this Collections.Viewable.ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime,
      Action<PropertyChangedEventArgs<T>> handler) => change.Advise(lifetime, args => { if (!args.IsAcknowledging) handler(args); });

    public static void Advise_NoAcknowledgement<T>(this Collections.Viewable.ISignal<PropertyChangedEventArgs<T>> change, Lifetime lifetime,
      Action handler) => change.Advise_NoAcknowledgement(lifetime, _ => handler());

    /// <summary>A property holding what the function makes of the source's value, kept up to date.</summary>
    public static IProperty<TResult> Select<T, TResult>(this IProperty<T> source, Lifetime lifetime, string id, Func<T, TResult> select)
    {
      var result = new Property<TResult>(lifetime, id, select(source.Value));
      source.Change.Advise(lifetime, args => result.Value = select(args.New));
      return result;
    }

    /// <summary>Fires the target each time the source fires, for the lifetime.</summary>
    public static void FlowInto<T>(this Collections.Viewable.ISource<T> source, Lifetime lifetime, Collections.Viewable.ISignal<T> target) =>
      source.Advise(lifetime, target.Fire);

    /// <summary>Fires the target each time the source fires, for the lifetime.</summary>
    public static void Advise<T>(this Collections.Viewable.ISource<T> source, Lifetime lifetime, Collections.Viewable.ISignal<T> target) =>
      source.FlowInto(lifetime, target);

    /// <summary>The property takes each value of the source, for the lifetime.</summary>
    public static void FlowInto<T>(this Collections.Viewable.ISource<T> source, Lifetime lifetime, IProperty<T> target) =>
      source.Advise(lifetime, value => target.Value = value);

    /// <summary>Fires the signal each time the source fires, for the lifetime.</summary>
    public static void FlowInto<T>(this Collections.Viewable.ISource<T> source, Lifetime lifetime, ISimpleSignal target) =>
      source.Advise(lifetime, _ => target.Fire(JetBrains.Core.Unit.Instance));

    /// <summary>Logs each firing, when tracing.</summary>
    public static void LogFirings<T>(this Collections.Viewable.ISource<T> source, Lifetime lifetime, JetBrains.Util.ILogger logger) =>
      source.Advise(lifetime, value => logger.Log(JetBrains.Diagnostics.LoggingLevel.TRACE, "Fired: " + value));

    /// <summary>Calls the handler each time the flag turns true.</summary>
    public static void Advise_RaisingFront(this Collections.Viewable.ISignal<PropertyChangedEventArgs<bool>> change, Lifetime lifetime,
      Action handler) => change.Advise(lifetime, args => { if (args.New) handler(); });

    public static void SetValue<T>(this IProperty<T> property, T value) => property.Value = value;

    /// <summary>Sets the value of a property made read-only, with its token.</summary>
    public static void SetValue<T>(this IProperty<T> property, T value, StandardPreconditions.ReadonlyToken token) => property.Value = value;

    /// <summary>The property, to be set only with the token (which the stand-in does not check).</summary>
    public static IProperty<T> EnsureReadonly<T>(this IProperty<T> property, StandardPreconditions.ReadonlyToken token) => property;

    /// <summary>Calls the handler at each firing, whatever the value.</summary>
    public static void Advise<T>(this ISignal<T> signal, Lifetime lifetime, Action handler) => signal.Advise(lifetime, _ => handler());

    /// <summary>Sets the value, and takes it back to the default when the lifetime ends (if it is still that value).</summary>
    public static void SetValue<T>(this IProperty<T> property, Lifetime lifetime, T value)
    {
      property.Value = value;
      lifetime.OnTermination(() =>
      {
        if (EqualityComparer<T>.Default.Equals(property.Value, value)) property.Value = default;
      });
    }

    /// <summary>Keeps the target's value the source's, for the lifetime (set on the thread pool, after the change).</summary>
    public static void FlowDeferredInto<T>(this IProperty<T> source, Lifetime lifetime, IProperty<T> target)
    {
      target.Value = source.Value;
      source.Change.Advise(lifetime, args => System.Threading.Tasks.Task.Run(() => { if (lifetime.IsAlive) target.Value = args.New; }));
    }

    /// <summary>Keeps the target's value the source's, for the lifetime.</summary>
    public static void FlowInto<T>(this IProperty<T> source, Lifetime lifetime, IProperty<T> target)
    {
      target.Value = source.Value;
      source.Change.Advise(lifetime, args => target.Value = args.New);
    }

    /// <summary>Keeps the (frontend's) property holding what the function makes of the source's value, for the lifetime.</summary>
    public static void FlowInto<T, TTarget>(this IProperty<T> source, Lifetime lifetime, Collections.Viewable.IViewableProperty<TTarget> target,
      Func<T, TTarget> convert)
    {
      target.Value = convert(source.Value);
      source.Change.Advise(lifetime, args => target.Value = convert(args.New));
    }
  }

  public static class ReadonlyEx
  {
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, StandardPreconditions.ReadonlyToken> ourTokens =
      new System.Runtime.CompilerServices.ConditionalWeakTable<object, StandardPreconditions.ReadonlyToken>();

    public static ISignal<T> EnsureReadonly<T>(this ISignal<T> signal, Lifetime lifetime, StandardPreconditions.ReadonlyToken token)
    {
      ourTokens.Add(signal, token);
      return signal;
    }

    public static void Fire<T>(this ISignal<T> signal, T value, StandardPreconditions.ReadonlyToken token)
    {
      if (!ourTokens.TryGetValue(signal, out var owner) || owner != token) throw new InvalidOperationException("The signal is read-only");
      signal.Fire(value);
    }
  }

  public static class SimpleSignalEx
  {
    public static void Advise(this ISimpleSignal signal, Lifetime lifetime, Action handler) => signal.Advise(lifetime, _ => handler());
    public static void Fire(this ISimpleSignal signal) => signal.Fire(JetBrains.Core.Unit.Instance);
  }

  public static class PropertyBinding
  {
    public static readonly IProperty<bool> True = new Property<bool>(Lifetime.Eternal, "PropertyBinding.True", true);

    public static IProperty<bool> CreateAnd(Lifetime lifetime, IProperty<bool> first, IProperty<bool> second)
    {
      var result = new Property<bool>(lifetime, "PropertyBinding.And", first.Value && second.Value);
      first.Change.Advise(lifetime, _ => result.Value = first.Value && second.Value);
      second.Change.Advise(lifetime, _ => result.Value = first.Value && second.Value);
      return result;
    }

    public static void CreateBidirectional<T>(Lifetime lifetime, IProperty<T> first, IProperty<T> second)
    {
      second.Value = first.Value;
      first.Change.Advise(lifetime, args => second.Value = args.New);
      second.Change.Advise(lifetime, args => first.Value = args.New);
    }

    /// <summary>Keeps the target holding what the function makes of the two sources' values, while the lifetime lasts.</summary>
    public static void Create2<T1, T2, TResult>(Lifetime lifetime, IProperty<T1> first, IProperty<T2> second, IProperty<TResult> target, Func<T1, T2, TResult> map)
    {
      target.Value = map(first.Value, second.Value);
      first.Change.Advise(lifetime, _ => target.Value = map(first.Value, second.Value));
      second.Change.Advise(lifetime, _ => target.Value = map(first.Value, second.Value));
    }

    public static IProperty<bool> CreateNot(IProperty<bool> source, Lifetime lifetime) => Create(source, lifetime, value => !value);

    public static IProperty<bool> CreateIsNotNull<T>(IProperty<T> source, Lifetime lifetime) where T : class => Create(source, lifetime, value => value != null);

    private static IProperty<TResult> Create<T, TResult>(IProperty<T> source, Lifetime lifetime, Func<T, TResult> map)
    {
      var result = new Property<TResult>(lifetime, "PropertyBinding", map(source.Value));
      source.Change.Advise(lifetime, args => result.Value = map(args.New));
      return result;
    }
  }

  /// <summary>A property that has the default value and never changes.</summary>
  public sealed class NullProperty<T> : IProperty<T>
  {
    public static readonly NullProperty<T> Instance = new NullProperty<T>();

    public string Id => "NullProperty";
    public T Value { get => default; set { } }
    public ISignal<PropertyChangedEventArgs<T>> Change { get; } = new Signal<PropertyChangedEventArgs<T>>("NullProperty.Change");
  }
}

namespace JetBrains
{
  using JetBrains.DataFlow;

  /// <summary>Seen from every JetBrains namespace, as the platform's own are.</summary>
  public static class PropertyLifetimesEx
  {
    /// <summary>Calls the handler with the current value and each new one, each for a lifetime that ends with the value.</summary>
    public static void ForEachValue<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler)
    {
      LifetimeDefinition current = null;
      void OnValue(T value)
      {
        current?.Terminate();
        if (lifetime.IsNotAlive) return;
        current = Lifetime.Define(lifetime);
        handler(current.Lifetime, value);
      }
      property.Change.Advise(lifetime, args => OnValue(args.New));
      OnValue(property.Value);
    }

    public static void ForEachValue_NotNull<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class =>
      property.ForEachValue(lifetime, (valueLifetime, value) => { if (value != null) handler(valueLifetime, value); });

    public static void WhenNotNull<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class =>
      property.ForEachValue_NotNull(lifetime, handler);

    public static void WhenTrue(this IProperty<bool> property, Lifetime lifetime, Action<Lifetime> handler) =>
      property.ForEachValue(lifetime, (valueLifetime, value) => { if (value) handler(valueLifetime); });

    /// <summary>Calls the handler for each span of time that the value meets the condition.</summary>
    public static void When<T>(this IProperty<T> property, Lifetime lifetime, Func<T, bool> condition, Action<Lifetime> handler) =>
      property.ForEachValue(lifetime, (valueLifetime, value) => { if (condition(value)) handler(valueLifetime); });

    /// <summary>Calls the handler for each span of time that the property has the value.</summary>
    public static void When<T>(this IProperty<T> property, Lifetime lifetime, T value, Action<Lifetime> handler) =>
      property.When(lifetime, current => EqualityComparer<T>.Default.Equals(current, value), handler);

    public static void WhenFalse(this IProperty<bool> property, Lifetime lifetime, Action<Lifetime> handler) =>
      property.ForEachValue(lifetime, (valueLifetime, value) => { if (!value) handler(valueLifetime); });

    /// <summary>Calls the action the first time the property is false (now, or later).</summary>
    public static void WhenFalseOnce(this IProperty<bool> property, Lifetime lifetime, Action action)
    {
      var once = Lifetime.Define(lifetime);
      property.WhenFalse(once.Lifetime, _ =>
      {
        if (once.IsAlive) action();
        once.Terminate();
      });
    }

    /// <summary>Calls the action the first time the property is true (now, or later).</summary>
    public static void WhenTrueOnce(this IProperty<bool> property, Lifetime lifetime, Action action)
    {
      var once = Lifetime.Define(lifetime);
      property.WhenTrue(once.Lifetime, _ =>
      {
        if (once.IsAlive) action();
        once.Terminate();
      });
    }
  }
}

namespace JetBrains.DataFlow.StandardPreconditions
{
  /// <summary>Proves who may fire a signal made read-only with it.</summary>
  public sealed class ReadonlyToken
  {
    public ReadonlyToken(string name) { }
  }

}
