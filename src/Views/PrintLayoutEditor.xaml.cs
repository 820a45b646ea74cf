using System;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views;

/// <summary>
/// ویرایشگرِ چیدمانِ چاپِ یک نقش (قدیم/جدید/مسترِ پرینتر): عرضِ کاغذ، حاشیه‌های مجازی، اُفست، لوگو و فونت.
/// </summary>
public partial class PrintLayoutEditor : UserControl
{
    /// <summary>حدِ منطقیِ حاشیه‌ی مجازی (میلی‌متر).</summary>
    private const double MinMarginMm = -10;
    /// <summary>
    /// Margins outside this range are clamped on save, and the clamped value is written back into
    /// the text box.
    /// </summary>
    private const double MaxMarginMm = 50;

    /// <summary>
    /// Null or blank means the control is disabled and every handler returns early.
    /// </summary>
    private string? _printerName;
    /// <summary>
    /// This is the custom font the form currently shows, which may not be saved yet. Browse and
    /// clear only change this field.
    /// </summary>
    private string? _customFontPath;
    /// <summary>
    /// This is the custom font path as last loaded or saved. Save compares it with the new path to
    /// decide whether the old copied file can be deleted.
    /// </summary>
    private string? _savedCustomFontPath;

    /// <summary>برچسبِ ثابتِ «پیش‌فرضِ برنامه» تو کمبوی فونت (بقیه نام خانواده‌ای هستند که تو ویندوز نصبه).</summary>
    private const string DefaultFontLabel = "پیش‌فرض برنامه (وزیر)";

    public PrintLayoutEditor()
    {
        InitializeComponent();
        // The default label always sits at index 0, and the installed families follow in
        // current-culture order. SetPrinter falls back to this label when a saved family name is
        // no longer installed.
        using var installed = new InstalledFontCollection();
        var items = new[] { DefaultFontLabel }
            .Concat(installed.Families.Select(f => f.Name).OrderBy(n => n, StringComparer.CurrentCulture))
            .ToList();
        FontFamilyCombo.ItemsSource = items;
    }

    public void SetPrinter(string? printerName)
    {
        _printerName = printerName;
        // The whole editor is disabled until a printer name is given. Without a printer there is
        // no layout key to load or save.
        IsEnabled = !string.IsNullOrWhiteSpace(printerName);
        PrinterNameText.Text = string.IsNullOrWhiteSpace(printerName) ? "اول از بالا یه پرینتر برای این نقش انتخاب و ذخیره کن." : "پرینتر: " + printerName;
        if (string.IsNullOrWhiteSpace(printerName)) return;

        var layout = CalnoLor.Native.App.PrintSettings.Load().GetLayoutForPrinter(printerName);
        PaperWidthBox.Text = Fmt(layout.PaperWidthMm);
        MarginLeftBox.Text = Fmt(layout.MarginLeftMm);
        MarginRightBox.Text = Fmt(layout.MarginRightMm);
        MarginTopBox.Text = Fmt(layout.MarginTopMm);
        MarginBottomBox.Text = Fmt(layout.MarginBottomMm);
        OffsetXBox.Text = Fmt(layout.ContentOffsetXMm);
        OffsetYBox.Text = Fmt(layout.ContentOffsetYMm);
        ShowLogoCheck.IsChecked = layout.ShowLogo;
        LogoPathBox.Text = layout.LogoPath ?? "";
        LogoWidthBox.Text = Fmt(layout.LogoWidthMm);
        // The name is matched exactly against the installed list. If the family was uninstalled,
        // the combo shows the default label instead of an empty selection.
        FontFamilyCombo.SelectedItem = !string.IsNullOrWhiteSpace(layout.FontFamilyName)
            ? ((FontFamilyCombo.ItemsSource as System.Collections.Generic.List<string>)?.FirstOrDefault(n => n == layout.FontFamilyName) ?? DefaultFontLabel)
            : DefaultFontLabel;
        _customFontPath = layout.FontFilePath;
        // Both fields start equal, so saving without touching the font deletes nothing.
        _savedCustomFontPath = layout.FontFilePath;
        UpdateCustomFontUi();
        FontBoldCheck.IsChecked = layout.FontBold;
        FontSizeSlider.Value = layout.FontSizeScale;
        UpdateFontSizeLabel();

        ResultText.Text = "";
    }

