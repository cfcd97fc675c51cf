// Stand-in for JetBrains.Collections.Viewable's kind of change of a collection.
namespace JetBrains.Collections.Viewable
{
  public enum AddRemove { Add, Remove }
}
