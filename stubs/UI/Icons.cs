// Stand-in for the platform's icon ids (JetBrains.UI.Icons) and the ids of icons compiled into C# classes
// (JetBrains.Application.Icons.CompiledIconsCs): an icon is named by the class that holds it; nothing draws it.
using System;

namespace JetBrains.UI.Icons
{
  public abstract class IconId
  {
  }
}

namespace JetBrains.Application.Icons.CompiledIconsCs
{
  public sealed class CompiledIconCsId : JetBrains.UI.Icons.IconId
  {
    public CompiledIconCsId(Type iconClass) { IconClass = iconClass; }

    public Type IconClass { get; }

    public override bool Equals(object obj) => obj is CompiledIconCsId other && other.IconClass == IconClass;
    public override int GetHashCode() => IconClass.GetHashCode();
    public override string ToString() => IconClass.Name;
  }
}
