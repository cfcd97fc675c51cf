// Stand-in for the platform's rich text (JetBrains.UI.RichText) and the Rider model of it that Be controls show
// (JetBrains.Rider.Model): runs of text, each with its colour and font style.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Rider.Model;

namespace JetBrains.UI.RichText
{
  public class RichText
  {
    public RichText(string text) { Text = text; }

    public string Text { get; }

    public static implicit operator RichText(string text) => new RichText(text);

    public override string ToString() => Text;
  }

  public static class RichTextEx
  {
    public static RichTextModel ToModelRichText(this RichText text) => new RichTextModel(new[] { new RichStringModel(text.Text) });
    public static RichTextModel ToModelRichText(this RichStringModel text) => new RichTextModel(new[] { text });
  }
}

namespace JetBrains.Rider.Model
{
  public enum ColorId { Jetbrains, Label }

  public enum FontStyle { REGULAR, BOLD }

  public sealed class RichStringModel
  {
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
