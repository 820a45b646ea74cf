/*
 * Turns an AppearanceSettings object into application-wide WPF resources. Apply parses each hex
 * string against a built-in fallback color and derives lighter and darker accent shades. It then
 * writes colors, frozen brushes, a gradient, optional drop shadows, a font family and font sizes
 * into Application.Current.Resources under fixed keys, replacing whatever those keys held before.
 * Blank or unparseable colors, non-positive sizes and missing or unreadable font files fall back
 * to defaults instead of failing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CalnoLor.Native.Services
{
    public static class AppearanceManager
    {
        public static void Apply(AppearanceSettings s)
        {
            ResourceDictionary r = Application.Current.Resources;

            // The fallback equals the AccentColorHex default in AppearanceSettings, so a blank or
            // invalid value looks like an untouched setting.
            Color accent = ParseColorOrDefault(s.AccentColorHex, Color.FromRgb(0x01, 0x78, 0xF9));
            // Lighten moves each channel toward 255 by the fraction and Darken scales it toward 0;
            // for the default accent, R 0x01 becomes 1 + 254 × 0.32 = 82, and B 0xF9 becomes 249 ×
            // 0.78 = 194.
            Color accentLight = Lighten(accent, 0.32);
            Color accentDark = Darken(accent, 0.22);

            r["BrandBlueColor"] = accent;
            r["BrandBlueLightColor"] = accentLight;
            r["BrandBlueDarkColor"] = accentDark;
            r["BrandBlueBrush"] = Frozen(new SolidColorBrush(accent));
            r["BrandBlueLightBrush"] = Frozen(new SolidColorBrush(accentLight));
            r["BrandBlueDarkBrush"] = Frozen(new SolidColorBrush(accentDark));

            // The gradient runs diagonally from the top-left to the bottom-right corner. It goes
            // from the light accent, through the plain accent at 55%, to a fixed second color that
            // no setting changes.
            var grad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            grad.GradientStops.Add(new GradientStop(accentLight, 0.0));
            grad.GradientStops.Add(new GradientStop(accent, 0.55));
            grad.GradientStops.Add(new GradientStop(ParseColorOrDefault("#FE9601", Colors.Orange), 1.0));
            r["BrandGradientBrush"] = Frozen(grad);

            r["SurfaceBgBrush"] = Frozen(new SolidColorBrush(
                ParseColorOrDefault(s.AppBackgroundColorHex, Color.FromRgb(0xF4, 0xF6, 0xFB))));
            // When the shadow is disabled the key is set to null rather than removed, so anything
            // using it gets no effect.
            r["SoftShadow"] = ! s.CardShadowEnabled ? null : new DropShadowEffect
            {
                Color = Color.FromRgb(0x1E, 0x29, 0x3B),
                Opacity = 0.10,
                BlurRadius = 18,
                ShadowDepth = 2,
                Direction = 270
            };

            r["AppFontFamily"] = LoadUiFontFamily(s.UiFontFilePath);
            // Zero or negative sizes fall back to 13. The pill size below falls back to 12.5.
            r["AppFontSizeBase"] = s.BaseFontSize <= 0 ? 13.0 : s.BaseFontSize;

            r["TextDarkBrush"] = Frozen(new SolidColorBrush(
                ParseColorOrDefault(s.AppTextColorHex, Color.FromRgb(0x1E, 0x29, 0x3B))));

            r["CategoryPillBgBrush"] = Frozen(new SolidColorBrush(
                ParseColorOrDefault(s.CategoryPillBackgroundColorHex, Color.FromRgb(0xF1, 0xF5, 0xF9))));
            r["CategoryPillTextBrush"] = Frozen(new SolidColorBrush(
                ParseColorOrDefault(s.CategoryPillTextColorHex, Color.FromRgb(0x64, 0x74, 0x8B))));
            r["CategoryPillFontSize"] = s.CategoryPillFontSize <= 0 ? 12.5 : s.CategoryPillFontSize;
            r["CategoryPillShadow"] = ! s.CategoryPillShadowEnabled ? null : new DropShadowEffect
            {
                Color = Color.FromRgb(0x1E, 0x29, 0x3B),
                Opacity = 0.18,
                BlurRadius = 8,
                ShadowDepth = 1,
                Direction = 270
            };
        }

        /// <summary>
        /// Returns the first font family found in the folder of the chosen file, not necessarily
        /// the family in that exact file. A blank path, missing file, rootless path or any load
        /// error yields the embedded packaged font.
        /// </summary>
        private static FontFamily LoadUiFontFamily(string path)
        {
            var packFallback = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Vazir");

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return packFallback;

            try
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir))
                    return packFallback;

                // The trailing separator makes the Uri name the folder itself, so GetFontFamilies
                // enumerates the fonts inside it.
                var uri = new Uri(dir.TrimEnd('\\', '/') + "\\", UriKind.Absolute);
                var families = Fonts.GetFontFamilies(uri).ToList();
                return families.Count > 0 ? families[0] : packFallback;
            }
            catch
            {
                return packFallback;
            }
        }

        /// <summary>
        /// Accepts anything ColorConverter understands, such as #RRGGBB or #AARRGGBB. Blank input
        /// or a conversion exception returns the fallback.
        /// </summary>
        private static Color ParseColorOrDefault(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return fallback;
            try
            {
                var c = ColorConverter.ConvertFromString(hex);
                return c is Color color ? color : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static Color Lighten(Color c, double amount)
        {
            // Mix reads amount when it is called, so the clamp on the next line still applies to
            // it.
            byte Mix(byte channel) => (byte)(channel + (255 - channel) * amount);
            amount = ClampUnit(amount);
            return Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B));
        }

        private static Color Darken(Color c, double amount)
        {
            byte Mix(byte channel) => (byte)(channel * (1.0 - amount));
            amount = ClampUnit(amount);
            return Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B));
        }

        private static double ClampUnit(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>
        /// Freezing makes a brush read-only and usable across threads. Anything that cannot be
        /// frozen is returned unchanged.
        /// </summary>
        private static T Frozen<T>(T freezable) where T : Freezable
        {
            if (freezable.CanFreeze)
                freezable.Freeze();
            return freezable;
        }
    }
}
