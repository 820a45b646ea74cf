using System.Collections.Generic;

namespace CalnoLor.Native.Services;

/// <summary>
/// Which Windows printer to use for each job type.
/// </summary>
public class PrinterSettings
{
    public string? CashPrinter { get; set; }

    public string? KitchenPrinter { get; set; }

    public string? ReportPrinter { get; set; }

    /// <summary>Pre-fill for orderType selector: dine-in / takeaway / delivery.</summary>
    public string DefaultOrderType { get; set; } = "dine-in";

    /// <summary>چاپ بارکد سفارش در فاکتور — پیش‌فرض روشن؛ برای خاموش کردن، <c>false</c> تنظیم کنید.</summary>
    public bool PrintBarcode { get; set; } = true;

    /// <summary>
    /// What to print at the end of every sales invoice: nothing (default), text or an image.
    /// </summary>
    public string InvoiceFooterMode { get; set; } = "none";

    /// <summary>Text content of the footer when <see cref="InvoiceFooterMode"/> is "text".</summary>
    public string? InvoiceFooterText { get; set; }

    /// <summary>Absolute path to an uploaded image, used when <see cref="InvoiceFooterMode"/> is "image".</summary>
    public string? InvoiceFooterImagePath { get; set; }

    /// <summary>Target width of the footer image on the receipt, in mm.</summary>
    public double InvoiceFooterImageWidthMm { get; set; } = 26;

    // ── Footer appearance ───────

    /// <summary>Absolute path to a chosen .ttf/.otf file, or null/empty to use the app's embedded Vazir.</summary>
    public string? InvoiceFooterFontFilePath { get; set; }

    /// <summary>Prints the footer text in bold weight. No effect on image footers.</summary>
    public bool InvoiceFooterFontBold { get; set; }

    /// <summary>Footer text size, in points (pt), independent of the invoice body's scale/selected font.</summary>
    public float InvoiceFooterFontSizePt { get; set; } = 9f;

    /// <summary>
    /// Per-printer layout (paper width, padding, logo, font) — same layout can apply
    /// to the same printer across cashier/kitchen/report if they share a name.
    /// </summary>
    public Dictionary<string, PrintLayoutSettings> LayoutByPrinter { get; set; } = new();

    /// <summary>
    /// مسیر فایل تماس‌های تلفنی ورودی.
    /// </summary>
    public string CallsFilePath { get; set; } = @"C:\msc\call.json";

    /// <summary>
    /// Returns the layout stored for <paramref name="printerName"/>, creating a
    /// default 80mm layout the first time a printer is referenced.
    /// </summary>
    public PrintLayoutSettings GetLayoutForPrinter(string? printerName)
    {
        // A null or blank printer name maps to the "" key, so all unnamed printers share one
        // layout.
        string key = string.IsNullOrWhiteSpace(printerName) ? "" : printerName!;
        if (!LayoutByPrinter.TryGetValue(key, out var layout))
        {
            layout = new PrintLayoutSettings();
            // The new layout is stored in the dictionary but not saved to disk; the caller must
            // call PrintSettingsStore.Save to keep it.
            LayoutByPrinter[key] = layout;
        }

        return layout;
    }
}
