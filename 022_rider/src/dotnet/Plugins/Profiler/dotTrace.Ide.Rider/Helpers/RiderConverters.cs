/*
 * Converts dotTrace formatted text into Rider's rich text model. Each formatted part becomes one
 * rich string whose font style comes from its formatting flags. AppendFormattedText also gives
 * highlighted parts a waved effect and keyword or system parts a theme foreground. It appends to
 * an existing model or collection and returns it for chaining.
 */
namespace JetBrains.DotTrace.Ide.Rider.Helpers
{
  using System.Collections.Generic;
  using System.Linq;
  using DataStructures.CallTree;
  using UI.RichText;
  using JetBrains.Rider.Model;
  using JetBrains.Common.Util.FormattedText;
  using JetBrains.Common.Timeline.Framework.Interface.Theming;
  using Color = System.Drawing.Color;
  using FontStyle = JetBrains.Rider.Model.FontStyle;

  public static class RiderConverters
  {
    public static RichTextModel ToModelRichText(this NamePair methodNamePair)
    {
      return methodNamePair.HasFullName ? methodNamePair.FullName.ToModelRichText() : methodNamePair.ShortName.ToModelRichText();
    }
    public static RichTextModel ToModelRichText(this FormattedText text)
    {
      return new RichTextModel(text.Parts.Select(ToModelRichString).ToList());
    }

    public static RichStringModel ToModelRichString(this FormattedTextPart part)
    {
      return new RichStringModel(part.Text, null, null, null, 0, part.Formatting.Flags.ToFontStyle());
    }

    public static FontStyle ToFontStyle(this TextFormattingFlags formattingFlags)
    {
      // Only exactly None, Bold or Italic map to a style; any other value throws.
      switch (formattingFlags)
      {
        case TextFormattingFlags.None: return FontStyle.Regular;
        case TextFormattingFlags.Bold: return FontStyle.Bold;
        case TextFormattingFlags.Italic: return FontStyle.Italic;
      }
      throw new System.ArgumentOutOfRangeException(nameof(formattingFlags), formattingFlags, null);

    }

    public static RichTextModel AppendFormattedText(this RichTextModel richText, FormattedText formattedText, AbstractColor textForeground, EffectStyle globalEffectStyle)
    {
      AppendFormattedText(richText.Parts, formattedText, textForeground, globalEffectStyle);
      return richText;
    }

    public static ICollection<RichStringModel> AppendFormattedText(this ICollection<RichStringModel> destRichStrings, FormattedText formattedText, AbstractColor textForeground, EffectStyle globalEffectStyle)
    {
      foreach (var part in formattedText.Parts)
      {
        // A highlight's waved effect replaces the global effect style for that part only.
        var effectStyle = globalEffectStyle;
        if(part.Formatting.IsHighlighted())
          effectStyle = EffectStyle.Waved;
        
        var foreground = textForeground;
        if (part.Formatting.IsKeyword())
          foreground = TimelineThemeColor.KeywordForeground.ToDualColor();
        // This check runs after the keyword check, so a part marked as both keyword and system
        // gets the system frame color.
        if (part.Formatting.IsSystem())
          foreground = TimelineThemeColor.SystemFrameForeground.ToDualColor();

        var richStringModel = new RichStringModel(part.Text, foreground, null, null, effectStyle, part.Formatting.Flags.ToFontStyle());
        destRichStrings.Add(richStringModel);
      }
      return destRichStrings;
    }
  }
}
