/*
 * A matched call-tree function id, paired with the display name used for it.
 */
using JetBrains.Common.Util.Metadata;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  public class NavigationPoint
  {
    public NavigationPoint(FunctionUIDm fuid, string name)
    {
      Fuid = fuid;
      Name = name;
    }

    public FunctionUIDm Fuid { get; }

    public string Name { get; }
  }
}
