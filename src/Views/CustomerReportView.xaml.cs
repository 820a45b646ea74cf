/*
 * Builds a per-customer order report over a chosen date range, with printing of single invoices
 * and of the whole report. Typing in the search box restarts a 250 ms debounce timer whose tick
 * searches customers by name or code. Picking a result, or pressing Enter to take the first match,
 * stores the customer and starts LoadReportAsync. That method pulls the customer's orders from the
 * server into the local database, reads them back locally, drops cancelled orders, applies the
 * courier filter and numbers rows by creation time. A shared version counter lets newer loads, or
 * clearing the customer, discard results of older loads still in flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    /// <summary>
    /// گزارش سفارش‌های یک مشتری در بازه تاریخ دلخواه — برای ارائه به مشتری
    /// یا کنترل فاکتورهای تجمیعی. مشتری با همان اتوکامپلیت "نام یا کد" انتخاب می‌شود.
    /// </summary>
    public partial class CustomerReportView : UserControl
    {
        /// <summary>
        /// Used only to find day 1 of the current Persian month for the default start date.
        /// </summary>
        private static readonly PersianCalendar Pc = new PersianCalendar();

        /// <summary>
        /// Each keystroke restarts this timer, so a search runs only after 250 ms without typing.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce;
        /// <summary>
        /// Rows of the last completed load; the report print reads its orders from here.
        /// </summary>
        private List<CustomerReportRow> _rows = new List<CustomerReportRow>();
        /// <summary>
        /// Customer currently chosen; while null, LoadReportAsync refuses to run.
        /// </summary>
        private Customer? _customer;
        /// <summary>
        /// Raised while SelectCustomer empties the search box, so that programmatic TextChanged
        /// does not schedule a new search.
        /// </summary>
        private bool _suppressSearch;
        /// <summary>
        /// Bumped by every load and by clearing; a load compares its captured copy against this
        /// after each await and drops its result if they differ.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// These three fields record the range and customer of the last completed load, so a report
        /// print matches the grid even if the pickers were changed afterwards.
        /// </summary>
        private DateTime _reportFrom;
        private DateTime _reportTo;
        private Customer? _reportCustomer;

        public CustomerReportView()
        {
            InitializeComponent();
            TableZoomBar.Target = InvoicesGrid;
            // Setting the combo's index here fires its selection handler, which does nothing
            // because no customer is chosen yet.
            LoadCouriersFilter();
            // پیشفرض: اول ماه تا امروز (شمسی)
            var today = DateTime.Today;
            ToDatePicker.SelectedDate = today;
            // The start date becomes midnight on day 1 of today's Persian month, converted back to
            // a normal DateTime.
            FromDatePicker.SelectedDate = Pc.ToDateTime(Pc.GetYear(today), Pc.GetMonth(today), 1, 0, 0, 0, 0);

            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // The timer is stopped before searching so one pause in typing gives exactly one
            // search.
            _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RunSearch(false); };
            // Stopping on unload keeps a pending tick from searching after the view is removed.
            Unloaded += (_, _) => _searchDebounce.Stop();
        }

        // ================== جستجو و انتخاب مشتری ==================

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSearch) return;
            _searchDebounce.Stop();
            // Fewer than two characters after trimming, such as "a ", closes the popup and leaves
            // the pending search cancelled.
            if (SearchBox.Text.Trim().Length < 2)
            {
                ResultsPopup.IsOpen = false;
                return;
            }
            _searchDebounce.Start();
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter skips the debounce and selects the first match directly.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            _searchDebounce.Stop();
            RunSearch(selectFirst: true);
        }

        private void RunSearch(bool selectFirst)
        {
            var query = SearchBox.Text.Trim();
            // Repeats the two-character rule because the Enter path reaches here without
            // TextChanged.
            if (query.Length < 2) return;
            List<Customer> results;
            // A failed query is reported in the status line and leaves the popup as it was.
            try { results = App.Db.GetCustomers(query); }
            catch (Exception ex) { StatusText.Text = "خطا در جستجو: " + ex.Message; return; }

            // تطابق دقیق کد اشتراک اولویت دارد
            results = results
                .OrderByDescending(c => string.Equals(c.SubCode?.Trim(), query, StringComparison.OrdinalIgnoreCase))
                .Take(20).ToList();

            if (selectFirst && results.Count > 0)
            {
                SelectCustomer(results[0]);
                return;
            }

            ResultsList.ItemsSource = results;
            ResultsPopup.IsOpen = results.Count > 0;
            StatusText.Text = results.Count == 0 ? "مشتری‌ای پیدا نشد" : "";
        }

        private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting ItemsSource in SelectCustomer raises this event with no item; the type
            // check ignores it.
            if (ResultsList.SelectedItem is not Customer c) return;
            SelectCustomer(c);
        }

        private void SelectCustomer(Customer customer)
        {
            _customer = customer;
            ResultsPopup.IsOpen = false;
            _suppressSearch = true;
            SearchBox.Text = "";
            _suppressSearch = false;
            ResultsList.ItemsSource = null;

            // The chip shows the name, then subscription code, phone and address only when
            // present, joined with "  |  ".
            var parts = new List<string> { customer.Name };
            if (!string.IsNullOrWhiteSpace(customer.SubCode)) parts.Add("کد اشتراک: " + customer.SubCode);
            var phone = PhoneOf(customer);
            if (!string.IsNullOrWhiteSpace(phone)) parts.Add(phone);
            if (!string.IsNullOrWhiteSpace(customer.Address)) parts.Add("📍 " + customer.Address);
            SelectedText.Text = string.Join("  |  ", parts);
            SelectedChip.Visibility = Visibility.Visible;

            // Every selection loads the report at once with the current dates and courier filter.
            LoadReportAsync();
        }

        private void ClearCustomer_Click(object sender, RoutedEventArgs e)
        {
            _customer = null;
            // نسخه لودینگ باطل می‌شود تا پاسخ درخواست قبلی (اگر هنوز در راه باشه) جایی نریزه
            _loadVersion++;
            SelectedChip.Visibility = Visibility.Collapsed;
            StatusText.Text = "";
            ShowRows(new List<CustomerReportRow>());
            // The invalidated load will never reach its own re-enable step, so the button is
            // re-enabled here.
            ShowButton.IsEnabled = true;
            PrintReportButton.IsEnabled = false;
            SearchBox.Focus();
        }

        /// <summary>
        /// Mobile wins when it has text; otherwise Uphone, or an empty string when that is null.
        /// </summary>
        private static string PhoneOf(Customer c)
            => !string.IsNullOrWhiteSpace(c.Mobile) ? c.Mobile : c.Uphone ?? "";

        // ================== فیلتر پیک ==================

        private void LoadCouriersFilter()
        {
            // گزینه «همه» + پیک‌های ثبت‌شده (حتی غیرفعال — برای سفارش‌های قدیمی)
            var items = new List<Courier>
            {
                new Courier { Id = 0, Name = "همه پیک‌ها" }
            };
            // Inactive couriers are included so older orders can still be filtered by them.
            items.AddRange(App.Db.GetCouriers(activeOnly: false));
            CourierFilterCombo.ItemsSource = items;
            // Index 0 is the "all" entry with Id 0, which LoadReportAsync treats as no courier
            // filter.
            CourierFilterCombo.SelectedIndex = 0;
        }

        private void CourierFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing the courier reloads only when a customer is already selected.
            if (_customer != null) LoadReportAsync();
        }

        // ================== گزارش ==================

        private async void Show_Click(object sender, RoutedEventArgs e)
            => await LoadReportAsync();

        /// <summary>
        /// Validates customer and dates, syncs from the server, reads locally, filters and stores
        /// the result; any early return leaves the previous grid untouched.
        /// </summary>
        private async Task LoadReportAsync()
        {
            if (_customer == null)
            {
                StatusText.Text = "اول مشتری رو انتخاب کن";
                return;
            }
            if (FromDatePicker.SelectedDate is not { } fromPicker ||
                ToDatePicker.SelectedDate is not { } toPicker)
            {
                StatusText.Text = "تاریخ شروع و پایان رو انتخاب کن";
                return;
            }
            var fromDate = fromPicker.Date;
            var toDate = toPicker.Date;
            // An inverted range is rejected with a dialog before any request is made.
            if (toDate < fromDate)
            {
                MessageBox.Show("تاریخ پایان نمی‌تونه قبل از تاریخ شروع باشه.", "بازه‌ی نامعتبر",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Kind درست برای مقایسه با ستون‌های datetime
            var from = DateTime.SpecifyKind(fromDate, DateTimeKind.Local);
            // Adding one day and subtracting one second makes the end 23:59:59 of the last day, so
            // orders from that whole day are included.
            var to = DateTime.SpecifyKind(toDate.AddDays(1).AddSeconds(-1), DateTimeKind.Local);

            var customer = _customer;   // لوکال برای جا به جایی بین awaitها
            // The incremented value identifies this load; later loads or a clear make it stale.
            var version = ++_loadVersion;
            // Both buttons stay disabled until this load finishes or fails on the local read.
            ShowButton.IsEnabled = false;
            PrintReportButton.IsEnabled = false;
            StatusText.Foreground = System.Windows.Media.Brushes.Gray;
            StatusText.Text = "در حال دریافت از سرور...";

            // اول سرور: اپِ نصب‌شده روی کامپیوتر دیگه شاید سفارش‌های نسخه وب (وب بدون اپ) رو نداشته باشه —
            // دریافت جدید قبل از خواندن لوکال همون فاصله (و سفارش‌های «گمشده») رو می‌بنده.
            string? offlineNote = null;
            try
            {
                // If either the fetch or the upsert throws, only a note is kept and the report is
                // still built from local data.
                var fetched = await App.Api.GetCustomerOrdersAsync(customer.Id, from, to);
                await Task.Run(() => App.Db.UpsertOrdersFromServer(fetched));
            }
            catch (Exception ex)
            {
                // آفلاین هم جواب داده می‌شه — گزارش از دیتابیس محلی (قبلا دریافت‌شده‌ها) ساخته می‌شه
                offlineNote = "اتصال به سرور ناموفق بود؛ فقط سفارش‌های موجود در اپ نمایش داده شد (" +
                              ApiClient.FriendlyErrorMessage(ex) + ")";
            }

            List<Order> orders;
            try
            {
                orders = await Task.Run(() => App.Db.GetOrdersByCustomer(customer.Id, from, to));
            }
            catch (Exception ex)
            {
                // A failed stale load leaves the UI to the newer load.
                if (version != _loadVersion) return;
                ShowButton.IsEnabled = true;
                StatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
                StatusText.Text = "خطا در خواندن سفارش‌ها: " + ex.Message;
                return;
            }
            if (version != _loadVersion) return; // درخواست کهنه‌تر — نتیجه دور ریخته می‌شه

            // سفارش لغوشده فاکتور ندارد
            IEnumerable<Order> list = orders.Where(o =>
                !string.Equals(o.Status, "cancelled", StringComparison.OrdinalIgnoreCase));
            // Id 0 is the "all couriers" entry, so filtering applies only to a real courier.
            if (CourierFilterCombo.SelectedItem is Courier { Id: not 0 } selectedCourier)
                list = list.Where(o => o.CourierId == selectedCourier.Id);
            // Numbering happens after filtering and sorting, so Index runs 1..n with no gaps.
            var rows = list.OrderBy(o => o.CreatedAt)
                .Select((o, i) => new CustomerReportRow { Index = i + 1, Order = o })
                .ToList();

            // Stored only after the stale check, so the print snapshot always matches what is
            // displayed.
            _rows = rows;
            _reportFrom = fromDate;
            _reportTo = toDate;
            _reportCustomer = customer;
            ShowRows(rows);
            ShowButton.IsEnabled = true;
            // Printing the report needs at least one row.
            PrintReportButton.IsEnabled = rows.Count > 0;
            if (offlineNote != null)
            {
                StatusText.Foreground = System.Windows.Media.Brushes.DarkOrange;
                StatusText.Text = offlineNote;
            }
            else
            {
                StatusText.Text = rows.Count == 0 ? "در این بازه سفارشی ثبت نشده" : "";
            }
        }

        /// <summary>
        /// Fills the grid and the summary: row count, total of TotalAmount, and the total of rows
        /// whose payment status is "unpaid", formatted with grouping, e.g. 1234567 shows as
        /// "1,234,567".
        /// </summary>
        private void ShowRows(List<CustomerReportRow> rows)
        {
            InvoicesGrid.ItemsSource = rows;
            CountText.Text = rows.Count.ToString();
            TotalText.Text = rows.Sum(r => r.TotalAmount).ToString("#,0", CultureInfo.InvariantCulture);
            UnpaidText.Text = rows.Where(r => string.Equals(r.Order.PaymentStatus, "unpaid",
                    StringComparison.OrdinalIgnoreCase))
                .Sum(r => r.TotalAmount).ToString("#,0", CultureInfo.InvariantCulture);
        }

        // ================== مشاهده/چاپ تک فاکتور ==================

        private void ShowDetails_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row it sits in, so each row opens its own order.
            if ((sender as FrameworkElement)?.DataContext is not CustomerReportRow row) return;
            new OrderDetailsWindow(row.Order) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void InvoicesGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // دوبار کلیک روی دکمه‌های داخل ردیف نادیده گرفته می‌شود؛ در غیر این صورت جزئیات باز می‌شود.
            if (InvoicesGrid.SelectedItem is not CustomerReportRow row) return;
            // A double-click that starts inside a Button, found by walking up from the clicked
            // element, is left to that button.
            if (e.OriginalSource is System.Windows.DependencyObject src &&
                FindParent<Button>(src) != null)
                return;
            new OrderDetailsWindow(row.Order) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>
        /// Walks up the visual tree starting with the element itself and returns the first T found,
        /// or null at the root.
        /// </summary>
        private static T? FindParent<T>(System.Windows.DependencyObject? child) where T : System.Windows.DependencyObject
        {
            while (child != null)
            {
                if (child is T match) return match;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        private async void PrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            // The print button's DataContext gives the row whose order is printed on the cash
            // printer.
            if ((sender as FrameworkElement)?.DataContext is not CustomerReportRow row) return;
            try
            {
                var settings = App.Db.LoadSettings();
                var printerSettings = App.PrintSettings.Load();
                var doc = ReceiptBuilder.BuildCashReceipt(row.Order, settings, 0m, null);
                await Task.Run(() => ReceiptPrinter.Print(doc, printerSettings.CashPrinter, printerSettings));
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای چاپ: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ================== چاپ گزارش ==================

        private async void PrintReport_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is printed before a successful load with rows.
            if (_reportCustomer == null || _rows.Count == 0) return;
            try
            {
                var settings = App.Db.LoadSettings();
                var printerSettings = App.PrintSettings.Load();
                // Uses the snapshot of the last load rather than the current pickers, so the
                // printed header and range match the printed rows.
                var doc = ReceiptBuilder.BuildCustomerReport(
                    settings, _reportCustomer.Name, _reportCustomer.SubCode, PhoneOf(_reportCustomer),
                    _reportFrom, _reportTo, _rows.Select(r => r.Order).ToList());
                await Task.Run(() => ReceiptPrinter.Print(doc, printerSettings.CashPrinter, printerSettings));
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای چاپ: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
