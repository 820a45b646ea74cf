/*
 * Lists customers with open credit debts fetched from the server, shows the chosen customer's
 * credit invoices, and settles one, the selected, or all of them with a chosen payment method.
 * Addresses come from locally stored customers, and search filters the cached list without a new
 * request. Each invoice load is tagged with a version counter, so a result that arrives after a
 * newer load or a clear is dropped. A settlement goes to the server, is mirrored into the local
 * database, and is followed by a debtor reload that reselects the customer and refreshes their
 * invoices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    /// <summary>یک ردیف فاکتور نسیه‌ی یک مشتری + وضعیت انتخابش برای تسویه‌ی تکی/گروهی.</summary>
    public class CreditInvoiceRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public int ServerId { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public string OrderTypeLabel { get; set; } = "";
        public decimal TotalAmount { get; set; }
        public Order? Order { get; set; }
        public bool HasOrder => Order != null;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returning early avoids raising PropertyChanged, because each row's subscription
                // recomputes the selection summary.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// گزارش بدهکاران نسیه + تسویه‌ی فاکتورهای نسیه.
    /// </summary>
    public partial class CreditReportView : UserControl
    {
        // جست‌وجو سمت کلاینت روی همین لیست انجام می‌شود.
        private List<DebtorCustomer> _allDebtors = new();
        /// <summary>
        /// The debtor whose invoices are shown; ClearInvoicesPanel resets it to null, and
        /// SettleAsync refuses to run while it is null.
        /// </summary>
        private DebtorCustomer? _selectedDebtor;
        private List<CreditInvoiceRow> _invoices = new();
        /// <summary>
        /// Each invoice load takes a new value and ClearInvoicesPanel bumps it, so a slower earlier
        /// request sees a mismatch and discards its result.
        /// </summary>
        private int _invoicesVersion;
        /// <summary>
        /// True while a settlement is in flight; it disables both settle buttons and makes further
        /// SettleAsync calls return at once.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set around resetting the select-all box so that SelectAll_Changed does not touch the
        /// rows.
        /// </summary>
        private bool _suppressSelectAll;

        public CreditReportView()
        {
            InitializeComponent();
            // یک نوار زوم برای هر دو جدول این صفحه.
            TableZoomBar.Target = DebtorsGrid;
            TableZoomBar.AddTarget(InvoicesGrid);
            // The list is fetched every time Loaded fires, not only on first display.
            Loaded += async (_, _) => await LoadDebtorsAsync();
        }

        // ---- بارگذاری لیست بدهکاران ----
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDebtorsAsync();

        private async Task LoadDebtorsAsync()
        {
            // The current debtor id is kept so the reloaded list can reselect the same customer.
            var keepId = _selectedDebtor?.Id;
            ListStatusText.Foreground = System.Windows.Media.Brushes.Gray;
            ListStatusText.Text = "در حال دریافت از سرور...";
            try
            {
                var result = await App.Api.GetDebtorCustomersAsync(null);
                _allDebtors = result.Data;
                // آدرس مشتری از مشتریان ذخیره‌شده‌ی محلی - بدون درخواست شبکه.
                try
                {
                    // Grouping by Id first keeps ToDictionary from failing on repeated customers,
                    // and the first non-blank address wins. For example, two local rows for id 7
                    // with addresses "A" and "B" give 7 → "A".
                    var addressById = await Task.Run(() => App.Db.GetCustomers(null)
                        .Where(c => !string.IsNullOrWhiteSpace(c.Address))
                        .GroupBy(c => c.Id)
                        .ToDictionary(g => g.Key, g => g.First().Address));
                    // A debtor with no local address gets null, replacing any address already on
                    // the object.
                    foreach (var debtor in _allDebtors)
                        debtor.Address = addressById.TryGetValue(debtor.Id, out var addr) ? addr : null;
                }
                catch { /* خواندن محلی ناموفق بود - ستون آدرس خالی می‌ماند */ }
                TotalDebtsText.Text = result.TotalAllDebts.ToString("#,0", CultureInfo.InvariantCulture);
                ListStatusText.Text = _allDebtors.Count == 0 ? "هیچ مشتری بدهکاری وجود ندارد 🎉" : "";
            }
            catch (Exception ex)
            {
                ListStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
                ListStatusText.Text = "دریافت لیست از سرور ناموفق بود: " + ApiClient.FriendlyErrorMessage(ex);
                // On a failed fetch the filter is not reapplied, so the grid keeps showing its
                // previous rows.
                return;
            }
            ApplyDebtorFilter(keepId);
        }

        private void DebtorSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores text changes raised before the view has loaded and fetched anything.
            if (!IsLoaded) return;
            ApplyDebtorFilter(_selectedDebtor?.Id);
        }

        private void ApplyDebtorFilter(int? keepSelectedId)
        {
            // Name and address match case-insensitively, while mobile, phone and subcode use plain
            // Contains. For example, "0912" matches a mobile of "09121234567".
            var q = DebtorSearchBox.Text.Trim();
            IEnumerable<DebtorCustomer> filtered = _allDebtors;
            if (q.Length > 0)
            {
                filtered = filtered.Where(d =>
                    (d.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (d.Mobile ?? "").Contains(q) ||
                    (d.Uphone ?? "").Contains(q) ||
                    (d.Subcode ?? "").Contains(q) ||
                    (d.Address ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            var list = filtered.ToList();
            DebtorsGrid.ItemsSource = list;

            // Setting SelectedItem raises SelectionChanged, which reloads that debtor's invoices.
            // This is how a settlement refreshes the invoice panel.
            var toSelect = keepSelectedId.HasValue ? list.FirstOrDefault(d => d.Id == keepSelectedId.Value) : null;
            if (toSelect != null)
            {
                DebtorsGrid.SelectedItem = toSelect;
            }
            else if (_selectedDebtor != null && list.All(d => d.Id != _selectedDebtor.Id))
            {
                ClearInvoicesPanel();
            }
        }

        private async void DebtorsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as after ItemsSource is replaced, is ignored, so the invoice
            // panel keeps its content until ClearInvoicesPanel runs.
            if (DebtorsGrid.SelectedItem is not DebtorCustomer debtor)
                return;
            _selectedDebtor = debtor;
            await LoadInvoicesAsync(debtor);
        }

        // ---- فاکتورهای نسیه‌ی مشتریِ انتخاب‌شده ----
        // سفارش‌های کامل (برای جزئیات و چاپ) هم در همین درخواست دریافت می‌شوند.
        private async Task LoadInvoicesAsync(DebtorCustomer debtor)
        {
            var version = ++_invoicesVersion;
            InvoicesTitle.Text = $"فاکتورهای نسیه‌ی {debtor.Name}";
            InvoicesSubtitle.Text = "در حال دریافت...";
            InvoicesGrid.ItemsSource = null;
            // This line runs before the first await, so it clears the status as soon as a load
            // begins. SettleAsync restores its message after the reload for this reason.
            ActionStatusText.Text = "";

            CustomerCreditOrdersResult ordersResult;
            try
            {
                ordersResult = await App.Api.GetCustomerCreditOrdersAsync(debtor.Id, full: true);
                if (version != _invoicesVersion) return;

                // اگر قیمت واحد آیتمی نیامده باشد، از جمع و تعداد محاسبه می‌شود.
                foreach (var o in ordersResult.Orders)
                    foreach (var it in o.Items)
                        if (it.UnitPrice <= 0 && it.Quantity > 0) it.UnitPrice = it.Total / it.Quantity;
                var ordersById = ordersResult.Orders.ToDictionary(o => o.Id, o => o);
                // Rows are ordered oldest first. A row whose id has no matching full order gets a
                // null Order, which makes the details and print handlers do nothing.
                _invoices = ordersResult.Data
                    .OrderBy(d => d.CreatedAt)
                    .Select(d => new CreditInvoiceRow
                    {
                        ServerId = d.Id,
                        InvoiceNumber = d.InvoiceNumber,
                        CreatedAt = d.CreatedAt,
                        OrderTypeLabel = OrderTypeLabelOf(d.OrderType),
                        TotalAmount = d.TotalAmount,
                        Order = ordersById.TryGetValue(d.Id, out var order) ? order : null,
                    })
                    .ToList();
                foreach (var r in _invoices)
                    r.PropertyChanged += (_, _) => UpdateSelectionSummary();

                InvoicesGrid.ItemsSource = _invoices;
                InvoicesSubtitle.Text = _invoices.Count + " فاکتور - جمع بدهی: "
                    + ordersResult.TotalDebt.ToString("#,0", CultureInfo.InvariantCulture) + " تومان"
                    + (string.IsNullOrWhiteSpace(debtor.Address) ? "" : "  |  📍 " + debtor.Address);
                // Resetting select-all for the new rows is wrapped in the suppress flag, so
                // SelectAll_Changed does not loop over _invoices.
                _suppressSelectAll = true;
                SelectAllCheck.IsChecked = false;
                _suppressSelectAll = false;
                UpdateSelectionSummary();
            }
            catch (Exception ex)
            {
                if (version != _invoicesVersion) return;
                InvoicesSubtitle.Text = "خطا در دریافت فاکتورها: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private void ClearInvoicesPanel()
        {
            // Bumping the version makes any invoice request still in flight discard its result
            // instead of refilling the cleared panel.
            _invoicesVersion++;
            _selectedDebtor = null;
            _invoices = new List<CreditInvoiceRow>();
            InvoicesGrid.ItemsSource = null;
            InvoicesTitle.Text = "یک مشتری بدهکار را از لیست انتخاب کن";
            InvoicesSubtitle.Text = "";
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Any order type other than these three is shown as "؟".
        /// </summary>
        private static string OrderTypeLabelOf(string type) => type switch
        {
            "dine-in" => "سالن", "takeaway" => "بیرون‌بر", "delivery" => "پیک", _ => "؟"
        };

        // ---- انتخاب گروهی ----
        private void SelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressSelectAll) return;
            var newValue = SelectAllCheck.IsChecked == true;
            // Each row setter that actually changes a value raises PropertyChanged, so the summary
            // is recomputed once per changed row.
            foreach (var row in _invoices) row.IsSelected = newValue;
        }

        private void UpdateSelectionSummary()
        {
            var selected = _invoices.Where(r => r.IsSelected).ToList();
            SelectionSummary.Text = selected.Count == 0
                ? ""
                : selected.Count + " فاکتور انتخاب شده - " + selected.Sum(r => r.TotalAmount).ToString("#,0", CultureInfo.InvariantCulture) + " تومان";
            // Both settle buttons stay disabled while _busy is true. Select-all settling needs at
            // least one selected row, and settle-all needs at least one row.
            SettleSelectedButton.IsEnabled = !_busy && selected.Count > 0;
            SettleAllButton.IsEnabled = !_busy && _invoices.Count > 0;
        }

        // ---- عملیات روی هر فاکتور (ردیف جدول) ----
        private void ShowDetails_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is its grid row. Rows without a full order do
            // nothing here.
            if ((sender as FrameworkElement)?.DataContext is not CreditInvoiceRow row || row.Order == null) return;
            new OrderDetailsWindow(row.Order) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private async void PrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not CreditInvoiceRow row || row.Order == null) return;
            // چاپ رسید روی پرینتر صندوق طبق تنظیمات چاپ.
            try
            {
                var settings = App.Db.LoadSettings();
                var printerSettings = App.PrintSettings.Load();
                var doc = ReceiptBuilder.BuildCashReceipt(row.Order, settings, 0m, null);
                // The print call runs on a worker thread so the UI stays responsive while the
                // printer is driven.
                await Task.Run(() => ReceiptPrinter.Print(doc, printerSettings.CashPrinter, printerSettings));
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای چاپ: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void SettleOne_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not CreditInvoiceRow row) return;
            await SettleAsync(new List<CreditInvoiceRow> { row });
        }

        private async void SettleSelected_Click(object sender, RoutedEventArgs e)
        {
            await SettleAsync(_invoices.Where(r => r.IsSelected).ToList());
        }

        private async void SettleAll_Click(object sender, RoutedEventArgs e) => await SettleAsync(_invoices.ToList());

        /// <summary>
        /// تسویه‌ی گروهی فاکتورها با یک روش پرداخت. بعد از تأیید سرور، همان تغییر روی
        /// داده‌ی محلی هم اعمال می‌شود تا بدون همگام‌سازی کامل حساب‌ها بلافاصله درست شوند.
        /// </summary>
        private async Task SettleAsync(List<CreditInvoiceRow> rows)
        {
            // Guards against starting a settlement while another is running, with no debtor
            // selected, or with an empty list. The debtor is captured so a later selection change
            // does not alter the target.
            if (_busy || _selectedDebtor == null || rows.Count == 0) return;
            var debtor = _selectedDebtor;
            var methodItem = MethodCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // When no combo item is selected or its Tag is not a string, the method falls back to
            // "cash" with the label "نقد".
            var method = methodItem?.Tag as string ?? "cash";
            var methodLabel = methodItem?.Content as string ?? "نقد";
            var total = rows.Sum(r => r.TotalAmount);
            var answer = MessageBox.Show(
                $"{rows.Count} فاکتور نسیه‌ی «{debtor.Name}» به مبلغ {total.ToString("#,0", CultureInfo.InvariantCulture)} تومان" +
                $" با روش «{methodLabel}» تسویه بشه؟",
                "تأیید تسویه",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            _busy = true;
            UpdateSelectionSummary();
            ActionStatusText.Foreground = System.Windows.Media.Brushes.Gray;
            ActionStatusText.Text = "در حال تسویه...";
            try
            {
                var ids = rows.Select(r => r.ServerId).ToList();
                var settle = await App.Api.SettleCustomerDebtsAsync(debtor.Id, method, ids);
                // If the server returns no settled ids, all requested ids are treated as settled.
                // For example, requesting [4, 9] with an empty reply marks both 4 and 9 locally.
                var settled = settle.SettledOrderIds.Count > 0 ? settle.SettledOrderIds : ids;
                await Task.Run(() => App.Db.MarkOrdersSettled(settled, method));
                ActionStatusText.Foreground = System.Windows.Media.Brushes.SeaGreen;
                ActionStatusText.Text = "✅ " + settle.UpdatedOrders.ToString() + " فاکتور تسویه شد ("
                    + settle.TotalSettled.ToString("#,0", CultureInfo.InvariantCulture) + " تومان)";
            }
            catch (Exception ex)
            {
                // _busy is reset here because the return skips the reset that follows the try
                // block.
                _busy = false;
                UpdateSelectionSummary();
                ActionStatusText.Text = "";
                MessageBox.Show("تسویه ناموفق بود:\n" + ApiClient.FriendlyErrorMessage(ex),
                    "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _busy = false;
            // پیام موفقیت بعد از بارگذاری دوباره‌ی لیست حفظ می‌شود.
            var savedStatus = ActionStatusText.Text;
            // The reload reselects the debtor, which restarts the invoice load and clears
            // ActionStatusText. The saved message is therefore written back afterwards. If the
            // debtor no longer owes anything, the panel is cleared instead.
            await LoadDebtorsAsync();
            ActionStatusText.Foreground = System.Windows.Media.Brushes.SeaGreen;
            ActionStatusText.Text = savedStatus;
        }
    }
}
