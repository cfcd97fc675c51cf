// Stand-in for the platform's rich text (JetBrains.UI.RichText) and the Rider model of it that Be controls show
// (JetBrains.Rider.Model): runs of text, each with its colours, effect and font style.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Rider.Model;

namespace JetBrains.UI.RichText
{
  public class RichText
  {
    private readonly List<RichStringModel> myParts = new List<RichStringModel>();

    public RichText() { }

    public RichText(string text) : this(text, new TextStyle(System.Drawing.FontStyle.Regular)) { }

    public RichText(string text, TextStyle style) { Append(text, style); }

    public string Text => string.Concat(myParts.Select(part => part.Text));
    public bool IsEmpty => Text.Length == 0;
    internal IEnumerable<RichStringModel> Parts => myParts;

    public RichText Append(string text) => Append(text, new TextStyle(System.Drawing.FontStyle.Regular));

    public RichText Append(string text, TextStyle style)
    {
      var color = style.ForegroundColor is System.Drawing.Color c && !c.IsEmpty ? new DualColor(new RgbaColor(c.R, c.G, c.B, c.A), new RgbaColor(c.R, c.G, c.B, c.A)) : null;
      myParts.Add(new RichStringModel(text, color, null, null, EffectStyle.None,
        (style.FontStyle & System.Drawing.FontStyle.Bold) != 0 ? FontStyle.Bold : (style.FontStyle & System.Drawing.FontStyle.Italic) != 0 ? FontStyle.Italic : FontStyle.Regular));
      return this;
    }

    public static implicit operator RichText(string text) => new RichText(text);

    public override string ToString() => Text;
  }

  public struct TextStyle
  {
    public TextStyle(System.Drawing.FontStyle fontStyle, System.Drawing.Color? foregroundColor = null)
    {
      FontStyle = fontStyle;
      ForegroundColor = foregroundColor;
    }

    public static TextStyle Default => new TextStyle(System.Drawing.FontStyle.Regular);

    public static TextStyle FromForeColor(System.Drawing.Color color) => new TextStyle(System.Drawing.FontStyle.Regular, color);

    public System.Drawing.FontStyle FontStyle { get; set; }
    public System.Drawing.Color? ForegroundColor { get; set; }
  }

  public static class RichTextEx
  {
    public static RichTextModel ToModelRichText(this RichText text) => new RichTextModel(text.Parts);
    public static RichTextModel ToModelRichText(this RichStringModel text) => new RichTextModel(new[] { text });

    /// <summary>The lines as HTML, one paragraph each (null for none).</summary>
    public static string ToHtml(this RichTextBlock block) =>
      block == null ? null : string.Concat(block.Lines.Select(line => "<p>" + System.Net.WebUtility.HtmlEncode(line.Text) + "</p>"));
  }
}

namespace JetBrains.Rider.Model
{
  public enum ColorId { Jetbrains, Label, Empty }

  public enum FontStyle { Regular, Bold, Italic, Underline, CALLTREE_REGULAR, CALLTREE_BOLD }

  public enum EffectStyle { None, Stroke, Waved, NONE = None, STROKE = Stroke }

  /// <summary>A colour: of the IDE's theme, or one for the light and one for the dark theme.</summary>
  public abstract class AbstractColor
  {
    public static implicit operator AbstractColor(ColorId id) => new ThemeColorId(id);
  }

  public sealed class ThemeColorId : AbstractColor
  {
    public ThemeColorId(ColorId id) { Id = id; }

    public ColorId Id { get; }

    public override string ToString() => Id.ToString();
  }

  public sealed class RgbaColor
  {
    public RgbaColor(int red, int green, int blue, int alpha)
    {
      Red = red;
      Green = green;
      Blue = blue;
      Alpha = alpha;
    }

    public int Red { get; }
    public int Green { get; }
    public int Blue { get; }
    public int Alpha { get; }

    public override string ToString() => $"#{Red:x2}{Green:x2}{Blue:x2}{(Alpha == 255 ? "" : Alpha.ToString("x2"))}";
  }

  public sealed class RgbColor
  {
    public RgbColor(int red, int green, int blue)
    {
      Red = red;
      Green = green;
      Blue = blue;
    }

    public int Red { get; }
    public int Green { get; }
    public int Blue { get; }
  }

  public sealed class DualColor : AbstractColor
  {
    public DualColor(RgbaColor lightColor, RgbaColor darkColor)
    {
      LightColor = lightColor;
      DarkColor = darkColor;
    }

    public RgbaColor LightColor { get; }
    public RgbaColor DarkColor { get; }

    public override string ToString() => LightColor + "/" + DarkColor;
  }

  public sealed class RichStringModel
  {
    public RichStringModel(string text, AbstractColor foreground = null, AbstractColor background = null, AbstractColor effectColor = null,
      EffectStyle effectStyle = EffectStyle.None, FontStyle fontStyle = FontStyle.Regular)
    {
      Text = text;
      Foreground = foreground;
      Background = background;
      EffectColor = effectColor;
      EffectStyle = effectStyle;
      Style = fontStyle;
    }

    public string Text { get; }
    public AbstractColor Foreground { get; }
    public AbstractColor Background { get; }
    public AbstractColor EffectColor { get; }
    public EffectStyle EffectStyle { get; }
    public FontStyle Style { get; }

    public override string ToString() =>
      Style == FontStyle.Bold || Style == FontStyle.CALLTREE_BOLD ? "*" + Text + "*" : EffectStyle == EffectStyle.Stroke ? "~" + Text + "~" : Text;
  }

  public sealed class RichTextModel
  {
    public RichTextModel(IEnumerable<RichStringModel> parts) { Parts = parts.ToList(); }

    public List<RichStringModel> Parts { get; }

    public override string ToString() => string.Concat(Parts);
  }
}

namespace JetBrains.UI.RichText
{
  /// <summary>Lines of rich text, as a tooltip shows them.</summary>
  public class RichTextBlock
  {
    private readonly List<RichText> myLines = new List<RichText>();

    public RichTextBlock() { }
    public RichTextBlock(RichText line) { Add(line); }

    public static implicit operator RichTextBlock(string text) => new RichTextBlock(new RichText(text));

    public IReadOnlyList<RichText> Lines => myLines;

    public void Add(RichText line) => myLines.Add(line);

    public override string ToString() => string.Join("\n", myLines);
  }
}
