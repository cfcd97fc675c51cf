// Stand-in for JetBrains.Core.Unit: the one value of a call or signal that carries nothing.
namespace JetBrains.Core
{
  public sealed class Unit
  {
    public static readonly Unit Instance = new Unit();

    private Unit() { }

    public override string ToString() => "<unit>";
  }
}
