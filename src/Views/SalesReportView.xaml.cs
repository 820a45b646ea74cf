/*
 * Shows a filterable table of orders over a date range, with summary totals masked until revealed,
 * and hosts actions on each order row. LoadReportForRange reads the range from the local database,
 * filters it by order type, payment method and courier, stores the range and recomputes the
 * summary strings. Preset ranges and the custom range then ask the sync service to fetch that
 * range from the server, and they reload only if the stored range is still the same. Order updates
 * from the sync service are debounced into reloads, and location updates patch rows already in the
 * shown list. Row buttons open dialogs, reprint receipts off the UI thread, or request a location
 * link once the order has a server id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Views
{
    public partial class SalesReportView : UserControl
    {
        /// <summary>
        /// RangeCombo index of the custom range; the preset indexes 0 to 2 are mapped to day counts
        /// in LoadReport.
        /// </summary>
        private const int CustomRangeIndex = 3;
        /// <summary>
        /// Range last passed to LoadReportForRange, reused by the debounce tick, filter changes,
        /// quick edit and the stale-result checks after server syncs.
        /// </summary>
        private DateTime _rangeFrom = DateTime.Today;
        private DateTime _rangeTo = DateTime.Now;

        /// <summary>
        /// Formatted summary values cached at load, so toggling visibility only swaps text without
        /// recomputing sums.
        /// </summary>
        private string _orderCountReal = "";
        private string _totalSalesReal = "";
        private string _canceledCountReal = "";
        private string _creditUsedReal = "";
        private string _debtPaidReal = "";

        /// <summary>
        /// Debounce timer; it is started only from Sync_OrdersUpdated and stopped on its own tick
        /// and on Unloaded.
        /// </summary>
        private readonly DispatcherTimer _reloadDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Materialised result of the last load; the grid binds to this list, and
        /// Sync_OrderLocationChanged edits its items in place.
        /// </summary>
        private List<Order> _filteredOrders = new List<Order>();

        public SalesReportView()
        {
            InitializeComponent();
            TableZoomBar.Target = Grid;
            // Bursts of OrdersUpdated events collapse into one reload 500 ms after the last event.
            // Stopping and restarting the timer restarts the wait. The IsLoaded check skips a tick
            // that lands after the view has left the screen. A preset range ends at the current
            // moment, so its end moves up to now and takes in orders placed since the last load.
            _reloadDebounce.Tick += (_, _) =>
            {
                _reloadDebounce.Stop();
                if (IsLoaded) LoadReportForRange(_rangeFrom, RangeCombo.SelectedIndex == CustomRangeIndex ? _rangeTo : DateTime.Now);
            };
            Loaded += (_, _) =>
            {
                // Couriers are filled before the first report so the courier filter already has
                // its "all" entry selected when LoadReportForRange reads it.
                LoadCouriersFilter();
                LoadReport();
                // Subscriptions are added on Loaded and removed on Unloaded, so a view loaded
                // again holds one subscription per event.
                App.Sync.OrdersUpdated += Sync_OrdersUpdated;
                App.Sync.OrderLocationChanged += Sync_OrderLocationChanged;
            };
            Unloaded += (_, _) =>
            {
                _reloadDebounce.Stop();
                App.Sync.OrdersUpdated -= Sync_OrdersUpdated;
                App.Sync.OrderLocationChanged -= Sync_OrderLocationChanged;
            };
        }

        private void Sync_OrderLocationChanged(object? sender, Services.OrderLocationChangedEventArgs e)
        {
            // The body runs through the dispatcher, so the list lookup and edits happen on the UI
            // thread whichever thread raised the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Rows are matched by local Id; an order outside the current filtered list is
                // ignored.
                var row = _filteredOrders.FirstOrDefault(o => o.Id == e.LocalOrderId);
                if (row == null) return;
                row.UserLat = e.Lat;
                row.UserLng = e.Lng;
            }));
        }

        private void Sync_OrdersUpdated(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again on the dispatcher because the view may have unloaded between the
                // event and this callback.
                if (!IsLoaded) return;
                _reloadDebounce.Stop();
                _reloadDebounce.Start();
            }));
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged fires during XAML initialisation, before Loaded has filled the
            // courier list, so changes before load are ignored. Choosing the custom range only
            // shows its panel; loading waits for Apply. A filter changed under the custom range
            // reloads the range already shown.
            if (!IsLoaded) return;
            // Choosing index 3 shows CustomRangePanel; any other index hides it and reloads
            // through LoadReport.
            var isCustom = RangeCombo.SelectedIndex == CustomRangeIndex;
            CustomRangePanel.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
            if (!isCustom) LoadReport();
            else if (sender != RangeCombo) LoadReportForRange(_rangeFrom, _rangeTo);
        }
        /// <summary>
        /// Flipped by ToggleSummary_Click and reset to false on every load; while false the summary
        /// shows asterisks.
        /// </summary>
        private bool _summaryRevealed;

        private async void RegisterLocation_Click(object sender, RoutedEventArgs e)
        {
            // Permission is checked before anything is read from the row or sent to the server.
            if (!Services.PlanAccess.CanEditLocation) { MessageBox.Show("شما مجاز به استفاده از این قابلیت نیستید، لطفا با پشتیبانی کاسپین‌سیستم تماس بگیرید.", "دسترسی محدود", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!(sender is Button button) || button.DataContext is not Order order) return;

            // Disabling the button blocks a second click while the awaits run; the finally block
            // turns it back on on every exit path, including the early return.
            button.IsEnabled = false;
            try
            {
                // An order with no server id is pushed first; the branch fails if the push reports
                // false or still leaves ServerId null. Orders that already have a server id skip
                // the push.
                if (order.ServerId == null && (!await App.Sync.PushSingleOrderAsync(order) || order.ServerId == null))
                {
                    MessageBox.Show(
                        "این سفارش هنوز به سرور ارسال (سینک) نشده و بدون آن نمی‌شود لوکیشن ثبت کرد.\nاتصال اینترنت را بررسی کنید و دوباره تلاش کنید.\n" + App.Sync.LastError,
                        "سینک نشده", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // ServerId is non-null here because the branch above returned otherwise.
                var serverId = order.ServerId!.Value;
                var result = await App.Api.CreateOrderLocationLinkAsync(serverId);
                // Only an absolute http or https URL is accepted; anything else throws into the
                // catch below and is shown as an error.
                if (string.IsNullOrWhiteSpace(result.Url) || !Uri.TryCreate(result.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                    throw new InvalidOperationException("آدرس صفحه‌ی ثبت لوکیشن از سرور نامعتبر بود.");

                // The watch lasts the link lifetime plus 60 seconds, with a floor of 60: ExpiresIn
                // 300 gives 360 seconds, ExpiresIn 0 or negative gives 120 seconds.
                var watchLifetime = TimeSpan.FromSeconds(Math.Max(60, result.ExpiresIn) + 60);
                // The watch is registered before the browser opens, so a location reported from
                // the page can reach Sync_OrderLocationChanged.
                App.Sync.WatchOrderLocation(order.Id, serverId, result.Lat, result.Lng, watchLifetime);
                Services.BrowserLauncher.OpenAppWindow(uri.AbsoluteUri, 980, 720);
            }
            catch (Exception ex)
            {
                MessageBox.Show("باز کردن صفحه‌ی ثبت لوکیشن ناموفق بود:\n" + Native.Services.ApiClient.FriendlyErrorMessage(ex), "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private void ShowOrderDetails_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not Order order) return;
            // Modal dialog owned by this view's window; nothing is reloaded afterwards.
            new OrderDetailsWindow(order) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void EditOrder_Click(object sender, RoutedEventArgs e)
        {
            if (!Services.PlanAccess.CanEditInvoice) { MessageBox.Show("شما مجاز به استفاده از این قابلیت نیستید، لطفا با پشتیبانی کاسپین‌سیستم تماس بگیرید.", "دسترسی محدود", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if ((sender as FrameworkElement)?.DataContext is not Order order) return;
            (Window.GetWindow(this) as MainWindow)?.NavigateTo(new PosView(order));
        }

        private void LoadCouriersFilter()
        {
            var couriers = App.Db.GetCouriers(false);
            // Placeholder courier with Id 0 means "all couriers"; LoadReportForRange treats Id 0
            // as no courier filter.
            var items = new List<Courier> { new() { Id = 0, Name = "همه پیک‌ها" } };
            items.AddRange(couriers);
            CourierFilterCombo.ItemsSource = items;
            CourierFilterCombo.SelectedIndex = 0;
        }

        private void QuickEditOrder_Click(object sender, RoutedEventArgs e)
        {
            if (!Services.PlanAccess.CanEditInvoice) { MessageBox.Show("شما مجاز به استفاده از این قابلیت نیستید، لطفا با پشتیبانی کاسپین‌سیستم تماس بگیرید.", "دسترسی محدود", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if ((sender as FrameworkElement)?.DataContext is not Order order) return;
            var dialog = new OrderQuickEditWindow(order) { Owner = Window.GetWindow(this) };
            // Only a true dialog result reloads, using the stored range rather than a fresh preset
            // window.
            if (dialog.ShowDialog() == true)
                LoadReportForRange(_rangeFrom, _rangeTo);
        }

        private async void ReprintCash_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not Order order) return;

            try
            {
                // Settings and the receipt document are built on the UI thread; only the printer
                // call runs on the thread pool.
                var settings = App.Db.LoadSettings();
                var printerSettings = App.PrintSettings.Load();
                var doc = Native.Services.ReceiptBuilder.BuildCashReceipt(order, settings, 0, null);
                // An exception thrown during printing comes back through the await and lands in
                // the catch below.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    Native.Services.ReceiptPrinter.Print(doc, printerSettings.CashPrinter, printerSettings);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای چاپ: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void ReprintKitchen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not Order order) return;

            try
            {
                var settings = App.Db.LoadSettings();
                var printerSettings = App.PrintSettings.Load();
                var doc = Native.Services.ReceiptBuilder.BuildKitchenReceipt(order, settings);
                await System.Threading.Tasks.Task.Run(() =>
                {
                    Native.Services.ReceiptPrinter.Print(doc, printerSettings.KitchenPrinter, printerSettings);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای چاپ: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LoadReport()
        {
            if (!IsLoaded) return;
            // Custom ranges load only through Apply, so this returns without touching the grid.
            if (RangeCombo.SelectedIndex == CustomRangeIndex) return;

            // Index 0 starts at midnight today, 1 at midnight seven days ago, 2 at midnight thirty
            // days ago; e.g. index 1 at 15:00 on the 20th covers the 13th 00:00 to now.
            int days = RangeCombo.SelectedIndex switch { 0 => 0, 1 => 7, 2 => 30, _ => 0 };
            var from = days == 0 ? DateTime.Today : DateTime.Today.AddDays(-days);
            var to = DateTime.Now;
            LoadReportForRange(from, to);
            // Local data is shown at once and the server fetch runs without being awaited;
            // RefreshFromServerThenReload reloads only if the range is unchanged.
            _ = RefreshFromServerThenReload(from, to);
        }
        private void LoadReportForRange(DateTime from, DateTime to)
        {
            _rangeFrom = from;
            _rangeTo = to;

            var orders = App.Db.GetOrdersInRange(from, to);

            // An empty or missing Tag means every order type passes.
            var selectedTypeTag = (OrderTypeFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            IEnumerable<Order> filtered = string.IsNullOrEmpty(selectedTypeTag)
                ? orders
                : orders.Where(o => o.OrderType == selectedTypeTag);

            var selectedPaymentTag = (PaymentMethodFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // The "unknown" tag keeps orders whose payment method is not one of the four known
            // tags, including a null method.
            if (selectedPaymentTag == "unknown")
            {
                var knownPaymentTags = new[] { "cash", "card_reader", "card_transfer", "credit" };
                filtered = filtered.Where(o => !knownPaymentTags.Contains(o.PaymentMethod));
            }
            else if (!string.IsNullOrEmpty(selectedPaymentTag))
            {
                filtered = filtered.Where(o => o.PaymentMethod == selectedPaymentTag);
            }

            if (CourierFilterCombo.SelectedItem is Courier pickedCourier && pickedCourier.Id != 0)
            {
                filtered = filtered.Where(o => o.CourierId == pickedCourier.Id);
            }

            _filteredOrders = filtered.ToList();

            Grid.ItemsSource = _filteredOrders;

            _orderCountReal = _filteredOrders.Count.ToString();
            // Totals include cancelled orders; "#,0" groups thousands with the current culture,
            // e.g. 1234567 becomes 1,234,567 under an English culture.
            _totalSalesReal = _filteredOrders.Sum(o => o.TotalAmount).ToString("#,0") + " تومان";
            _canceledCountReal = _filteredOrders.Count(o => o.Status == "cancelled").ToString();

            var totalCreditUsed = _filteredOrders.Sum(o => o.CreditUsed);
            var totalDebtPaid = _filteredOrders.Sum(o => o.DebtPaid);
            _creditUsedReal = totalCreditUsed.ToString("#,0") + " تومان";
            _debtPaidReal = totalDebtPaid.ToString("#,0") + " تومان";
            // A credit or debt card shows only when its total is above zero.
            CreditCard.Visibility = totalCreditUsed > 0 ? Visibility.Visible : Visibility.Collapsed;
            DebtCard.Visibility = totalDebtPaid > 0 ? Visibility.Visible : Visibility.Collapsed;

            // بازه‌ی جدید همیشه با پنهان شروع می‌شه، حتی اگر نما قبلاً روشن شده بود
            _summaryRevealed = false;
            ApplySummaryVisibility();
        }
        private void ApplySummaryVisibility()
        {
            OrderCountText.Text = _summaryRevealed ? _orderCountReal : "***";
            TotalSalesText.Text = _summaryRevealed ? _totalSalesReal : "***";
            CanceledCountText.Text = _summaryRevealed ? _canceledCountReal : "***";
            CreditUsedText.Text = _summaryRevealed ? _creditUsedReal : "***";
            DebtPaidText.Text = _summaryRevealed ? _debtPaidReal : "***";
            // The button label follows the same flag so it always offers the opposite state.
            ToggleSummaryButton.Content = _summaryRevealed ? "🙈 پنهان کردن" : "👁 نمایش مبالغ";
        }
        private void ToggleSummary_Click(object sender, RoutedEventArgs e)
        {
            _summaryRevealed = !_summaryRevealed;
            ApplySummaryVisibility();
        }

        private async System.Threading.Tasks.Task RefreshFromServerThenReload(DateTime from, DateTime to)
        {
            // The status text stays visible until the sync returns, whether it succeeded or not.
            SyncStatusText.Visibility = Visibility.Visible;
            var ok = await App.Sync.SyncOrderRangeAsync(from, to);
            SyncStatusText.Visibility = Visibility.Collapsed;
            if (!ok) return;
            // If another load changed the stored range during the await, for example a debounce
            // tick moving the preset end to now, this result is dropped.
            if (_rangeFrom == from && _rangeTo == to) LoadReportForRange(from, to);
        }

        private async void CustomRangeApply_Click(object sender, RoutedEventArgs e)
        {
            var fromVal = FromDatePicker.SelectedDate;
            var toVal = ToDatePicker.SelectedDate;

            if (fromVal == null || toVal == null)
            {
                MessageBox.Show("هر دو تاریخ رو انتخاب کنید.", "توجه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var fromDate = fromVal.Value.Date;
            // Picking the 5th gives 23:59:59 on the 5th as the end, so the whole day is included.
            var toDate = toVal.Value.Date.AddDays(1).AddSeconds(-1); // تا پایان آن روز

            // Because the end is pushed to the day's last second, picking the same day for both
            // dates passes this check.
            if (toDate < fromDate)
            {
                MessageBox.Show("تاریخ «تا» نمی‌تونه قبل از «از» باشه.", "توجه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The local data is shown before the server fetch, so the table is filled even if the
            // fetch fails.
            LoadReportForRange(fromDate, toDate);

            CustomRangeStatusText.Visibility = Visibility.Visible;
            var ok = await App.Sync.SyncOrderRangeAsync(fromDate, toDate);
            CustomRangeStatusText.Visibility = Visibility.Collapsed;

            if (!ok)
            {
                MessageBox.Show("دریافت از سرور ناموفق بود - فقط داده‌ی موجود توی اپ نمایش داده می‌شه.\n" + App.Sync.LastError,
                    "آفلاین", MessageBoxButton.OK, MessageBoxImage.Warning);
                return; // همون داده‌ی لوکال که قبلاً بار شده، کاربر فعلاً همونو می‌بینه
            }

            // اگر توی همین بازه کاربر چیزی تغییر نداده باشه، فقط داده‌ی جدیدتر از سرور رو دوباره می‌خونیم
            if (_rangeFrom == fromDate && _rangeTo == toDate)
                LoadReportForRange(fromDate, toDate);
        }
    }
}
