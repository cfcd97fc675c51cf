// Stand-in for the platform's icons (JetBrains.UI.Icons): an icon is known by its id; the themed icon packs that the
// plug-ins name hold the ids of their icons.
namespace JetBrains.UI.Icons
{
  public sealed class IconId
  {
    public IconId(string name) { Name = name; }

    public string Name { get; }

    public override string ToString() => Name;
  }
}

namespace JetBrains.Application.UI.Icons.CommonThemedIcons
{
  public static class CommonThemedIcons
  {
    public sealed class Filter { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("Common.Filter"); }
    public sealed class Warning { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("Common.Warning"); }
    public sealed class ErrorOn { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("Common.ErrorOn"); }
    public sealed class MessageInfo { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("Common.MessageInfo"); }
  }
}

namespace JetBrains.ProjectModel.Resources
{
  public static class ProjectModelThemedIcons
  {
    public sealed class Assembly { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("ProjectModel.Assembly"); }
  }
}

namespace JetBrains.ReSharper.Psi.Resources
{
  public static class PsiSymbolsThemedIcons
  {
    public sealed class Class { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("PsiSymbols.Class"); }
    public sealed class Method { public static readonly JetBrains.UI.Icons.IconId Id = new JetBrains.UI.Icons.IconId("PsiSymbols.Method"); }
  }
}