    /// <summary>
    /// Invariant culture is used in both directions so that the text boxes round-trip under any
    /// system locale. For example, 2.5 is always shown and parsed as "2.5", never "2,5".
    /// </summary>
    private static string Fmt(double v) => v.ToString(CultureInfo.InvariantCulture);
    private static double ParseOrDefault(string? text, double fallback) => double.TryParse(text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>حاشیه‌های مجازی: تو محدودیتِ ثابتِ <see cref="MinMarginMm"/>..<see cref="MaxMarginMm"/> کلمپ می‌شه.</summary>
    private static double ParseMarginOrDefault(string? text, double fallback) => Math.Max(MinMarginMm, Math.Min(MaxMarginMm, ParseOrDefault(text, fallback)));

    /// <summary>درصدِ کنارِ اسلایدر رو با مقدارِ فعلیِ اسلایدر به‌روز می‌کنه.</summary>
    private void UpdateFontSizeLabel()
    {
        // This can run while InitializeComponent is building the slider, before the Run exists, so
        // it must tolerate null.
        if (FontSizeValueText == null) return;
        // The slider value is a scale, so 1.05 is shown as 105%.
        FontSizeValueText.Text = Math.Round(FontSizeSlider.Value * 100).ToString(CultureInfo.InvariantCulture) + "٪";
    }

    private static string FontsFolder => Path.Combine(CalnoLor.Native.App.AppDataFolder, "fonts");

    /// <summary>متنِ وضعیتِ فونتِ سفارشی رو با وضعیتِ فعلیِ فیلد (_customFontPath) به‌روز می‌کنه.</summary>
    private void UpdateCustomFontUi()
    {
        // The custom font is loaded first because a readable custom font overrides the combo and
        // disables it. The early return keeps the combo disabled.
        var loaded = EmbeddedFonts.LoadFromFile(_customFontPath);
        if (loaded != null)
        {
            CustomFontText.Foreground = System.Windows.Media.Brushes.DarkGreen;
            CustomFontText.Text = "فونتِ سفارشی: «" + loaded.Name + "» - به‌جای فونتِ انتخاب‌شده‌ی بالا استفاده می‌شه.";
            FontFamilyCombo.IsEnabled = false;
            ClearCustomFontButton.Visibility = Visibility.Visible;
            return;
        }
        else if (!string.IsNullOrWhiteSpace(_customFontPath))
        {
            CustomFontText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            CustomFontText.Text = "فایلِ فونتِ سفارشی پیدا نشد یا معتبر نیست؛ فعلاً از فونتِ بالا استفاده می‌شه.";
            ClearCustomFontButton.Visibility = Visibility.Visible;
        }
        else
        {
            CustomFontText.Text = "";
            ClearCustomFontButton.Visibility = Visibility.Collapsed;
        }
        FontFamilyCombo.IsEnabled = true;
    }

    private void BrowseFont_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "انتخاب فایل فونت", Filter = "فایل فونت (*.ttf;*.otf)|*.ttf;*.otf" };
        if (dialog.ShowDialog() != true) return;
        // The file is checked before anything is copied, so an invalid file never reaches the
        // fonts folder.
        if (EmbeddedFonts.LoadFromFile(dialog.FileName) == null)
        {
            MessageBox.Show("این فایل یه فونتِ معتبر (TTF/OTF) نیست.", "فونت نامعتبر", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            Directory.CreateDirectory(FontsFolder);
            // Characters that are invalid in file names are replaced with "_" so the printer name
            // can be used in the file name.
            var safeName = string.Join("_", (_printerName ?? "printer").Split(Path.GetInvalidFileNameChars()));
            // Ticks make every pick a new file instead of overwriting the saved font, so the saved
            // font stays usable until Save. The old file is removed at that point.
            var dest = Path.Combine(FontsFolder, "font-" + safeName + "-" + DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(dialog.FileName).ToLowerInvariant());
            File.Copy(dialog.FileName, dest, overwrite: true);
            _customFontPath = dest;
            UpdateCustomFontUi();
            ResultText.Foreground = System.Windows.Media.Brushes.DarkSlateBlue;
            ResultText.Text = "فونت انتخاب شد - برای اعمال، «ذخیره» رو بزن.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("کپیِ فایلِ فونت ناموفق بود: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearCustomFont_Click(object sender, RoutedEventArgs e)
    {
        // This only clears the field. The file on disk is deleted at Save, and only if it is no
        // longer referenced.
        _customFontPath = null;
        UpdateCustomFontUi();
        ResultText.Foreground = System.Windows.Media.Brushes.DarkSlateBlue;
        ResultText.Text = "فونتِ سفارشی برداشته شد - برای اعمال، «ذخیره» رو بزن.";
    }

    private void FontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateFontSizeLabel();

    private void BrowseLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "انتخاب فایل لوگو", Filter = "تصویر (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var dir = Path.Combine(CalnoLor.Native.App.AppDataFolder, "logos");
            Directory.CreateDirectory(dir);
            var safeName = string.Join("_", (_printerName ?? "printer").Split(Path.GetInvalidFileNameChars()));
            // There is no timestamp here, so each printer has one logo file per extension, and a
            // new pick overwrites it.
            var dest = Path.Combine(dir, "logo-" + safeName + Path.GetExtension(dialog.FileName));
            File.Copy(dialog.FileName, dest, overwrite: true);
            LogoPathBox.Text = dest;
            ShowLogoCheck.IsChecked = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("کپیِ فایلِ لوگو ناموفق بود: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CheckHardMargin_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_printerName)) return;
        try
        {
            var pset = new System.Drawing.Printing.PrinterSettings { PrinterName = _printerName };
            if (!pset.IsValid)
            {
                ResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                ResultText.Text = "این پرینتر الان در دسترس نیست.";
                return;
            }
            var def = pset.DefaultPageSettings;
            // HardMargin values are in hundredths of an inch. For example, 16 becomes 0.16 in ×
            // 25.4 = 4.06 mm.
            var x = def.HardMarginX / 100.0 * 25.4;
            var y = def.HardMarginY / 100.0 * 25.4;
            ResultText.Foreground = System.Windows.Media.Brushes.DarkSlateBlue;
            ResultText.Text = $"درایورِ «{_printerName}» می‌گه ناحیه‌ی امنِ چپ/راستش از {x:0.0}mm و بالا/پایینش از {y:0.0}mm شروع می‌شه. "
                            + "یعنی حاشیه‌ی صفر توی تنظیماتِ بالا دقیقاً همین‌جاست؛ منفی یعنی جلوتر از این نقطه (سمتِ لبه‌ی واقعیِ کاغذ).";
        }
        catch (Exception ex)
        {
            ResultText.Foreground = System.Windows.Media.Brushes.Red;
            ResultText.Text = "خطا در خوندن اطلاعات پرینتر: " + ex.Message;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_printerName)) return;

        // The settings are reloaded fresh and only this printer's layout is changed, so other
        // printers' layouts are written back unchanged.
        var settings = CalnoLor.Native.App.PrintSettings.Load();
        var layout = settings.GetLayoutForPrinter(_printerName);
        // Paper width has a floor of 20 mm and no ceiling. Offsets and logo width below are not
        // clamped.
        layout.PaperWidthMm = Math.Max(20, ParseOrDefault(PaperWidthBox.Text, layout.PaperWidthMm));
        layout.MarginLeftMm = ParseMarginOrDefault(MarginLeftBox.Text, layout.MarginLeftMm);
        layout.MarginRightMm = ParseMarginOrDefault(MarginRightBox.Text, layout.MarginRightMm);
        layout.MarginTopMm = ParseMarginOrDefault(MarginTopBox.Text, layout.MarginTopMm);
        layout.MarginBottomMm = ParseMarginOrDefault(MarginBottomBox.Text, layout.MarginBottomMm);
        layout.ContentOffsetXMm = ParseOrDefault(OffsetXBox.Text, layout.ContentOffsetXMm);
        layout.ContentOffsetYMm = ParseOrDefault(OffsetYBox.Text, layout.ContentOffsetYMm);
        layout.ShowLogo = ShowLogoCheck.IsChecked == true;
        layout.LogoPath = string.IsNullOrWhiteSpace(LogoPathBox.Text) ? null : LogoPathBox.Text;
        layout.LogoWidthMm = ParseOrDefault(LogoWidthBox.Text, layout.LogoWidthMm);
        var selectedFont = FontFamilyCombo.SelectedItem as string;
        layout.FontFamilyName = string.IsNullOrWhiteSpace(selectedFont) || selectedFont == DefaultFontLabel ? null : selectedFont;
        // A custom path that is set but broken is still saved as it stands. UpdateCustomFontUi
        // shows the warning.
        layout.FontFilePath = string.IsNullOrWhiteSpace(_customFontPath) ? null : _customFontPath;
        layout.FontBold = FontBoldCheck.IsChecked == true;
        // This rounds to two decimals, matching the slider's 0.05 tick steps.
        layout.FontSizeScale = Math.Round(FontSizeSlider.Value, 2);
        // همون مقدارِ کلمپ‌شده‌ای که ذخیره شده رو دوباره تو فیلدها نشون می‌ده تا کاربر متوجهِ محدوده بشه.
        MarginLeftBox.Text = Fmt(layout.MarginLeftMm);
        MarginRightBox.Text = Fmt(layout.MarginRightMm);
        MarginTopBox.Text = Fmt(layout.MarginTopMm);
        MarginBottomBox.Text = Fmt(layout.MarginBottomMm);
        PaperWidthBox.Text = Fmt(layout.PaperWidthMm);

        CalnoLor.Native.App.PrintSettings.Save(settings);

        // فایلِ فونتِ سفارشیِ قبلی اگه دیگه استفاده نمی‌شه (کاربر عوض کرده/حذف زده) پاک می‌شه - فقط فایلای خودمون تو_appdata\fonts، نه هر مسیر دلخواه.
        try
        {
            // Only files directly inside our own fonts folder are deleted, so a path that points
            // elsewhere is never removed. Failures are ignored because the settings are already
            // saved.
            if (!string.IsNullOrWhiteSpace(_savedCustomFontPath) && _savedCustomFontPath != layout.FontFilePath
                && string.Equals(Path.GetDirectoryName(_savedCustomFontPath), FontsFolder, StringComparison.OrdinalIgnoreCase)
                && File.Exists(_savedCustomFontPath))
                File.Delete(_savedCustomFontPath);
        }
        catch { }
        // This line runs even if the delete failed, so later saves compare against the new path.
        _savedCustomFontPath = layout.FontFilePath;

        ResultText.Foreground = System.Windows.Media.Brushes.Green;
        ResultText.Text = "چیدمان چاپِ «" + _printerName + "» ذخیره شد.";
    }
}
