/*
 * Sums quantities sold per product name over a whole-day range, using orders stored in App.Db. On
 * first load both pickers default to today and local data is shown. The show button renders local
 * data at once, then awaits a server sync for the same range. It re-renders only if the sync
 * succeeded and _from/_to, which Render records, still match the requested range. Cancelled orders
 * are excluded, and rows are ranked by total quantity.
 */
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalnoLor.Native.Views
{
    /// <summary>گزارشِ محصولاتِ فروخته‌شده: جمعِ تعدادِ هر محصول، بازه‌ی تاریخی دلخواه، مرتب بر اساسِ تعداد.</summary>
    public partial class ProductsReportView : UserControl
    {
        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, so this stops the
        /// pickers being reset to today over the user's choice.
        /// </summary>
        private bool _initialized;          // اولین بار فقط که دارن بازش می‌کنن، خودکار یه بار بازه‌ی پیش‌فرض هارد می‌کنه
        /// <summary>
        /// Written by Render and compared after the sync await to decide whether a second render is
        /// still for the same range.
        /// </summary>
        private DateTime _from, _to;        // بازه‌ی آخرین گزارش

        public ProductsReportView()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                if (_initialized) return;
                _initialized = true;
                FromDatePicker.SelectedDate = DateTime.Today;
                ToDatePicker.SelectedDate = DateTime.Today;
                LoadFromCache();
            };
        }

        private bool TryReadRange(out DateTime from, out DateTime to)
        {
            // Out parameters must be assigned before the early returns.
            from = to = default;
            if (!FromDatePicker.SelectedDate.HasValue || !ToDatePicker.SelectedDate.HasValue)
            {
                System.Windows.MessageBox.Show("هر دو تاریخ رو انتخاب کنید.", "توجه",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return false;
            }
            // The range covers whole days inclusively: 5th to 7th gives 5th 00:00:00 through 7th
            // 23:59:59. A single day therefore never fails the check below.
            from = DateTime.SpecifyKind(FromDatePicker.SelectedDate.Value.Date, DateTimeKind.Local);
            to = DateTime.SpecifyKind(
                ToDatePicker.SelectedDate.Value.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Local);
            if (to < from)
            {
                System.Windows.MessageBox.Show("تاریخ «تا» نمی‌تونه قبل از «از» باشه.", "توجه",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        /// <summary>فقط از روی داده‌ی هارد محاسبه می‌کنه.</summary>
        private void LoadFromCache()
        {
            if (!TryReadRange(out var from, out var to)) return;
            Render(from, to);
        }

        /// <summary>دکمه‌ی «نمایش گزارش» — اول از هارد نشون می‌ده، بعد از سرور می‌گیره، و اگه دریافت موفق بود و بازه عوض نشده بود دوباره می‌سازه.</summary>
        private async void Show_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadRange(out var from, out var to)) return;
            Render(from, to);

            // The button stays disabled while the sync runs, so repeated clicks cannot start
            // overlapping syncs.
            ShowButton.IsEnabled = false;
            StatusText.Text = "در حال دریافت از سرور...";
            var ok = await App.Sync.SyncOrderRangeAsync(from, to);
            ShowButton.IsEnabled = true;

            // On failure the local render already shown is kept and only the status explains it.
            StatusText.Text = ok ? "" : "سرور در دسترس نبود - فقط داده‌ی موجود توی اپ نمایش داده شد.";
            if (ok && _from == from && _to == to) Render(from, to);
        }

        private void Render(DateTime from, DateTime to)
        {
            _from = from;
            _to = to;

            // Both spellings of cancelled are dropped, case-insensitively, and every other status
            // is counted.
            var orders = App.Db.GetOrdersInRange(from, to)
                .Where(o => !string.Equals(o.Status, "cancelled", StringComparison.OrdinalIgnoreCase)
                          && !string.Equals(o.Status, "canceled", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Keys are trimmed names compared ordinally, so case differences give separate rows.
            // Example: "Tea" ×2 and " Tea" ×3 become one row of 5.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var o in orders)
                foreach (var it in o.Items)
                {
                    var name = (it.Name ?? "").Trim();
                    // Items with a null or blank name are not counted.
                    if (name.Length == 0) continue;
                    counts[name] = counts.TryGetValue(name, out var c) ? c + it.Quantity : it.Quantity;
                }

            // Ties in quantity are ordered by name in the current culture, and Index is the
            // 1-based rank after sorting.
            var rows = counts
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.CurrentCulture)
                .Select((kv, i) => new ProductRow { Index = i + 1, Name = kv.Key, Quantity = kv.Value })
                .ToList();

            Grid.ItemsSource = rows;
            // The first figure is the number of distinct products and the second is total units,
            // both grouped with the current culture's separator.
            SummaryText.Text = $"از {PersianDate.Format(from, false)} تا {PersianDate.Format(to, false)}   |   " +
                               $"تعداد محصولِ فروخته‌شده: {rows.Count:#,0}   |   " +
                               $"جمعِ کلِ تعدادِ فروش: {rows.Sum(r => r.Quantity):#,0}";
        }

        /// <summary>
        /// Row shape bound to the report grid.
        /// </summary>
        public class ProductRow
        {
            public int Index { get; set; }
            public string Name { get; set; } = "";
            public int Quantity { get; set; }
        }
    }
}
