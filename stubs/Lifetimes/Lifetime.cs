// Stand-in for JetBrains.Lifetimes: a lifetime is a scope that runs its termination actions, last added first,
// when its definition (or the parent it was defined in) is terminated; an action that throws is logged, and the others run.
using System;
using System.Collections.Generic;
using System.Threading;

namespace JetBrains.Lifetimes
{
  public readonly struct Lifetime : IEquatable<Lifetime>
  {
    private readonly LifetimeDefinition myDefinition;

    internal Lifetime(LifetimeDefinition definition) { myDefinition = definition; }

    private LifetimeDefinition Definition => myDefinition ?? LifetimeDefinition.EternalDefinition;

    public static Lifetime Eternal => LifetimeDefinition.EternalDefinition.Lifetime;
    public static Lifetime Terminated => LifetimeDefinition.TerminatedDefinition.Lifetime;

    public bool IsAlive => Definition.IsAlive;
    public bool IsNotAlive => !IsAlive;

    /// <summary>The name of the lifetime's definition.</summary>
    public string Id
    {
      get => Definition.Id;
      set => Definition.Id = value;
    }

    public static LifetimeDefinition Define(Lifetime parent, string id = null) => new LifetimeDefinition(parent, id);
    public static LifetimeDefinition Define() => new LifetimeDefinition(Eternal);
    public static LifetimeDefinition Define(string id) => new LifetimeDefinition(Eternal, id);

    /// <summary>A nested definition, given to the action (if any) as soon as it is made.</summary>
    public static LifetimeDefinition Define(Lifetime parent, string id, Action<LifetimeDefinition> atomicAction)
    {
      var definition = new LifetimeDefinition(parent, id);
      atomicAction?.Invoke(definition);
      return definition;
    }

    /// <summary>A lifetime that ends when this one or the other ends.</summary>
    public Lifetime Intersect(Lifetime other)
    {
      var definition = new LifetimeDefinition(this);
      other.OnTermination(definition.Terminate);
      return definition.Lifetime;
    }

    public LifetimeDefinition CreateNested() => new LifetimeDefinition(this);

    /// <summary>Runs the action with a lifetime that ends when it returns.</summary>
    public static void Using(Action<Lifetime> action)
    {
      using (var definition = new LifetimeDefinition()) action(definition.Lifetime);
    }

    public static T Using<T>(Func<Lifetime, T> action)
    {
      using (var definition = new LifetimeDefinition()) return action(definition.Lifetime);
    }

    public Lifetime OnTermination(Action action)
    {
      Definition.Add(action);
      return this;
    }

    public Lifetime OnTermination(IDisposable disposable) => OnTermination(disposable.Dispose);

    public void AddAction(Action action) => OnTermination(action);

    /// <summary>Runs the action if the lifetime is alive.</summary>
    public ExecuteIfAliveCookie TryExecute(Action action)
    {
      // Unlike JetBrains.Lifetimes, whose TryExecute keeps the lifetime from finishing its
      // termination until the action returns, this stub only checks once before the action runs.
      // The lifetime can therefore terminate while the action is still running.
      if (IsNotAlive) return new ExecuteIfAliveCookie(false);
      action();
      return new ExecuteIfAliveCookie(true);
    }

    /// <summary>Runs the function if the lifetime is alive.</summary>
    public LifetimeResult<T> TryExecute<T>(Func<T> action) => IsAlive ? new LifetimeResult<T>(true, action()) : default;

    /// <summary>Disposes of it when the lifetime ends.</summary>
    public void AddDispose(IDisposable disposable) => OnTermination(disposable);

    /// <summary>Canceled when the lifetime ends.</summary>
    public static implicit operator CancellationToken(Lifetime lifetime) => lifetime.Definition.CancellationToken;

    public bool Equals(Lifetime other) => Definition == other.Definition;
    public override bool Equals(object obj) => obj is Lifetime other && Equals(other);
    public override int GetHashCode() => Definition.GetHashCode();
    public override string ToString() => "Lifetime `" + Definition.Id + "`";
  }

  public class LifetimeDefinition : IDisposable
  {
    internal static readonly LifetimeDefinition EternalDefinition = new LifetimeDefinition("Eternal");
    internal static readonly LifetimeDefinition TerminatedDefinition = CreateTerminated();

    private readonly List<Action> myActions = new List<Action>();
    private bool myTerminated;

    private LifetimeDefinition(string id) { Id = id; }

    public LifetimeDefinition() : this(Lifetime.Eternal) { }

    public LifetimeDefinition(Lifetime parent, string id = null)
    {
      Id = id ?? "Anonymous";
      if (parent.IsAlive) parent.OnTermination(Terminate);
      else myTerminated = true;
    }

    private static LifetimeDefinition CreateTerminated()
    {
      var definition = new LifetimeDefinition("Terminated");
      definition.Terminate();
      return definition;
    }

    public string Id { get; set; }
    public Lifetime Lifetime => new Lifetime(this);
    public bool IsAlive { get { lock (myActions) return !myTerminated; } }
    public bool IsTerminated => !IsAlive;

    internal void Add(Action action)
    {
      lock (myActions)
      {
        if (!myTerminated)
        {
          myActions.Add(action);
          return;
        }
      }
      action();
    }

    private CancellationTokenSource myCancellation;

    internal CancellationToken CancellationToken
    {
      get
      {
        if (this == EternalDefinition) return CancellationToken.None;
        lock (myActions)
          if (myCancellation == null)
          {
            myCancellation = new CancellationTokenSource();
            if (myTerminated) myCancellation.Cancel();
            else myActions.Add(myCancellation.Cancel);
          }
        return myCancellation.Token;
      }
    }

    public void Terminate()
    {
      Action[] actions;
      lock (myActions)
      {
        if (myTerminated || this == EternalDefinition) return;
        myTerminated = true;
        actions = myActions.ToArray();
        myActions.Clear();
      }
      for (var i = actions.Length - 1; i >= 0; i--)
        try
        {
          actions[i]();
        }
        catch (Exception e)
        {
          JetBrains.Diagnostics.Log.GetLog(nameof(LifetimeDefinition)).Error(e, "A termination action failed");
        }
    }

    public void Dispose() => Terminate();
  }

}
