namespace CalnoLor.Native.Services;

/// <summary>
/// Per-printer receipt layout: paper width, page padding, logo, font.
/// </summary>
public class PrintLayoutSettings
{
    /// <summary>80 or 58 mm thermal paper.</summary>
    public double PaperWidthMm { get; set; } = 80;

    /// <summary>
    /// All margins are in millimetres and apply inside the paper width.
    /// </summary>
    public double MarginLeftMm { get; set; } = 2;

    public double MarginRightMm { get; set; } = 2;

    public double MarginTopMm { get; set; } = 2;

    public double MarginBottomMm { get; set; } = 2;

    public bool ShowLogo { get; set; }

    /// <summary>
    /// This is used only when ShowLogo is true.
    /// </summary>
    public string? LogoPath { get; set; }

    /// <summary>عرض لوگوی روی فاکتور، بر حسب میلی‌متر.</summary>
    public double LogoWidthMm { get; set; } = 28;

    // ── Invoice body layout & font (per printer) ─────────────────────────

    /// <summary>Horizontal shift applied to the whole receipt body, in mm (- left, + right).</summary>
    public double ContentOffsetXMm { get; set; }

    /// <summary>Vertical shift applied to the whole receipt body, in mm (- up, + down).</summary>
    public double ContentOffsetYMm { get; set; }

    /// <summary>
    /// Body text is bold by default, suited to thermal print.
    /// </summary>
    public bool FontBold { get; set; } = true;

    /// <summary>Font size multiplier, relative to the base size for the paper width.</summary>
    public double FontSizeScale { get; set; } = 1.0;

    /// <summary>
    /// This appears to act as a family name fallback when FontFilePath is empty.
    /// </summary>
    public string? FontFamilyName { get; set; }

    /// <summary>Absolute path to a chosen .ttf/.otf file, or null/empty to use the app's embedded Vazir.</summary>
    public string? FontFilePath { get; set; }
}
