/*
 * Holds the user's appearance choices that the settings store saves and loads as JSON. Each
 * initializer is the value a fresh or partially filled settings file ends up with. The boolean
 * flags without an initializer start false.
 */
namespace CalnoLor.Native.Services
{
    public class AppearanceSettings
    {
        public string AccentColorHex { get; set; } = "#0178F9";
        public string AppBackgroundColorHex { get; set; } = "#F4F6FB";
        public string CategoryPillBackgroundColorHex { get; set; } = "#F1F5F9";
        public bool CategoryPillShadowEnabled { get; set; }
        public string ProductCardBackgroundColorHex { get; set; } = "#FFFFFF";
        public string UiFontFilePath { get; set; }
        public bool ProductCardShadowEnabled { get; set; }
        public bool CardShadowEnabled { get; set; } = true;
        public double BaseFontSize { get; set; } = 13;
        public double ProductCardFontSize { get; set; } = 12;
        public string AppTextColorHex { get; set; } = "#1E293B";
        public string ProductCardTextColorHex { get; set; } = "#1E293B";
        public string CategoryPillTextColorHex { get; set; } = "#64748B";
        public double CategoryPillFontSize { get; set; } = 12;
    }
}
