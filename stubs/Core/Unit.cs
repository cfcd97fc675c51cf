// Stand-in for JetBrains.Core.Unit: the one value of a call or signal that carries nothing, and firing such a signal.
using JetBrains.Core;

namespace JetBrains.Core
{
  public sealed class Unit
  {
    public static readonly Unit Instance = new Unit();

    private Unit() { }

    public override string ToString() => "<unit>";
  }
}

namespace JetBrains.Collections.Viewable
{
  public static class UnitSignalEx
  {
    public static void Fire(this ISignal<Unit> signal) => signal.Fire(Unit.Instance);
  }
}
