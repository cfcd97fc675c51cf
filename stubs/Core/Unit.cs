// Stand-in for JetBrains.Core.Unit: the one value of signals that carry none, and the helpers for such signals.
using System;
using JetBrains.Core;
using JetBrains.Lifetimes;

namespace JetBrains.Core
{
  public readonly struct Unit : IEquatable<Unit>
  {
    public static readonly Unit Instance = default;

    public bool Equals(Unit other) => true;
    public override bool Equals(object obj) => obj is Unit;
    public override int GetHashCode() => 0;
  }
}

namespace JetBrains.Collections.Viewable
{
  public static class UnitSignalEx
  {
    public static void Fire(this ISignal<Unit> signal) => signal.Fire(Unit.Instance);
    public static void Advise(this ISource<Unit> source, Lifetime lifetime, Action handler) => source.Advise(lifetime, _ => handler());
  }
}
