// Stand-in for the platform's icons (JetBrains.UI.Icons): an icon is known by its id; the themed icon packs that the
// plug-ins name hold the ids of their icons; a compiled icon class gives its images (SVG) per theme.
namespace JetBrains.UI.Icons
{
  public class IconId
  {
    public IconId(string name) { Name = name; }

    public string Name { get; }

    public override string ToString() => Name;
  }

  /// <summary>An icon's image in a theme ("Color", "Gray", "GrayDark", ...), made when asked for.</summary>
  public sealed class ThemedIconThemeImage
  {
    public ThemedIconThemeImage(string theme, System.Func<JetBrains.Util.Icons.TiImage> load)
    {
      Theme = theme;
      Load = load;
    }

    public string Theme { get; }
    public System.Func<JetBrains.Util.Icons.TiImage> Load { get; }
  }
}

namespace JetBrains.Util.Icons
{
  /// <summary>An image: here the SVG it was made from.</summary>
  public sealed class TiImage
  {
    internal TiImage(string svg) { Svg = svg; }

    public string Svg { get; }
  }

  public static class TiImageConverter
  {
    public static TiImage FromTiSvg(string svg) => new TiImage(svg);
  }
}

namespace JetBrains.Application.Icons.CompiledIconsCs
{
  [System.AttributeUsage(System.AttributeTargets.Class)]
  public sealed class CompiledIconCsAttribute : System.Attribute { }

  /// <summary>A compiled icon: its images per theme.</summary>
  public abstract class CompiledIconCsClass
  {
    public abstract JetBrains.UI.Icons.ThemedIconThemeImage[] GetThemeImages();
  }

  /// <summary>The id of a compiled icon: its class's name within its pack ("DpaCoreThemedIcons.DpaOff").</summary>
  public sealed class CompiledIconCsId : JetBrains.UI.Icons.IconId
  {
    public CompiledIconCsId(System.Type iconClass) : base(iconClass.DeclaringType?.Name + "." + iconClass.Name) { IconClass = iconClass; }

    public System.Type IconClass { get; }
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
