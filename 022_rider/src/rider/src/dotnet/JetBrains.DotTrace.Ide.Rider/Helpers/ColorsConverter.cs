/*
 * Converts WPF colors, theme colors and percentages into the light/dark RgbaColor pairs and GDI
 * colors used by the Rider model. For a theme color, ToDualColor first looks in a fixed override
 * table and otherwise converts both variants through ToRgbaColor. For a percentage, it runs the
 * value through the light and dark percent-to-color converters.
 */
using System.Collections.Generic;
using System.Drawing;
using JetBrains.Common.Timeline.Framework.Interface.Theming;
using JetBrains.Common.UI.WPF.Theming;
using JetBrains.Common.Util.Units;
using JetBrains.DotTrace.DataStructures.CallTree.TimelinePercentToColorConverterModels;
using JetBrains.Rider.Model;
using Color = System.Windows.Media.Color;
using GDIColor = System.Drawing.Color;

namespace JetBrains.DotTrace.Ide.Rider.Helpers
{
  public static class ColorsConverter
  {
    /// <summary>
    /// Keyed by theme color. Only the system frame foreground is overridden: its light variant is
    /// converted unchanged and its dark variant becomes opaque grey (125, 125, 125).
    /// </summary>
    private static readonly Dictionary<DualThemeColor, DualColor> ourRiderColorOverrides =
      new Dictionary<DualThemeColor, DualColor>
      {
        // tweaking grey for timeline
        {
          TimelineThemeColor.SystemFrameForeground, new DualColor(TimelineThemeColor.SystemFrameForeground.LightColor.ToRgbaColor(), new RgbaColor(125, 125, 125, 255))
        }
      };

    public static RgbaColor ToRgbaColor(this Color color)
    {
      return new RgbaColor(color.R, color.G, color.B, color.A);
    }

    public static RgbColor ToRgbColor(this Color color)
    {
      return new RgbColor(color.R, color.G, color.B);
    }
    
    public static DualColor ToDualColor(this DualThemeColor themeColor)
    {
      // An override replaces both variants of the theme's own colors.
      if (ourRiderColorOverrides.TryGetValue(themeColor, out var color))
        return color;

      return new DualColor(themeColor.LightColor.ToRgbaColor(), themeColor.DarkColor.ToRgbaColor());
    }

    public static DualColor ToDualColor(this Percents percents)
    {
      return new DualColor(LightColorConverter.Convert(percents.Value).ToRgbaColor(),
                           DarkColorConverter .Convert(percents.Value).ToRgbaColor());
    }

    public static GDIColor ToGDIColor(this RgbaColor argbPercent)
    {
      // FromArgb takes alpha first, and each component must fall in 0..255 after the int cast or
      // it throws.
      return GDIColor.FromArgb((int) argbPercent.Alpha, (int) argbPercent.Red, (int) argbPercent.Green, (int) argbPercent.Blue);
    }
  }
}
