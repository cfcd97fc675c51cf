// Stand-in for the JetBrains.Lifetimes helpers: keeping values and resources for a lifetime, work started on it.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JetBrains.Lifetimes
{
  public class LifetimeCanceledException : OperationCanceledException
  {
    public LifetimeCanceledException(Lifetime lifetime) : base(lifetime + " is not alive") { }
  }

  /// <summary>Says whether the lifetime was alive when the guarded code began.</summary>
  public readonly struct ExecuteIfAliveCookie : IDisposable
  {
    internal ExecuteIfAliveCookie(bool succeed) { Succeed = succeed; }
    public bool Succeed { get; }
    public void Dispose() { }
  }

  /// <summary>Whether guarded code ran (the lifetime was alive), and what it gave.</summary>
  public readonly struct LifetimeResult<T>
  {
    internal LifetimeResult(bool succeed, T value)
    {
      Succeed = succeed;
      Value = value;
    }

    public bool Succeed { get; }
    public T Value { get; }
  }

  public static class LifetimeEx
  {
    public static CancellationToken ToCancellationToken(this Lifetime lifetime) => lifetime;

    /// <summary>Runs the action if the lifetime is alive.</summary>
    public static LifetimeResult<bool> TryExecute(this Lifetime lifetime, Action action, bool wrapExceptions = false)
    {
      if (lifetime.IsNotAlive) return default;
      action();
      return new LifetimeResult<bool>(true, true);
    }

    public static LifetimeResult<T> TryExecute<T>(this Lifetime lifetime, Func<T> action, bool wrapExceptions = false) =>
      lifetime.IsAlive ? new LifetimeResult<T>(true, action()) : default;

    /// <summary>If the lifetime is alive, opens now and closes when it ends.</summary>
    public static LifetimeResult<T> TryBracket<T>(this Lifetime lifetime, Func<T> opening, Action<T> closing)
    {
      if (lifetime.IsNotAlive) return default;
      var value = opening();
      lifetime.OnTermination(() => closing(value));
      return new LifetimeResult<T>(true, value);
    }

    public static LifetimeResult<bool> TryBracket(this Lifetime lifetime, Action opening, Action closing) =>
      lifetime.TryBracket(() =>
      {
        opening();
        return true;
      }, _ => closing());

    public static ExecuteIfAliveCookie UsingExecuteIfAlive(this Lifetime lifetime) => new ExecuteIfAliveCookie(lifetime.IsAlive);

    /// <summary>The task the guarded code gave; canceled when it did not run.</summary>
    public static Task<T> UnwrapTask<T>(this LifetimeResult<Task<T>> result) => result.Succeed ? result.Value : Task.FromCanceled<T>(new CancellationToken(true));

    /// <summary>Runs the opening now and the closing when the lifetime ends.</summary>
    public static void AddBracket(this Lifetime lifetime, Action opening, Action closing)
    {
      opening();
      lifetime.OnTermination(closing);
    }

    /// <summary>A lifetime nested in this one, which ends with it.</summary>
    public static Lifetime CreateSubLifetime(this Lifetime lifetime, string id) => Lifetime.Define(lifetime, id).Lifetime;

    public static LifetimeDefinition CreateSubLifetimeDefinition(this Lifetime lifetime, string id) => Lifetime.Define(lifetime, id);

    public static void ThrowIfNotAlive(this Lifetime lifetime)
    {
      if (lifetime.IsNotAlive) throw new LifetimeCanceledException(lifetime);
    }

    /// <summary>Disposes the value when the lifetime ends.</summary>
    public static T WithLifetime<T>(this T value, Lifetime lifetime) where T : IDisposable
    {
      lifetime.OnTermination(value);
      return value;
    }

    /// <summary>Holds the object strongly until the lifetime ends.</summary>
    public static void KeepAlive(this Lifetime lifetime, object value) => lifetime.OnTermination(() => GC.KeepAlive(value));

    /// <summary>Opens a value now and closes it when the lifetime ends.</summary>
    public static T Bracket<T>(this Lifetime lifetime, Func<T> opening, Action<T> closing)
    {
      lifetime.ThrowIfNotAlive();
      var value = opening();
      lifetime.OnTermination(() => closing(value));
      return value;
    }

    /// <summary>Runs the opening now and the closing when the lifetime ends.</summary>
    public static void Bracket(this Lifetime lifetime, Action opening, Action closing)
    {
      lifetime.ThrowIfNotAlive();
      opening();
      lifetime.OnTermination(closing);
    }

    public static Task StartAsync(this Lifetime lifetime, TaskScheduler scheduler, Func<Task> action)
    {
      lifetime.ThrowIfNotAlive();
      return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, scheduler).Unwrap();
    }
  }
}
