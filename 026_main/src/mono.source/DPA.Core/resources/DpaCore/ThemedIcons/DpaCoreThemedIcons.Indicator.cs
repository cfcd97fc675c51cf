/*
 * Draws each DPA icon at runtime from an SVG string rather than loading an image. Round makes a 16
 * by 16 image with a circle of radius 7 in the given fill and lays the given white mark on top.
 * Phase is Round on a grey fill, with a small white dot moved around the centre. DpaLogo and
 * DpaWarning give a colour image and reuse it for gray. Every other class serves one theme image
 * named Color and publishes an IconId made from its own type.
 */
using JetBrains.Application.Icons.CompiledIconsCs;
using JetBrains.UI.Icons;
using JetBrains.Util.Icons;

// The halves of the DPA icons that the status bar indicator and the issue list show: the logo's and the warning's
// colour images, the closure issue, and the indicator's states (success, issues found, off, and six phases of progress).
namespace DPA.Plugin.resources.DpaCore.ThemedIcons
{
    public sealed partial class DpaCoreThemedIcons
    {
        /// <summary>
        /// The mark is pasted into the SVG as is, inside the same group after the circle, so it
        /// paints over the fill. It must be valid SVG markup within the 16 by 16 viewBox.
        /// </summary>
        static TiImage Round(string fill, string mark) =>
            TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><circle cx='8' cy='8' r='7' fill='" + fill + "'/>" + mark + "</g></svg>");

        /// <summary>
        /// Puts a dot of radius 2 on a ring of radius 4 around the centre (8, 8), moving one sixth
        /// of a turn per phase. Phase 0 gives cx 12 and cy 8. Phase 1 gives cos 60° = 0.5 and sin
        /// 60° ≈ 0.866, so cx 10 and cy 11.464, written 11.5. SVG's y axis points down, so rising
        /// phases step clockwise, and the phase repeats every six. The invariant culture keeps a
        /// dot as the decimal point in any locale, and "0.#" keeps at most one decimal.
        /// </summary>
        static TiImage Phase(int phase) =>
            Round("#9AA7B0", "<circle cx='" + (8 + 4 * System.Math.Cos(phase * System.Math.PI / 3)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
                             "' cy='" + (8 + 4 * System.Math.Sin(phase * System.Math.PI / 3)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "' r='2' fill='#FFFFFF'/>");

        [CompiledIconCs]
        public sealed partial class DpaLogo
        {
            public TiImage Load_Color() => Round("#4D4D4D", "<path d='M10,10L9,10L9,5L10,5ZM8,7L7,7L7,10L8,10ZM6,8L5,8L5,10L6,10Z' fill='#FFFFFF'/>");
            /// <summary>
            /// Gray has no image of its own; it returns the colour one.
            /// </summary>
            public TiImage Load_Gray() => Load_Color();
        }

        [CompiledIconCs]
        public sealed partial class DpaWarning
        {
            public TiImage Load_Color() => Round("#F4AF3D", "<path d='M7,3L9,3L9,9L7,9ZM7,10L9,10L9,12L7,12Z' fill='#FFFFFF'/>");
            public TiImage Load_Gray() => Load_Color();
        }

        [CompiledIconCs]
        public sealed class Closure : CompiledIconCsClass
        {
            public TiImage Load_Color() => Round("#B99BF8", "<path d='M5,4L7,4L7,5L6,5L6,11L7,11L7,12L5,12ZM11,4L9,4L9,5L10,5L10,11L9,11L9,12L11,12Z' fill='#FFFFFF'/>");
            /// <summary>
            /// Only a Color theme image is listed, so there is no separate gray variant.
            /// </summary>
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.Closure));
        }

        [CompiledIconCs]
        public sealed class DpaSuccess : CompiledIconCsClass
        {
            public TiImage Load_Color() => Round("#59A869", "<path d='M4,8L7,11L12,5L11,4L7,9L5,7Z' fill='#FFFFFF'/>");
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaSuccess));
        }

        [CompiledIconCs]
        public sealed class DpaFails : CompiledIconCsClass
        {
            /// <summary>
            /// Same mark as DpaWarning, but on a red fill instead of the amber one.
            /// </summary>
            public TiImage Load_Color() => Round("#E05555", "<path d='M7,3L9,3L9,9L7,9ZM7,10L9,10L9,12L7,12Z' fill='#FFFFFF'/>");
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaFails));
        }

        [CompiledIconCs]
        public sealed class DpaOff : CompiledIconCsClass
        {
            public TiImage Load_Color() => Round("#9AA7B0", "<path d='M4,7L12,7L12,9L4,9Z' fill='#FFFFFF'/>");
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaOff));
        }

        /// <summary>
        /// The six progress icons differ only in the phase they pass, 0 to 5, so showing them in
        /// turn moves the dot round the circle.
        /// </summary>
        [CompiledIconCs]
        public sealed class DpaProgress1 : CompiledIconCsClass
        {
            public TiImage Load_Color() => Phase(0);
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaProgress1));
        }

        [CompiledIconCs]
        public sealed class DpaProgress2 : CompiledIconCsClass
        {
            public TiImage Load_Color() => Phase(1);
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaProgress2));
        }

        [CompiledIconCs]
        public sealed class DpaProgress3 : CompiledIconCsClass
        {
            public TiImage Load_Color() => Phase(2);
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaProgress3));
        }

        [CompiledIconCs]
        public sealed class DpaProgress4 : CompiledIconCsClass
        {
            public TiImage Load_Color() => Phase(3);
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaProgress4));
        }

        [CompiledIconCs]
        public sealed class DpaProgress5 : CompiledIconCsClass
        {
            public TiImage Load_Color() => Phase(4);
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaProgress5));
        }

        [CompiledIconCs]
        public sealed class DpaProgress6 : CompiledIconCsClass
        {
            public TiImage Load_Color() => Phase(5);
            public override ThemedIconThemeImage[] GetThemeImages() => new[] { new ThemedIconThemeImage("Color", Load_Color) };
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaProgress6));
        }
    }
}
