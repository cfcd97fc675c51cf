// Stand-in for the platform's rich text (JetBrains.UI.RichText) and the Rider model of it that Be controls show
// (JetBrains.Rider.Model): runs of text, each with its colour and font style.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Rider.Model;

namespace JetBrains.UI.RichText
{
  public class RichText
  {
    private readonly List<RichStringModel> myParts = new List<RichStringModel>();

    public RichText(string text) : this(text, new TextStyle(System.Drawing.FontStyle.Regular)) { }

    public RichText(string text, TextStyle style) { Append(text, style); }

    public string Text => string.Concat(myParts.Select(part => part.Text));
    internal IEnumerable<RichStringModel> Parts => myParts;

    public RichText Append(string text) => Append(text, new TextStyle(System.Drawing.FontStyle.Regular));

    public RichText Append(string text, TextStyle style)
    {
      myParts.Add(new RichStringModel(text, fontStyle: (style.FontStyle & System.Drawing.FontStyle.Bold) != 0 ? FontStyle.BOLD : FontStyle.REGULAR));
      return this;
    }

    public static implicit operator RichText(string text) => new RichText(text);

    public override string ToString() => Text;
  }

  public sealed class TextStyle
  {
    public TextStyle(System.Drawing.FontStyle fontStyle) { FontStyle = fontStyle; }

    public System.Drawing.FontStyle FontStyle { get; }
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
  public enum ColorId { Jetbrains, Label }

  public enum FontStyle { REGULAR, BOLD, Underline }

  public enum EffectStyle { None }

  public sealed class RichStringModel
  {
    public RichStringModel(string text, ColorId? color, ColorId? background, ColorId? effectColor, EffectStyle effect, FontStyle fontStyle)
      : this(text, color, fontStyle) { }

    public RichStringModel(string text, ColorId? color = null, FontStyle fontStyle = FontStyle.REGULAR)
    {
      Text = text;
      Color = color;
      Style = fontStyle;
    }

    public string Text { get; }
    public ColorId? Color { get; }
    public FontStyle Style { get; }

    public override string ToString() => Style == FontStyle.BOLD ? "*" + Text + "*" : Text;
  }

  public sealed class RichTextModel
  {
    public RichTextModel(IEnumerable<RichStringModel> parts) { Parts = parts.ToList(); }

    public IReadOnlyList<RichStringModel> Parts { get; }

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
