/*
 * Code-behind for a WPF settings panel that fills its controls from stored print, appearance and
 * login settings when constructed, then lets each section be edited and saved on its own. The
 * printers, default order type, barcode, invoice footer and calls-file sections each reload the
 * print settings, change only their own fields and save them back, so saving one section does not
 * undo another. Tax and SMS go through App.Api and show the values the server returns. Appearance
 * builds a whole new AppearanceSettings and applies it at once. Picked footer images and fonts are
 * copied under App.AppDataFolder, and logging out wipes local session data and shuts the
 * application down.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using Microsoft.Win32;

namespace CalnoLor.Native.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // InitializeComponent must run first because it creates every named control filled in
            // below; it can already raise Checked and ValueChanged events, whose handlers guard
            // against controls that don't exist yet.
            InitializeComponent();

            // Started without awaiting, so the constructor carries on while the printer list is
            // read on a worker thread; the combos are filled later, when that task resumes on the
            // UI thread.
            LoadPrintersAsync();

            var settings = App.PrintSettings.Load();
            // These selections are made before the combos have any items, so LoadPrintersAsync
            // assigns them again once the printer list has arrived.
            CashPrinterCombo.SelectedItem = settings.CashPrinter;
            KitchenPrinterCombo.SelectedItem = settings.KitchenPrinter;
            ReportPrinterCombo.SelectedItem = settings.ReportPrinter;

            // Maps the stored string to a list position: "takeaway" gives 1, "delivery" gives 2,
            // and "dine-in", null or any unknown value gives 0. SaveDefaultOrderType_Click writes
            // back the selected item's Tag, so those tags and these positions must agree for a
            // saved choice to come back selected.
            DefaultOrderTypeCombo.SelectedIndex = settings.DefaultOrderType switch
            {
                "takeaway" => 1, "delivery" => 2, _ => 0
            };

            PrintBarcodeCheck.IsChecked = settings.PrintBarcode;

            // A blank stored path shows CallFileWatcher.DefaultPath, so the box never starts
            // empty; the default is only persisted if the user saves it.
            CallsFilePathBox.Text = string.IsNullOrWhiteSpace(settings.CallsFilePath)
                ? CallFileWatcher.DefaultPath
                : settings.CallsFilePath!;

            // پیامِ انتهای فاکتور.
            FooterTextBox.Text = settings.InvoiceFooterText ?? "";
            FooterImagePathBox.Text = settings.InvoiceFooterImagePath ?? "";
            // Numbers are written with the invariant culture so that ParseOrDefault, which also
            // parses invariantly, reads them back on save; for example, 58.5 shows as "58.5"
            // whatever the Windows locale.
            FooterImageWidthBox.Text = settings.InvoiceFooterImageWidthMm.ToString(CultureInfo.InvariantCulture);
            FooterFontBoldCheck.IsChecked = settings.InvoiceFooterFontBold;
            FooterFontSizeBox.Text = settings.InvoiceFooterFontSizePt.ToString(CultureInfo.InvariantCulture);
            // Both fields start at the stored font path. _footerFontPath follows the user's
            // unsaved picks, while _savedFooterFontPath remembers what is persisted, so
            // SaveFooterMessage_Click can delete the old copy when the two differ.
            _footerFontPath = settings.InvoiceFooterFontFilePath;
            _savedFooterFontPath = settings.InvoiceFooterFontFilePath;
            UpdateFooterFontUi();
            LoadFooterImagePreview(settings.InvoiceFooterImagePath);
            // An unknown or missing mode selects the None radio; ApplyFooterPanelVisibility is
            // called right after so the panels match the loaded mode.
            switch (settings.InvoiceFooterMode)
            {
                case "text": FooterTextRadio.IsChecked = true; break;
                case "image": FooterImageRadio.IsChecked = true; break;
                case "text_image": FooterBothRadio.IsChecked = true; break;
                default: FooterNoneRadio.IsChecked = true; break;
            }
            ApplyFooterPanelVisibility();

            // Only the username of stored credentials is shown; a null result means nothing is
            // stored, and a notice is shown instead.
            var saved = App.Credentials.Load();
            AccountInfoText.Text = saved != null
                ? "کاربر ذخیره‌شده: " + saved.Username
                : "اطلاعات ورودی ذخیره نشده (هر بار باید دستی وارد بشید)";

            // Each layout editor is told which printer it edits;
            // PrinterAssignment_SelectionChanged keeps this in step when a combo changes later.
            CashLayoutEditor.SetPrinter(settings.CashPrinter);
            KitchenLayoutEditor.SetPrinter(settings.KitchenPrinter);
            ReportLayoutEditor.SetPrinter(settings.ReportPrinter);
            // The locally cached rate is shown at once with up to two decimals (9.5 as "9.5", 9 as
            // "9"), and LoadTaxAsync replaces it with the server's value when that call succeeds.
            TaxRateBox.Text = App.Db.LoadSettings().TaxRateDefault.ToString("0.##");

            // Tax and SMS are fetched from the server in parallel once the view is loaded, not in
            // the constructor; the handler runs each time Loaded is raised, so showing the view
            // again fetches both again.
            Loaded += async (_, _) => await Task.WhenAll(LoadTaxAsync(), LoadSmsAsync());

            // Filling the appearance controls sets text boxes and sliders, which fires their
            // TextChanged and ValueChanged handlers and so also sets the colour previews and size
            // labels.
            LoadAppearanceUi(App.Appearance.Load());
        }

        private async Task LoadPrintersAsync()
        {
            System.Collections.Generic.List<string> printers;
            // ListPrinters runs on a thread-pool thread so enumerating printers does not freeze
            // the UI; on failure a warning is shown and the combos stay empty.
            try { printers = await Task.Run(ReceiptPrinter.ListPrinters); }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("خواندن فهرست پرینترها ناموفق بود: " + ex.Message, "خطا",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Settings are read again here rather than taken from the constructor, because this
            // part runs later, after the printer list returns.
            var settings = App.PrintSettings.Load();

            // The same list instance backs all three combos; each combo keeps its own selection.
            CashPrinterCombo.ItemsSource = printers;
            KitchenPrinterCombo.ItemsSource = printers;
            ReportPrinterCombo.ItemsSource = printers;

            // Reapplies the stored names now that the items exist; changing the selection here can
            // raise SelectionChanged, which passes the printer to the matching layout editor.
            CashPrinterCombo.SelectedItem = settings.CashPrinter;
            KitchenPrinterCombo.SelectedItem = settings.KitchenPrinter;
            ReportPrinterCombo.SelectedItem = settings.ReportPrinter;
        }

        // ---------------- مالیات ----------------

        private async Task LoadTaxAsync()
        {
            try
            {
                // The server rate overrides the locally cached value the constructor placed in the
                // box.
                TaxRateBox.Text = (await App.Api.GetTaxRateAsync()).ToString("0.##");
            }
            catch
            {
                // قبلاً مقدار کش‌شده از تنظیم‌های محلی (در خودِ سازنده) گذاشته شده؛
                // اگر وب در دسترس نباشد همون مقدار محلی نگه داشته می‌شه.
            }
        }

        /// <summary>ارقامِ فارسی و عربی رو به ارقامِ لاتین تبدیل می‌کنه.</summary>
        private static string DigitsToLatin(string text)
        {
            // Works on a char array so each digit is replaced in place. Extended Arabic-Indic
            // digits (U+06F0 to U+06F9) and Arabic-Indic digits (U+0660 to U+0669) map to '0' to
            // '9' by their offset from the start of the range; for example, U+06F7 minus U+06F0 is
            // 7, giving '7'. Every other character is left unchanged.
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                var ch = chars[i];
                if (ch >= '\u06F0' && ch <= '\u06F9') chars[i] = (char)('0' + (ch - '\u06F0'));
                else if (ch >= '\u0660' && ch <= '\u0669') chars[i] = (char)('0' + (ch - '\u0660'));
            }
            return new string(chars);
        }

        private async void SaveTax_Click(object sender, RoutedEventArgs e)
        {
            // Trims spaces, drops trailing percent signs (both '%' and '٪'), then converts the
            // digits, so "۱۰٪" becomes "10". An empty box becomes "0", which turns tax off.
            var raw = DigitsToLatin(TaxRateBox.Text.Trim().TrimEnd('%', '٪'));
            if (raw.Length == 0) raw = "0";

            // Only whole numbers from 0 to 100 pass; "9.5" or "-1" fail the parse or the range
            // check, and nothing is sent.
            if (!int.TryParse(raw, out var rate) || rate < 0 || rate > 100)
            {
                TaxResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                TaxResultText.Text = "درصد مالیات باید یه عدد صحیح بین ۰ تا ۱۰۰ باشه.";
                return;
            }

            // The button stays disabled while the request is awaited so a second click can't send
            // another save; finally re-enables it whether the save succeeded or failed.
            SaveTaxButton.IsEnabled = false;
            TaxResultText.Foreground = System.Windows.Media.Brushes.Gray;
            TaxResultText.Text = "در حال ذخیره...";
            try
            {
                // The rate the server returns, not the typed one, is what gets cached locally and
                // shown in the box.
                var saved = await App.Api.SaveTaxRateAsync(rate);

                // کش محلی هم به‌روز می‌شه تا اگر بعداً تنظیمات دیگه ای save شد مقدار قدیمی برنگرده
                var local = App.Db.LoadSettings();
                local.TaxRateDefault = saved;
                App.Db.SaveSettings(local);

                TaxRateBox.Text = saved.ToString("0.##");
                TaxResultText.Foreground = System.Windows.Media.Brushes.Green;
                // A zero rate is reported as tax being disabled; any positive rate is echoed with
                // up to two decimals.
                TaxResultText.Text = saved > 0
                    ? $"ذخیره شد - مالیات {saved:0.##}٪ روی فاکتورهای جدید اعمال می‌شه."
                    : "ذخیره شد - مالیات غیرفعاله.";
            }
            catch (Exception ex)
            {
                TaxResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                TaxResultText.Text = "ذخیره نشد: " + ApiClient.FriendlyErrorMessage(ex);
            }
            finally
            {
                SaveTaxButton.IsEnabled = true;
            }
        }

        // ---------------- پیامک ----------------

        private void ApplySms(SmsSettingsResult r)
        {
            // The server's state overwrites both check boxes and the remaining-message count,
            // which is shown with group separators for the current culture, for example 12500 as
            // "12,500" under an English culture.
            SmsSubscriptionCheck.IsChecked = r.SubscriptionEnabled;
            SmsOrderCheck.IsChecked = r.OrderEnabled;
            SmsBalanceText.Text = r.RemainingCount.ToString("#,0");
        }

        private async Task LoadSmsAsync()
        {
            try
            {
                ApplySms(await App.Api.GetSmsSettingsAsync());
                // A successful load clears any earlier error text; after a failure the controls
                // keep their previous values.
                SmsResultText.Text = "";
            }
            catch (Exception ex)
            {
                SmsResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                SmsResultText.Text = "دریافت تنظیمات پیامک ناموفق بود: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private async void RefreshSms_Click(object sender, RoutedEventArgs e)
        {
            RefreshSmsButton.IsEnabled = false;
            // LoadSmsAsync catches request errors itself and reports them in SmsResultText, so the
            // button is re-enabled after a failed refresh too.
            await LoadSmsAsync();
            RefreshSmsButton.IsEnabled = true;
        }

        private async void SaveSms_Click(object sender, RoutedEventArgs e)
        {
            SaveSmsButton.IsEnabled = false;
            SmsResultText.Foreground = System.Windows.Media.Brushes.Gray;
            SmsResultText.Text = "در حال ذخیره...";
            try
            {
                // IsChecked is a nullable bool; comparing it with true sends false for an
                // unchecked or indeterminate box.
                var saved = await App.Api.SaveSmsSettingsAsync(
                    SmsSubscriptionCheck.IsChecked == true,
                    SmsOrderCheck.IsChecked == true);
                // The response is applied back to the controls, so they show what the server
                // stored along with a fresh message balance.
                ApplySms(saved);
                SmsResultText.Foreground = System.Windows.Media.Brushes.Green;
                SmsResultText.Text = "تنظیمات پیامک ذخیره شد.";
            }
            catch (Exception ex)
            {
                SmsResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                SmsResultText.Text = "ذخیره نشد: " + ApiClient.FriendlyErrorMessage(ex);
            }
            finally
            {
                SaveSmsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shared by the three printer combos and also raised when LoadPrintersAsync reapplies the
        /// stored selections; a combo with no selection passes null through the as-cast.
        /// </summary>
        private void PrinterAssignment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // وقتی مقصد عوض می‌شه فقط ویرایشگرِ همون پرینتر به‌روز می‌شه.
            if (sender == CashPrinterCombo) CashLayoutEditor.SetPrinter(CashPrinterCombo.SelectedItem as string);
            else if (sender == KitchenPrinterCombo) KitchenLayoutEditor.SetPrinter(KitchenPrinterCombo.SelectedItem as string);
            else if (sender == ReportPrinterCombo) ReportLayoutEditor.SetPrinter(ReportPrinterCombo.SelectedItem as string);
        }

        private void SavePrinters_Click(object sender, RoutedEventArgs e)
        {
            // Load, modify, save: the other print settings are read again and kept, so only the
            // three printer names change; a combo with no selection stores null.
            var settings = App.PrintSettings.Load();
            settings.CashPrinter = CashPrinterCombo.SelectedItem as string;
            settings.KitchenPrinter = KitchenPrinterCombo.SelectedItem as string;
            settings.ReportPrinter = ReportPrinterCombo.SelectedItem as string;
            App.PrintSettings.Save(settings);

            PrinterAssignmentResultText.Foreground = System.Windows.Media.Brushes.Green;
            PrinterAssignmentResultText.Text = "تنظیمات پرینتر ذخیره شد.";
        }

        private void SaveDefaultOrderType_Click(object sender, RoutedEventArgs e)
        {
            // The selected item's Tag holds the order-type key; with no selection or no Tag it
            // falls back to "dine-in", which the constructor maps to position 0.
            var tag = (DefaultOrderTypeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "dine-in";
            var settings = App.PrintSettings.Load();
            settings.DefaultOrderType = tag;
            App.PrintSettings.Save(settings);

            PosResultText.Foreground = System.Windows.Media.Brushes.Green;
            PosResultText.Text = "تب پیش‌فرض صندوق ذخیره شد.";
        }

        private void SaveBarcode_Click(object sender, RoutedEventArgs e)
        {
            var settings = App.PrintSettings.Load();
            // An indeterminate check box counts as off.
            settings.PrintBarcode = PrintBarcodeCheck.IsChecked == true;
            App.PrintSettings.Save(settings);

            BarcodeResultText.Foreground = System.Windows.Media.Brushes.Green;
            BarcodeResultText.Text = settings.PrintBarcode
                ? "بارکد فعال شد؛ روی فاکتورها چاپ می‌شه."
                : "بارکد غیرفعال شد؛ روی فاکتورها چاپ نمی‌شه.";
        }

        // ---------------- پیام انتهای فاکتور ----------------

        /// <summary>پوشهٔ تصویرِ پیامِ انتهای فاکتور.</summary>
        private static string InvoiceFooterImagesFolder =>
            System.IO.Path.Combine(App.AppDataFolder, "invoice-footer");

        /// <summary>پوشهٔ فونت‌های اختصاصیِ پیامِ انتهای فاکتور.</summary>
        private static string FooterFontsFolder =>
            System.IO.Path.Combine(App.AppDataFolder, "fonts");

        /// <summary>مسیرِ فونتِ انتخاب‌شده برای پیام (شاید هنوز ذخیره نشده باشه).</summary>
        private string? _footerFontPath;

        /// <summary>مسیرِ فونتِ قبلاً ذخیره‌شدهٔ پیام که شاید حالا دیگه استفاده نشه (حذفش می‌کنیم که پوشه بیخودی پر نشه).</summary>
        private string? _savedFooterFontPath;

        /// <summary>
        /// Parses with the invariant culture, so a dot is the decimal separator: "58.5" gives 58.5,
        /// while "58,5" or an empty box fails and returns fallback, which on save is the value
        /// already stored.
        /// </summary>
        private static double ParseOrDefault(string? text, double fallback) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        private void LoadFooterImagePreview(string? path)
        {
            // The preview is cleared first, so a blank or missing path, or a file that fails to
            // load, leaves it empty rather than showing an older image.
            FooterImagePreview.Source = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit and then releases it, so the file
                // isn't held open and a later copy over footer.png can replace it.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // footer.png keeps its name when overwritten, so the image cache is bypassed.
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                // UriKind.Absolute makes a relative path throw; the empty catch then leaves the
                // preview blank.
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                FooterImagePreview.Source = bmp;
            }
            catch { }
        }

        private void ApplyFooterPanelVisibility()
        {
            // The text_image radio counts for both flags and so shows both panels; the None radio
            // leaves both hidden.
            bool useText = FooterTextRadio.IsChecked == true || FooterBothRadio.IsChecked == true;
            bool useImage = FooterImageRadio.IsChecked == true || FooterBothRadio.IsChecked == true;
            FooterTextPanel.Visibility = useText ? Visibility.Visible : Visibility.Collapsed;
            FooterImagePanel.Visibility = useImage ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FooterMode_Changed(object sender, RoutedEventArgs e)
        {
            // رویدادِ Checked ممکنه حینِ InitializeComponent، پیش از ساخته شدنِ پنل‌ها صدا زده بشه؛
            // در اون صورت منتظرِ فراخوانیِ ApplyFooterPanelVisibility در سازنده می‌مونیم.
            if (FooterTextPanel == null || FooterImagePanel == null) return;
            ApplyFooterPanelVisibility();
        }

        /// <summary>
        /// وضعیتِ فونتِ اختصاصیِ پیام رو نشون می‌ده — اگه فایل انتخاب نشده/معتبر نباشه،
        /// فونتِ خودِ پرینتر استفاده می‌شه.
        /// </summary>
        private void UpdateFooterFontUi()
        {
            // LoadFromFile serves as the validity test: a non-null family means the path loads as
            // a usable font, and that family's name is shown.
            System.Drawing.FontFamily? family = EmbeddedFonts.LoadFromFile(_footerFontPath);
            if (family != null)
            {
                FooterCustomFontText.Foreground = System.Windows.Media.Brushes.DarkGreen;
                FooterCustomFontText.Text = "فونتِ اختصاصی: «" + family.Name + "»";
                FooterClearFontButton.Visibility = Visibility.Visible;
                return;
            }

            // A stored path that no longer loads keeps the clear button visible so the broken
            // reference can be removed; with no path at all the button is hidden.
            if (!string.IsNullOrWhiteSpace(_footerFontPath))
            {
                // یه مسیر ذخیره شده هست ولی الان فایل نیست/معتبر نیست.
                FooterCustomFontText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                FooterCustomFontText.Text = "فایلِ فونت پیدا نشد یا معتبر نیست؛ فعلاً از فونتِ پرینترِ صندوق استفاده می‌شه.";
                FooterClearFontButton.Visibility = Visibility.Visible;
                return;
            }

            FooterCustomFontText.Text = "فعلاً فونتِ پرینترِ صندوق استفاده می‌شه.";
            FooterClearFontButton.Visibility = Visibility.Collapsed;
        }

        private void BrowseFooterFont_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "انتخاب فایل فونتِ پیام",
                Filter = "فایل فونت (*.ttf;*.otf)|*.ttf;*.otf"
            };
            // A cancelled dialog changes nothing.
            if (dialog.ShowDialog() != true) return;

            // The font is checked before copying, so a file that fails to load as a font never
            // reaches the fonts folder.
            if (EmbeddedFonts.LoadFromFile(dialog.FileName) == null)
            {
                System.Windows.MessageBox.Show("این فایل یه فونتِ معتبر (TTF/OTF) نیست.", "فونت نامعتبر",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Directory.CreateDirectory(FooterFontsFolder);
                // The tick count makes each copied name unique, such as font-footer-<ticks>.ttf,
                // with the extension lower-cased; the copy therefore never overwrites the font
                // file that the saved settings still point at.
                var destPath = System.IO.Path.Combine(
                    FooterFontsFolder, "font-footer-" + DateTime.Now.Ticks +
                    System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant());
                File.Copy(dialog.FileName, destPath, overwrite: true);

                // Only the pending path changes here; the stored settings keep the old font until
                // SaveFooterMessage_Click runs.
                _footerFontPath = destPath;
                UpdateFooterFontUi();
                FooterResultText.Foreground = System.Windows.Media.Brushes.DarkSlateBlue;
                FooterResultText.Text = "فونت انتخاب شد - برای اعمال، «ذخیره» رو بزن.";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("کپیِ فایلِ فونت ناموفق بود: " + ex.Message, "خطا",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearFooterFont_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the pending choice; the stored path and its file stay until save, which
            // then deletes the old copy if it lives in FooterFontsFolder.
            _footerFontPath = null;
            UpdateFooterFontUi();
            FooterResultText.Foreground = System.Windows.Media.Brushes.DarkSlateBlue;
            FooterResultText.Text = "فونتِ اختصاصی برداشته شد - برای اعمال، «ذخیره» رو بزن.";
        }

        private void BrowseFooterImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "انتخاب تصویرِ PNGِ پیامِ انتهای فاکتور",
                Filter = "تصویر PNG (*.png)|*.png",
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                Directory.CreateDirectory(InvoiceFooterImagesFolder);
                // The image always goes to the fixed name footer.png and replaces the existing
                // file straight away, before the footer settings are saved; the preview loads with
                // IgnoreImageCache, so new content shows despite the unchanged name.
                var destPath = System.IO.Path.Combine(InvoiceFooterImagesFolder, "footer.png");
                File.Copy(dialog.FileName, destPath, overwrite: true);
                FooterImagePathBox.Text = destPath;
                LoadFooterImagePreview(destPath);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("کپیِ فایلِ تصویر ناموفق بود: " + ex.Message, "خطا",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveFooterMessage_Click(object sender, RoutedEventArgs e)
        {
            // The radios are read in order; if none of the first three is checked, the mode falls
            // through to "text_image".
            var mode = FooterNoneRadio.IsChecked == true ? "none"
                : FooterTextRadio.IsChecked == true ? "text"
                : FooterImageRadio.IsChecked == true ? "image"
                : "text_image";

            // Modes that print text need non-blank text, and modes that print an image need a
            // chosen path; if either check fails, nothing is written.
            if ((mode == "text" || mode == "text_image") && string.IsNullOrWhiteSpace(FooterTextBox.Text))
            {
                FooterResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                FooterResultText.Text = "برای حالتِ «متن»، اول متنِ پیام رو بنویس.";
                return;
            }
            if ((mode == "image" || mode == "text_image") && string.IsNullOrWhiteSpace(FooterImagePathBox.Text))
            {
                FooterResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                FooterResultText.Text = "برای حالتِ «تصویر»، اول یه فایلِ PNG انتخاب کن.";
                return;
            }

            // Reloads the stored settings and changes only the footer fields, keeping the other
            // print settings as they were.
            var settings = App.PrintSettings.Load();
            settings.InvoiceFooterMode = mode;
            // The text is stored trimmed in every mode, including modes that don't print it.
            settings.InvoiceFooterText = FooterTextBox.Text.Trim();
            settings.InvoiceFooterImagePath = string.IsNullOrWhiteSpace(FooterImagePathBox.Text)
                ? null
                : FooterImagePathBox.Text.Trim();
            // An unparsable width or size keeps the stored value through ParseOrDefault's
            // fallback; the size is narrowed to float for its field.
            settings.InvoiceFooterImageWidthMm = ParseOrDefault(FooterImageWidthBox.Text, settings.InvoiceFooterImageWidthMm);
            settings.InvoiceFooterFontFilePath = _footerFontPath;
            settings.InvoiceFooterFontBold = FooterFontBoldCheck.IsChecked == true;
            settings.InvoiceFooterFontSizePt = (float)ParseOrDefault(FooterFontSizeBox.Text, settings.InvoiceFooterFontSizePt);
            // Settings are saved before the old font file is deleted, so the stored path never
            // points at a file that has just been removed.
            App.PrintSettings.Save(settings);

            // اگه فونتِ قبلی تغییر کرده و فایلِ قبلیِ خودِ اپ بود (نه مسیرِ دلخواهِ کاربر)،
            // اون رو پاک می‌کنیم تا پوشهٔ فونت‌ها بیخودی پر نشه.
            try
            {
                // The directory is compared case-insensitively, and the existence check skips a
                // file that is already gone; any other failure is swallowed by the catch below.
                if (!string.IsNullOrWhiteSpace(_savedFooterFontPath) &&
                    _savedFooterFontPath != settings.InvoiceFooterFontFilePath &&
                    string.Equals(System.IO.Path.GetDirectoryName(_savedFooterFontPath), FooterFontsFolder, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(_savedFooterFontPath))
                {
                    File.Delete(_savedFooterFontPath);
                }
            }
            catch
            {
                // حذفِ فایلِ قدیمی حیاتی نیست.
            }
            // Updated even when the delete failed, so the next save compares against the path now
            // persisted.
            _savedFooterFontPath = settings.InvoiceFooterFontFilePath;

            FooterResultText.Foreground = System.Windows.Media.Brushes.Green;
            FooterResultText.Text = "ذخیره شد - از فاکتورِ بعدی زیرِ بارکد چاپ می‌شه.";
        }

        // ---------------- مسیر فایل تماس‌ها ----------------

        private void BrowseCallsFile_Click(object sender, RoutedEventArgs e)
        {
            // CheckFileExists is off so a file that doesn't exist yet can be chosen.
            var dialog = new OpenFileDialog
            {
                Title = "انتخاب فایل تماس‌ها",
                Filter = "فایل JSON (*.json)|*.json|همه‌ی فایل‌ها (*.*)|*.*",
                CheckFileExists = false,
            };

            try
            {
                // Opens the dialog in the current path's folder when that folder exists; if the
                // text makes GetDirectoryName throw, the error is ignored and the dialog opens at
                // its default location.
                var dir = System.IO.Path.GetDirectoryName(CallsFilePathBox.Text.Trim());
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    dialog.InitialDirectory = dir;
            }
            catch
            {
            }

            // Only the text box changes; nothing is stored until SaveCallsFile_Click.
            if (dialog.ShowDialog() == true)
                CallsFilePathBox.Text = dialog.FileName;
        }

        private void SaveCallsFile_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding spaces and double quotes are stripped, so a path pasted with quotes
            // around it still works.
            var path = CallsFilePathBox.Text.Trim().Trim('"');
            if (path.Length == 0)
            {
                CallsFileResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                CallsFileResultText.Text = "مسیر فایل رو وارد کنید.";
                return;
            }

            string full;
            // GetFullPath turns a relative entry into an absolute one against the process's
            // current directory and throws on malformed input, which is reported as an invalid
            // path.
            try { full = System.IO.Path.GetFullPath(path); }
            catch
            {
                CallsFileResultText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                CallsFileResultText.Text = "مسیر نامعتبره.";
                return;
            }

            // The full path is what gets stored and given to the watcher, and the box is rewritten
            // with it so the user sees exactly what was saved.
            var settings = App.PrintSettings.Load();
            settings.CallsFilePath = full;
            App.PrintSettings.Save(settings);

            // از همین لحظه مسیرِ جدید پایش می‌شه
            App.CallWatcher.SetPath(full);

            CallsFilePathBox.Text = full;

            // Existence only chooses the message; the path has already been stored and handed to
            // the watcher either way.
            if (File.Exists(full))
            {
                CallsFileResultText.Foreground = System.Windows.Media.Brushes.Green;
                CallsFileResultText.Text = "ذخیره شد - فایل پیدا شد و بلادرنگ پایش می‌شه.";
            }
            else
            {
                // هشدار ولی کار می‌کنه (هر لحظه ساخته بشه watcher می‌خونه)
                CallsFileResultText.Foreground = System.Windows.Media.Brushes.DarkOrange;
                CallsFileResultText.Text = "ذخیره شد، ولی این فایل هنوز وجود نداره؛ به‌محضِ ساخته شدن خونده می‌شه.";
            }
        }

        private void ResetCallsFile_Click(object sender, RoutedEventArgs e)
        {
            // Puts the default path in the box and runs the normal save, so it goes through the
            // same trimming, GetFullPath and watcher update.
            CallsFilePathBox.Text = CallFileWatcher.DefaultPath;
            SaveCallsFile_Click(sender, e);
        }

        // ---------------- حساب ----------------

        private async void SyncNow_Click(object sender, RoutedEventArgs e)
        {
            AccountResultText.Foreground = System.Windows.Media.Brushes.Gray;
            AccountResultText.Text = "در حال سینک...";

            // RunFullSyncAsync reports success as a bool; on failure the message comes from
            // Sync.LastError, or a generic text when that is null.
            bool ok = await App.Sync.RunFullSyncAsync();

            AccountResultText.Foreground = ok
                ? System.Windows.Media.Brushes.Green
                : System.Windows.Media.Brushes.OrangeRed;
            AccountResultText.Text = ok
                ? "سینک با موفقیت انجام شد."
                : "سینک ناموفق بود: " + (App.Sync.LastError ?? "خطای نامشخص");
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var answer = System.Windows.MessageBox.Show(
                "اطلاعات ورود ذخیره‌شده پاک می‌شه و دفعه‌ی بعد باید دستی وارد بشید. ادامه بدم؟",
                "تأیید خروج", MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Only an explicit Yes continues; any other answer leaves everything as it is.
            if (answer == MessageBoxResult.Yes)
            {
                // Stored credentials and tokens are cleared first; the steps below stop the
                // background work and wipe the local data before Shutdown ends the application.
                App.Credentials.Clear();
                App.Tokens.Clear();
                // watcherهای لایو لوکیشن هم متوقف می‌شن.
                App.Sync.StopAllLocationWatchers();
                // دیتابیسِ دستگاه هم پاک می‌شه تا از سشنِ قبلی چیزی باقی نمونه.
                App.Db.WipeAllData();
                App.Sync.StopPeriodicSync();
                App.Realtime.Stop();
                System.Windows.Application.Current.Shutdown();
            }
        }

        // ---------------- ظاهر ----------------

        /// <summary>پوشهٔ فونتِ اختصاصیِ رابطِ کاربری.</summary>
        private static readonly string UiFontsFolder =
            Path.Combine(App.AppDataFolder, "fonts", "ui");

        /// <summary>
        /// Copies every appearance field into its control; used at construction and after a reset
        /// to defaults. A null font path shows as an empty box, which SaveAppearance_Click reads as
        /// the built-in font.
        /// </summary>
        private void LoadAppearanceUi(AppearanceSettings a)
        {
            AccentColorBox.Text = a.AccentColorHex;
            AppBgColorBox.Text = a.AppBackgroundColorHex;
            AppTextColorBox.Text = a.AppTextColorHex;
            ProductCardBgColorBox.Text = a.ProductCardBackgroundColorHex;
            ProductCardTextColorBox.Text = a.ProductCardTextColorHex;
            UiFontPathBox.Text = a.UiFontFilePath ?? "";
            BaseFontSizeSlider.Value = a.BaseFontSize;
            ProductCardFontSizeSlider.Value = a.ProductCardFontSize;
            CardShadowCheck.IsChecked = a.CardShadowEnabled;
            ProductCardShadowCheck.IsChecked = a.ProductCardShadowEnabled;
            CategoryPillBgColorBox.Text = a.CategoryPillBackgroundColorHex;
            CategoryPillTextColorBox.Text = a.CategoryPillTextColorHex;
            CategoryPillFontSizeSlider.Value = a.CategoryPillFontSize;
            CategoryPillShadowCheck.IsChecked = a.CategoryPillShadowEnabled;
        }

        /// <summary>
        /// Uses WPF's ColorConverter, which accepts forms such as "#RGB", "#RRGGBB", "#AARRGGBB"
        /// and named colours like "Red". Blank input, a thrown exception or a result that isn't a
        /// Color gives false, with color left at default.
        /// </summary>
        private static bool TryParseColor(string? hex, out System.Windows.Media.Color color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            try
            {
                if (System.Windows.Media.ColorConverter.ConvertFromString(hex.Trim())
                    is System.Windows.Media.Color c)
                {
                    color = c;
                    return true;
                }
            }
            catch { }
            return false;
        }

        // پیش‌نمایشِ زنده: هر باری رنگ دستی عوض می‌شه رنگِ جعبه کوچیکِ کنارِ فیلد هم عوض می‌شه
        // (تغییر همین لحظه، بدونِ ذخیره - فقط خودِ اعمالِ نهایی با «ذخیره»).
        private void AccentColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Half-typed text such as "#01" fails to parse and leaves the preview at its last
            // valid colour.
            if (TryParseColor(AccentColorBox.Text, out var c)) AccentPreviewBrush.Color = c;
        }

        private void AppBgColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TryParseColor(AppBgColorBox.Text, out var c)) AppBgPreviewBrush.Color = c;
        }

        private void ProductCardBgColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TryParseColor(ProductCardBgColorBox.Text, out var c)) ProductCardBgPreviewBrush.Color = c;
        }

        private void AppTextColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TryParseColor(AppTextColorBox.Text, out var c)) AppTextPreviewBrush.Color = c;
        }

        private void ProductCardTextColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TryParseColor(ProductCardTextColorBox.Text, out var c)) ProductCardTextPreviewBrush.Color = c;
        }

        private void CategoryPillBgColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TryParseColor(CategoryPillBgColorBox.Text, out var c)) CategoryPillBgPreviewBrush.Color = c;
        }

        private void CategoryPillTextColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TryParseColor(CategoryPillTextColorBox.Text, out var c)) CategoryPillTextPreviewBrush.Color = c;
        }

        private void PickAccentColor_Click(object sender, RoutedEventArgs e) => PickColor(AccentColorBox);
        private void PickAppBgColor_Click(object sender, RoutedEventArgs e) => PickColor(AppBgColorBox);
        private void PickAppTextColor_Click(object sender, RoutedEventArgs e) => PickColor(AppTextColorBox);
        private void PickProductCardBgColor_Click(object sender, RoutedEventArgs e) => PickColor(ProductCardBgColorBox);
        private void PickProductCardTextColor_Click(object sender, RoutedEventArgs e) => PickColor(ProductCardTextColorBox);

        private void PickCategoryPillBgColor_Click(object sender, RoutedEventArgs e) => PickColor(CategoryPillBgColorBox);
        private void PickCategoryPillTextColor_Click(object sender, RoutedEventArgs e) => PickColor(CategoryPillTextColorBox);

        /// <summary>دیالوگِ رنگ روی رنگِ فعلیِ همون کادر باز می‌شه - نتیجه فقط توی همون کادر نوشته می‌شه.</summary>
        private void PickColor(TextBox target)
        {
            // The Windows Forms dialog is disposed by the using declaration when the method
            // returns.
            using var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true };
            // Opens on the box's current colour when it parses; the alpha channel is dropped,
            // because only R, G and B are passed.
            if (TryParseColor(target.Text, out var current))
                dlg.Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B);
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            // Writes "#RRGGBB" in upper-case hex; for example, R=1, G=120, B=249 gives "#0178F9".
            // Setting Text fires the box's TextChanged handler, which updates the preview.
            target.Text = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
        }

        private void BrowseUiFont_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "انتخاب فایل فونت",
                Filter = "فایل فونت (*.ttf;*.otf)|*.ttf;*.otf"
            };
            if (dialog.ShowDialog() != true) return;

            // Validated before anything in the UI fonts folder is deleted or copied.
            if (EmbeddedFonts.LoadFromFile(dialog.FileName) == null)
            {
                System.Windows.MessageBox.Show("این فایل یه فونتِ معتبر (TTF/OTF) نیست.", "فونت نامعتبر",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // فقط یه فونت نگه می‌داریم - فایل قبلی رو پاک می‌کنیم.
                if (Directory.Exists(UiFontsFolder)) Directory.Delete(UiFontsFolder, recursive: true);
                Directory.CreateDirectory(UiFontsFolder);
                // The copy is always named ui-font plus the lower-cased extension, such as
                // ui-font.otf, and because the folder was just emptied it is the only file there.
                var destPath = System.IO.Path.Combine(UiFontsFolder, "ui-font" + System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant());
                File.Copy(dialog.FileName, destPath, overwrite: true);
                // Only the path box changes; the stored appearance keeps its previous font path
                // until SaveAppearance_Click.
                UiFontPathBox.Text = destPath;

                AppearanceResultText.Foreground = System.Windows.Media.Brushes.DarkSlateBlue;
                AppearanceResultText.Text = "فونت انتخاب شد - برای اعمال، «ذخیره‌ی ظاهر» رو بزن.";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("کپیِ فایلِ فونت ناموفق بود: " + ex.Message, "خطا",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ResetUiFont_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box is enough: on save, a blank path becomes null and the UI fonts
            // folder is deleted.
            UiFontPathBox.Text = "";
            AppearanceResultText.Foreground = System.Windows.Media.Brushes.DarkSlateBlue;
            AppearanceResultText.Text = "فونت به پیش‌فرض (وزیر) برگشت - برای اعمال، «ذخیره‌ی ظاهر» رو بزن.";
        }

        private void BaseFontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label may not exist yet when the slider's initial value fires this during
            // InitializeComponent; the value is shown rounded, 13.6 as "14", matching the rounding
            // applied on save.
            if (BaseFontSizeLabel != null)
                BaseFontSizeLabel.Text = Math.Round(e.NewValue).ToString(CultureInfo.InvariantCulture);
        }

        private void ProductCardFontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ProductCardFontSizeLabel != null)
                ProductCardFontSizeLabel.Text = Math.Round(e.NewValue).ToString(CultureInfo.InvariantCulture);
        }

        private void CategoryPillFontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shown with at most one decimal under the invariant culture, for example 12.46 as
            // "12.5".
            if (CategoryPillFontSizeLabel != null)
                CategoryPillFontSizeLabel.Text = e.NewValue.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private void SaveAppearance_Click(object sender, RoutedEventArgs e)
        {
            // All seven colour boxes are checked in order before anything is written; the first
            // invalid one shows its label in a warning and the save stops.
            foreach (var (label, box) in new[]
            {
                ("رنگِ اصلی", AccentColorBox), ("رنگِ زمینه‌ی محیطِ اپ", AppBgColorBox),
                ("رنگِ متنِ عمومی", AppTextColorBox),
                ("رنگِ زمینه‌ی کارتِ محصول", ProductCardBgColorBox),
                ("رنگِ متنِ کارتِ محصول", ProductCardTextColorBox),
                ("رنگِ زمینه‌ی دکمه‌ی دسته", CategoryPillBgColorBox),
                ("رنگِ متنِ دکمه‌ی دسته", CategoryPillTextColorBox),
            })
            {
                if (!TryParseColor(box.Text, out _))
                {
                    System.Windows.MessageBox.Show(label + " معتبر نیست (مثلاً #0178F9).", "خطا",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // A blank font box means the built-in font and is stored as null.
            var fontPath = string.IsNullOrWhiteSpace(UiFontPathBox.Text) ? null : UiFontPathBox.Text;

            // اگه فونت پاک شده (فونت پیش‌فرضِ خودِ برنامه)، پوشه هم پاک می‌شه.
            try { if (Directory.Exists(UiFontsFolder) && fontPath == null) Directory.Delete(UiFontsFolder, recursive: true); }
            catch { }

            // A fresh AppearanceSettings is built rather than loaded, so any property not set in
            // this initializer is saved with the value its constructor gives it; slider sizes are
            // rounded to whole numbers.
            var settings = new AppearanceSettings
            {
                AccentColorHex = AccentColorBox.Text.Trim(),
                AppBackgroundColorHex = AppBgColorBox.Text.Trim(),
                AppTextColorHex = AppTextColorBox.Text.Trim(),
                ProductCardBackgroundColorHex = ProductCardBgColorBox.Text.Trim(),
                ProductCardTextColorHex = ProductCardTextColorBox.Text.Trim(),
                UiFontFilePath = fontPath,
                CardShadowEnabled = CardShadowCheck.IsChecked == true,
                ProductCardShadowEnabled = ProductCardShadowCheck.IsChecked == true,
                BaseFontSize = Math.Round(BaseFontSizeSlider.Value),
                ProductCardFontSize = Math.Round(ProductCardFontSizeSlider.Value),

                CategoryPillBackgroundColorHex = CategoryPillBgColorBox.Text.Trim(),
                CategoryPillTextColorHex = CategoryPillTextColorBox.Text.Trim(),
                CategoryPillFontSize = Math.Round(CategoryPillFontSizeSlider.Value),
                CategoryPillShadowEnabled = CategoryPillShadowCheck.IsChecked == true,
            };
            // Saved first and then applied, so the running application and the stored settings
            // match.
            App.Appearance.Save(settings);
            AppearanceManager.Apply(settings);

            AppearanceResultText.Foreground = System.Windows.Media.Brushes.Green;
            AppearanceResultText.Text = "ظاهر برنامه ذخیره و اعمال شد.";
        }

        private void ResetAppearance_Click(object sender, RoutedEventArgs e)
        {
            var answer = System.Windows.MessageBox.Show(
                "همه‌ی تنظیماتِ ظاهری (رنگ، فونت، سایه، اندازه‌ی فونت) به پیش‌فرضِ کارخانه برمی‌گردن. ادامه بدم؟",
                "بازگشت به پیش‌فرض", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            // Any custom UI font copy is deleted along with its folder; deletion errors are
            // ignored.
            try { if (Directory.Exists(UiFontsFolder)) Directory.Delete(UiFontsFolder, recursive: true); }
            catch { }

            // Default construction supplies the factory values, which are saved, applied to the
            // running application and copied back into the controls, whose change handlers refresh
            // the previews and labels.
            var defaults = new AppearanceSettings();
            App.Appearance.Save(defaults);
            AppearanceManager.Apply(defaults);
            LoadAppearanceUi(defaults);
            AppearanceResultText.Foreground = System.Windows.Media.Brushes.Green;
            AppearanceResultText.Text = "ظاهر برنامه به پیش‌فرض برگشت.";
        }
    }
}
