/*
 * Defines themed 16 by 16 icons as nested classes of DpaCoreThemedIcons, each deriving from
 * CompiledIconCsClass. Each icon class maps the theme names Color, Gray, GrayDark, RiderDark and
 * RiderLight to loader methods, and each loader turns an inline SVG string into a TiImage through
 * TiImageConverter.FromTiSvg. GetThemeImages hands out these pairs as delegates, so an image is
 * built only when a theme asks for it. A static IconId built from the class's own Type identifies
 * each icon. The icon classes share no state, and the variants of one icon differ only in which
 * SVG paths they keep and in their fill colours.
 */
using JetBrains.Application.Icons.CompiledIconsCs;
using JetBrains.Diagnostics;
using JetBrains.UI.Icons;
using JetBrains.Util.Icons;

namespace DPA.Plugin.resources.DpaCore.ThemedIcons
{
    public sealed partial class DpaCoreThemedIcons
    {
        public sealed partial class DpaWarning : CompiledIconCsClass {
            /// <summary>
            /// Dark gray variant: the same glyph path as Load_RiderDark, with one extra path in
            /// front of it. That path is a larger outline filled #242424. SVG paints paths in
            /// document order, so the outline sits underneath the #AFB1B3 glyph and gives it a dark
            /// border.
            /// </summary>
            public TiImage Load_GrayDark()
            {
                // FromTiSvg converts the string each time this method runs, and nothing here
                // stores the result, so repeated calls build a new TiImage. The viewBox 0,0,16,16
                // matches the 16 by 16 width and height, so path coordinates map one to one onto
                // the icon's units.
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M14.029244,1C14.5759369,1,15.0719193,1.22477516,15.4305429,1.59136988C15.7812974,1.94992056,16.0000497,2.44475959,16.0000497,2.9923836C16.0000497,3.35823238,15.9003018,3.71673988,15.7127733,4.0282469L15.7127733,4.0282469L9.68364718,14.0433403C9.3985142,14.51698,8.95131669,14.8252845,8.46146018,14.9445094C7.88732234,15.0842473,7.25233347,14.965407,6.74014954,14.5404524L6.74014954,14.5404524L0.287462472,4.0282469C0.00787377941,3.56381693,-0.061903846,3.02752405,0.0526553517,2.53568102C0.168345996,2.03898029,0.471299418,1.58914139,0.92972544,1.3007627C1.24285727,1.10378316,1.60341458,1,1.97099175,1L1.97099175,1L14.029244,1ZM14.029244,1' fill='#242424'/><path fill-rule='evenodd' d='M14.0291943,2C14.5653555,2,15,2.44430527,15,2.9923836C15,3.17603389,14.9501469,3.356082,14.8559891,3.51248929L8.82686291,13.5275827C8.54586222,13.9943582,7.94789754,14.1398952,7.49127142,13.8526488C7.36184317,13.7712303,7.25292159,13.6598877,7.17327344,13.5275827L1.1441473,3.51248929C0.863146612,3.04571382,1.00551915,2.43445829,1.46214528,2.14721185C1.61515172,2.05096121,1.79128495,2,1.97094204,2L14.0291943,2ZM14.0291943,2M9.08878328,9.28006406L7.46950974,9.28006406L7.46950974,10.9314524L9.08878328,10.9314524L9.08878328,9.28006406ZM9.08878328,9.28006406M9.08878328,3.4885754L7.46950974,3.4885754L7.46950974,7.9543016L9.08878328,7.9543016L9.08878328,3.4885754ZM9.08878328,3.4885754' fill='#AFB1B3'/></g></svg>");
            }
            /// <summary>
            /// Dark editor theme: the #AFB1B3 glyph alone, without the #242424 outline that
            /// Load_GrayDark paints beneath it.
            /// </summary>
            public TiImage Load_RiderDark()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M14.0291943,2C14.5653555,2,15,2.44430527,15,2.9923836C15,3.17603389,14.9501469,3.356082,14.8559891,3.51248929L8.82686291,13.5275827C8.54586222,13.9943582,7.94789754,14.1398952,7.49127142,13.8526488C7.36184317,13.7712303,7.25292159,13.6598877,7.17327344,13.5275827L1.1441473,3.51248929C0.863146612,3.04571382,1.00551915,2.43445829,1.46214528,2.14721185C1.61515172,2.05096121,1.79128495,2,1.97094204,2L14.0291943,2ZM14.0291943,2M9.08878328,9.28006406L7.46950974,9.28006406L7.46950974,10.9314524L9.08878328,10.9314524L9.08878328,9.28006406ZM9.08878328,9.28006406M9.08878328,3.4885754L7.46950974,3.4885754L7.46950974,7.9543016L9.08878328,7.9543016L9.08878328,3.4885754ZM9.08878328,3.4885754' fill='#AFB1B3'/></g></svg>");
            }
            /// <summary>
            /// Light editor theme: the path data is identical to Load_RiderDark and only the fill
            /// changes to #6E6E6E. The shape therefore stays the same in both editor themes while
            /// the contrast follows the background.
            /// </summary>
            public TiImage Load_RiderLight()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M14.0291943,2C14.5653555,2,15,2.44430527,15,2.9923836C15,3.17603389,14.9501469,3.356082,14.8559891,3.51248929L8.82686291,13.5275827C8.54586222,13.9943582,7.94789754,14.1398952,7.49127142,13.8526488C7.36184317,13.7712303,7.25292159,13.6598877,7.17327344,13.5275827L1.1441473,3.51248929C0.863146612,3.04571382,1.00551915,2.43445829,1.46214528,2.14721185C1.61515172,2.05096121,1.79128495,2,1.97094204,2L14.0291943,2ZM14.0291943,2M9.08878328,9.28006406L7.46950974,9.28006406L7.46950974,10.9314524L9.08878328,10.9314524L9.08878328,9.28006406ZM9.08878328,9.28006406M9.08878328,3.4885754L7.46950974,3.4885754L7.46950974,7.9543016L9.08878328,7.9543016L9.08878328,3.4885754ZM9.08878328,3.4885754' fill='#6E6E6E'/></g></svg>");
            }
            /// <summary>
            /// Builds the theme table for this icon. Each entry pairs a theme name with a method
            /// group, which C# turns into a delegate without calling it, so no SVG is parsed while
            /// the table is built. A loader runs only when its own theme image is requested.
            /// </summary>
            public override ThemedIconThemeImage[] GetThemeImages()
            {
                // The compiler does not check the theme name strings against the method names.
                // Keeping each string beside its matching Load_ method is up to whoever edits this
                // line. A new array and five new delegates are allocated on every call.
                return (new[]{new ThemedIconThemeImage("Color", Load_Color), new ThemedIconThemeImage("Gray", Load_Gray), new ThemedIconThemeImage("GrayDark", Load_GrayDark), new ThemedIconThemeImage("RiderDark", Load_RiderDark), new ThemedIconThemeImage("RiderLight", Load_RiderLight)});
            }
            
            
            /// <summary>
            /// The id is built from the nested type itself, so each icon class gets its own id, and
            /// renaming or moving the class changes the type it carries. The static initializer
            /// runs once, before the field is first used.
            /// </summary>
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.DpaWarning));
        }
        
        
        /// <summary>
        /// Same layout as DpaWarning: five theme loaders, a theme table and a type-based Id. Here
        /// the glyph colour is #F26522 throughout, and it stays the same in every theme.
        /// </summary>
        [CompiledIconCs]
        public sealed class Loh : CompiledIconCsClass {
            /// <summary>
            /// Color variant with two even-odd paths. The #F4F4F4 backing shape is painted first,
            /// and the #F26522 glyph is painted over it, because later SVG paths draw on top of
            /// earlier ones.
            /// </summary>
            public TiImage Load_Color()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M5.465,4.87959279L5.465,7.70638644L7.5541969,5.61718954L8.96805373,9.86075983L8.29321356,10.5356L11.1212136,10.5356L7.70721356,13.9496L2.05,13.9496L2.05,8.29217936L5.465,4.87959279ZM5.465,4.87959279M13.95,2.0506L13.95,7.70702064L10.535,11.1196072L10.535,8.29345729L8.44591093,10.3833341L7.03194627,6.13944017L7.70678644,5.4646L4.87878644,5.4646L8.29278644,2.0506L13.95,2.0506ZM13.95,2.0506' fill='#F4F4F4'/><path fill-rule='evenodd' d='M8.707,11.5356L5.879,11.5356L7.824,9.5906L7.117,7.4686L4.465,10.1206L4.465,7.2926L3.05,8.7066L3.05,12.9496L7.293,12.9496L8.707,11.5356ZM8.707,11.5356M12.95,3.0506L12.95,7.2926L11.535,8.7066L11.535,5.8786L8.883,8.5316L8.176,6.4096L10.121,4.4646L7.293,4.4646L8.707,3.0506L12.95,3.0506ZM12.95,3.0506' fill='#F26522'/></g></svg>");
            }
            /// <summary>
            /// Gray returns markup identical to Load_Color, so both themes show the orange glyph on
            /// the light backing. The two strings are separate copies, so editing one does not
            /// change the other.
            /// </summary>
            public TiImage Load_Gray()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M5.465,4.87959279L5.465,7.70638644L7.5541969,5.61718954L8.96805373,9.86075983L8.29321356,10.5356L11.1212136,10.5356L7.70721356,13.9496L2.05,13.9496L2.05,8.29217936L5.465,4.87959279ZM5.465,4.87959279M13.95,2.0506L13.95,7.70702064L10.535,11.1196072L10.535,8.29345729L8.44591093,10.3833341L7.03194627,6.13944017L7.70678644,5.4646L4.87878644,5.4646L8.29278644,2.0506L13.95,2.0506ZM13.95,2.0506' fill='#F4F4F4'/><path fill-rule='evenodd' d='M8.707,11.5356L5.879,11.5356L7.824,9.5906L7.117,7.4686L4.465,10.1206L4.465,7.2926L3.05,8.7066L3.05,12.9496L7.293,12.9496L8.707,11.5356ZM8.707,11.5356M12.95,3.0506L12.95,7.2926L11.535,8.7066L11.535,5.8786L8.883,8.5316L8.176,6.4096L10.121,4.4646L7.293,4.4646L8.707,3.0506L12.95,3.0506ZM12.95,3.0506' fill='#F26522'/></g></svg>");
            }
            /// <summary>
            /// Differs from Load_Color only in the backing path's fill: #242424 instead of #F4F4F4.
            /// This turns the border dark while the #F26522 glyph is unchanged.
            /// </summary>
            public TiImage Load_GrayDark()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M5.465,4.87959279L5.465,7.70638644L7.5541969,5.61718954L8.96805373,9.86075983L8.29321356,10.5356L11.1212136,10.5356L7.70721356,13.9496L2.05,13.9496L2.05,8.29217936L5.465,4.87959279ZM5.465,4.87959279M13.95,2.0506L13.95,7.70702064L10.535,11.1196072L10.535,8.29345729L8.44591093,10.3833341L7.03194627,6.13944017L7.70678644,5.4646L4.87878644,5.4646L8.29278644,2.0506L13.95,2.0506ZM13.95,2.0506' fill='#242424'/><path fill-rule='evenodd' d='M8.707,11.5356L5.879,11.5356L7.824,9.5906L7.117,7.4686L4.465,10.1206L4.465,7.2926L3.05,8.7066L3.05,12.9496L7.293,12.9496L8.707,11.5356ZM8.707,11.5356M12.95,3.0506L12.95,7.2926L11.535,8.7066L11.535,5.8786L8.883,8.5316L8.176,6.4096L10.121,4.4646L7.293,4.4646L8.707,3.0506L12.95,3.0506ZM12.95,3.0506' fill='#F26522'/></g></svg>");
            }
            /// <summary>
            /// Drops the backing path entirely and keeps only the #F26522 glyph, so nothing is
            /// drawn outside the glyph itself.
            /// </summary>
            public TiImage Load_RiderDark()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M8.707,11.5356L5.879,11.5356L7.824,9.5906L7.117,7.4686L4.465,10.1206L4.465,7.2926L3.05,8.7066L3.05,12.9496L7.293,12.9496L8.707,11.5356ZM8.707,11.5356M12.95,3.0506L12.95,7.2926L11.535,8.7066L11.535,5.8786L8.883,8.5316L8.176,6.4096L10.121,4.4646L7.293,4.4646L8.707,3.0506L12.95,3.0506ZM12.95,3.0506' fill='#F26522'/></g></svg>");
            }
            /// <summary>
            /// Returns exactly the same markup as Load_RiderDark, so both editor themes show the
            /// bare orange glyph with no backing shape.
            /// </summary>
            public TiImage Load_RiderLight()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M8.707,11.5356L5.879,11.5356L7.824,9.5906L7.117,7.4686L4.465,10.1206L4.465,7.2926L3.05,8.7066L3.05,12.9496L7.293,12.9496L8.707,11.5356ZM8.707,11.5356M12.95,3.0506L12.95,7.2926L11.535,8.7066L11.535,5.8786L8.883,8.5316L8.176,6.4096L10.121,4.4646L7.293,4.4646L8.707,3.0506L12.95,3.0506ZM12.95,3.0506' fill='#F26522'/></g></svg>");
            }
            /// <summary>
            /// Same five-entry table as DpaWarning's. The theme names must stay in step with this
            /// class's five Load_ methods.
            /// </summary>
            public override ThemedIconThemeImage[] GetThemeImages()
            {
                return (new[]{new ThemedIconThemeImage("Color", Load_Color), new ThemedIconThemeImage("Gray", Load_Gray), new ThemedIconThemeImage("GrayDark", Load_GrayDark), new ThemedIconThemeImage("RiderDark", Load_RiderDark), new ThemedIconThemeImage("RiderLight", Load_RiderLight)});
            }
            
            
            /// <summary>
            /// Keyed on typeof(DpaCoreThemedIcons.Loh), so this id is distinct from the ids of the
            /// sibling icon classes.
            /// </summary>
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.Loh));
        }
        
        /// <summary>
        /// Process layers three paths instead of two: a backing square, a filled rectangle inset
        /// one unit from it, and inner shapes drawn on top of that rectangle.
        /// </summary>
        [CompiledIconCs]
        public sealed class Process : CompiledIconCsClass {
            
            /// <summary>
            /// Color: a #F4F4F4 backing from 1,1 to 15,14, then a #313131 rectangle from 2,2 to
            /// 14,13, then #EBEBEB inner shapes. The inner shapes are a block from 3,5 to 13,12 and
            /// three 1 by 1 squares along the top row between y 3 and 4.
            /// </summary>
            public TiImage Load_Color()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M1,14L15,14L15,1L1,1Z' fill='#F4F4F4'/><path fill-rule='evenodd' d='M2,2L14,2L14,13L2,13Z' fill='#313131'/><path fill-rule='evenodd' d='M13,5L13,12L3,12L3,5L13,5ZM13,5M13,3L13,4L12,4L12,3L13,3ZM13,3M11,3L11,4L10,4L10,3L11,3ZM11,3M9,3L9,4L8,4L8,3L9,3ZM9,3' fill='#EBEBEB'/></g></svg>");
            }
            /// <summary>
            /// Gray repeats Load_Color's markup exactly, so the Color and Gray themes look the same
            /// for this icon.
            /// </summary>
            public TiImage Load_Gray()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M1,14L15,14L15,1L1,1Z' fill='#F4F4F4'/><path fill-rule='evenodd' d='M2,2L14,2L14,13L2,13Z' fill='#313131'/><path fill-rule='evenodd' d='M13,5L13,12L3,12L3,5L13,5ZM13,5M13,3L13,4L12,4L12,3L13,3ZM13,3M11,3L11,4L10,4L10,3L11,3ZM11,3M9,3L9,4L8,4L8,3L9,3ZM9,3' fill='#EBEBEB'/></g></svg>");
            }
            /// <summary>
            /// GrayDark inverts the palette: the backing becomes #242424, the middle rectangle
            /// #C3C3C3, and the inner shapes #242424. The middle path ends with an explicit line
            /// back to 2,2 before Z, which draws the same rectangle as the Z-only form in
            /// Load_Color.
            /// </summary>
            public TiImage Load_GrayDark()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M1,14L15,14L15,1L1,1Z' fill='#242424'/><path fill-rule='evenodd' d='M2,2L14,2L14,13L2,13L2,2ZM2,2' fill='#C3C3C3'/><path fill-rule='evenodd' d='M13,5L13,12L3,12L3,5L13,5ZM13,5M13,3L13,4L12,4L12,3L13,3ZM13,3M11,3L11,4L10,4L10,3L11,3ZM11,3M9,3L9,4L8,4L8,3L9,3ZM9,3' fill='#242424'/></g></svg>");
            }
            /// <summary>
            /// RiderDark keeps GrayDark's #C3C3C3 rectangle and #242424 inner shapes but omits the
            /// backing square. Only the area from 2,2 to 14,13 is painted.
            /// </summary>
            public TiImage Load_RiderDark()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M2,2L14,2L14,13L2,13L2,2ZM2,2' fill='#C3C3C3'/><path fill-rule='evenodd' d='M13,5L13,12L3,12L3,5L13,5ZM13,5M13,3L13,4L12,4L12,3L13,3ZM13,3M11,3L11,4L10,4L10,3L11,3ZM11,3M9,3L9,4L8,4L8,3L9,3ZM9,3' fill='#242424'/></g></svg>");
            }
            /// <summary>
            /// RiderLight keeps Load_Color's #313131 rectangle and #EBEBEB inner shapes but omits
            /// the backing square. Each Rider variant therefore reuses the fills of its matching
            /// gray theme without the border.
            /// </summary>
            public TiImage Load_RiderLight()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path fill-rule='evenodd' d='M2,2L14,2L14,13L2,13Z' fill='#313131'/><path fill-rule='evenodd' d='M13,5L13,12L3,12L3,5L13,5ZM13,5M13,3L13,4L12,4L12,3L13,3ZM13,3M11,3L11,4L10,4L10,3L11,3ZM11,3M9,3L9,4L8,4L8,3L9,3ZM9,3' fill='#EBEBEB'/></g></svg>");
            }
            /// <summary>
            /// Same five theme names paired with this class's loaders. The delegates are not
            /// invoked here.
            /// </summary>
            public override ThemedIconThemeImage[] GetThemeImages()
            {
                return (new[]{new ThemedIconThemeImage("Color", Load_Color), new ThemedIconThemeImage("Gray", Load_Gray), new ThemedIconThemeImage("GrayDark", Load_GrayDark), new ThemedIconThemeImage("RiderDark", Load_RiderDark), new ThemedIconThemeImage("RiderLight", Load_RiderLight)});
            }
            
            
            /// <summary>
            /// Keyed on typeof(DpaCoreThemedIcons.Process), so renaming the class changes the
            /// identity this field carries.
            /// </summary>
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.Process));
        }
        
        /// <summary>
        /// Soh follows Loh's pattern: a light or dark backing shape under a coloured glyph, with
        /// the glyph alone in the Rider themes. Here the glyph colour is #40B6E0.
        /// </summary>
        [CompiledIconCs]
        public sealed class Soh : CompiledIconCsClass {
            
            
            /// <summary>
            /// Unlike the other icons, these paths set no fill-rule, so SVG's default nonzero rule
            /// fills them. The backing path runs out to coordinates 0 and 16, the very edges of the
            /// viewBox, while the #40B6E0 glyph stays between 2 and 14.
            /// </summary>
            public TiImage Load_Color()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path d='M12.7198361,7.26848281L16,10.540415L13.2063862,10.540415L15.2848684,12.6448581L11.2002228,14.0093961L10.5070173,13.3002003L10.5070173,16L7.22522236,12.7496575L7.22522236,7.26848281L12.7198361,7.26848281ZM12.7198361,7.26848281M5.54191599,0L8.77477764,3.34330564L8.77477764,8.81252242L3.28016386,8.81252242L0,5.54059021L2.76350427,5.54059021L0.700007641,3.49001002L4.79184999,2.12306786L5.54191599,2.87125155L5.54191599,0ZM5.54191599,0' fill='#F4F4F4'/><path d='M7.81475129,7.81974249L3.45111492,7.81974249L2,6.36738197L4.91252144,6.36738197L2.17495712,3.63776824L4.3567753,2.90643777L6.41509434,4.96652361L6.41509434,2L7.81475129,3.45236052L7.81475129,7.81974249ZM7.81475129,7.81974249M9.63636364,14L9.63636364,11.095279L11.6432247,13.1553648L13.8250429,12.4240343L11.0874786,9.64291845L14,9.64291845L12.5488851,8.19055794L8.18524871,8.19055794L8.18524871,12.5579399L9.63636364,14ZM9.63636364,14' fill='#40B6E0'/></g></svg>");
            }
            /// <summary>
            /// Gray repeats Load_Color's markup exactly, including the #F4F4F4 backing.
            /// </summary>
            public TiImage Load_Gray()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path d='M12.7198361,7.26848281L16,10.540415L13.2063862,10.540415L15.2848684,12.6448581L11.2002228,14.0093961L10.5070173,13.3002003L10.5070173,16L7.22522236,12.7496575L7.22522236,7.26848281L12.7198361,7.26848281ZM12.7198361,7.26848281M5.54191599,0L8.77477764,3.34330564L8.77477764,8.81252242L3.28016386,8.81252242L0,5.54059021L2.76350427,5.54059021L0.700007641,3.49001002L4.79184999,2.12306786L5.54191599,2.87125155L5.54191599,0ZM5.54191599,0' fill='#F4F4F4'/><path d='M7.81475129,7.81974249L3.45111492,7.81974249L2,6.36738197L4.91252144,6.36738197L2.17495712,3.63776824L4.3567753,2.90643777L6.41509434,4.96652361L6.41509434,2L7.81475129,3.45236052L7.81475129,7.81974249ZM7.81475129,7.81974249M9.63636364,14L9.63636364,11.095279L11.6432247,13.1553648L13.8250429,12.4240343L11.0874786,9.64291845L14,9.64291845L12.5488851,8.19055794L8.18524871,8.19055794L8.18524871,12.5579399L9.63636364,14ZM9.63636364,14' fill='#40B6E0'/></g></svg>");
            }
            /// <summary>
            /// Only the backing fill changes, from #F4F4F4 to #242424. The #40B6E0 glyph path and
            /// its colour are identical to Load_Color.
            /// </summary>
            public TiImage Load_GrayDark()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path d='M12.7198361,7.26848281L16,10.540415L13.2063862,10.540415L15.2848684,12.6448581L11.2002228,14.0093961L10.5070173,13.3002003L10.5070173,16L7.22522236,12.7496575L7.22522236,7.26848281L12.7198361,7.26848281ZM12.7198361,7.26848281M5.54191599,0L8.77477764,3.34330564L8.77477764,8.81252242L3.28016386,8.81252242L0,5.54059021L2.76350427,5.54059021L0.700007641,3.49001002L4.79184999,2.12306786L5.54191599,2.87125155L5.54191599,0ZM5.54191599,0' fill='#242424'/><path d='M7.81475129,7.81974249L3.45111492,7.81974249L2,6.36738197L4.91252144,6.36738197L2.17495712,3.63776824L4.3567753,2.90643777L6.41509434,4.96652361L6.41509434,2L7.81475129,3.45236052L7.81475129,7.81974249ZM7.81475129,7.81974249M9.63636364,14L9.63636364,11.095279L11.6432247,13.1553648L13.8250429,12.4240343L11.0874786,9.64291845L14,9.64291845L12.5488851,8.19055794L8.18524871,8.19055794L8.18524871,12.5579399L9.63636364,14ZM9.63636364,14' fill='#40B6E0'/></g></svg>");
            }
            /// <summary>
            /// Keeps only the #40B6E0 glyph path, with no backing shape.
            /// </summary>
            public TiImage Load_RiderDark()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path d='M7.81475129,7.81974249L3.45111492,7.81974249L2,6.36738197L4.91252144,6.36738197L2.17495712,3.63776824L4.3567753,2.90643777L6.41509434,4.96652361L6.41509434,2L7.81475129,3.45236052L7.81475129,7.81974249ZM7.81475129,7.81974249M9.63636364,14L9.63636364,11.095279L11.6432247,13.1553648L13.8250429,12.4240343L11.0874786,9.64291845L14,9.64291845L12.5488851,8.19055794L8.18524871,8.19055794L8.18524871,12.5579399L9.63636364,14ZM9.63636364,14' fill='#40B6E0'/></g></svg>");
            }
            /// <summary>
            /// Identical to Load_RiderDark, so the glyph keeps the same blue in both editor themes.
            /// </summary>
            public TiImage Load_RiderLight()
            {
                return TiImageConverter.FromTiSvg("<svg ti:v='1' width='16' height='16' viewBox='0,0,16,16' xmlns='http://www.w3.org/2000/svg' xmlns:ti='urn:schemas-jetbrains-com:tisvg'><g><path d='M7.81475129,7.81974249L3.45111492,7.81974249L2,6.36738197L4.91252144,6.36738197L2.17495712,3.63776824L4.3567753,2.90643777L6.41509434,4.96652361L6.41509434,2L7.81475129,3.45236052L7.81475129,7.81974249ZM7.81475129,7.81974249M9.63636364,14L9.63636364,11.095279L11.6432247,13.1553648L13.8250429,12.4240343L11.0874786,9.64291845L14,9.64291845L12.5488851,8.19055794L8.18524871,8.19055794L8.18524871,12.5579399L9.63636364,14ZM9.63636364,14' fill='#40B6E0'/></g></svg>");
            }
            /// <summary>
            /// Five entries, one per theme, each pointing at the Soh loader of the same name.
            /// Building the table parses no SVG.
            /// </summary>
            public override ThemedIconThemeImage[] GetThemeImages()
            {
                return (new[]{new ThemedIconThemeImage("Color", Load_Color), new ThemedIconThemeImage("Gray", Load_Gray), new ThemedIconThemeImage("GrayDark", Load_GrayDark), new ThemedIconThemeImage("RiderDark", Load_RiderDark), new ThemedIconThemeImage("RiderLight", Load_RiderLight)});
            }
            
            
            /// <summary>
            /// Keyed on typeof(DpaCoreThemedIcons.Soh). The field initializer runs before the field
            /// is first read.
            /// </summary>
            public static IconId Id = new CompiledIconCsId(typeof(DpaCoreThemedIcons.Soh));
        }
    }
}
