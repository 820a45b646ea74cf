/*
 * Computes income, expenses and the net result for a date range. Income comes from locally stored
 * orders once that range has been synced. Expenses come from supplier invoices plus the advances
 * summary fetched from App.Api, and the results are shown in ResultPanel.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting
{
    public partial class IncomeExpenseReportView : UserControl
    {
        public IncomeExpenseReportView()
        {
            InitializeComponent();
            var now = DateTime.Now;
            FromDate.SelectedDate = new DateTime(now.Year, now.Month, 1);
            ToDate.SelectedDate = now;
        }

        private async void ShowReport_Click(object sender, RoutedEventArgs e)
        {
            if (FromDate.SelectedDate == null || ToDate.SelectedDate == null ||
                FromDate.SelectedDate > ToDate.SelectedDate)
            {
                StatusText.Text = "بازه‌ی تاریخ نامعتبر است.";
                return;
            }
            var from = FromDate.SelectedDate.Value.Date;
            // Widens To to the last second of its day, so orders placed that day are included; a
            // To date of day D becomes D at 23:59:59.
            var to = ToDate.SelectedDate.Value.Date.AddDays(1).AddSeconds(-1);

            StatusText.Foreground = Brushes.Gray;
            StatusText.Text = "در حال محاسبه...";
            ResultPanel.Visibility = Visibility.Collapsed;
            try
            {
                // The sync runs first so the local database holds the range's orders before
                // GetOrdersInRange reads them.
                await App.Sync.SyncOrderRangeAsync(from, to);
                // Cancelled orders count neither in income nor in the order count.
                var orders = App.Db.GetOrdersInRange(from, to).Where(o => o.Status != "cancelled").ToList();
                decimal income = orders.Sum(o => o.TotalAmount);

                var invoices = await App.Api.GetSupplierInvoicesByDateRangeAsync(from, to);
                decimal supplierExpense = invoices.Sum(i => i.TotalAmount);

                // Because to ends at 23:59:59 of the last day, its yyyy-MM-dd string is still that
                // day.
                var advSummary = await App.Api.GetAdvancesSummaryAsync(from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                decimal advanceExpense = advSummary.Total;

                decimal expense = supplierExpense + advanceExpense;
                decimal net = income - expense;

                IncomeText.Text = $"{income:#,0} تومان";
                ExpenseText.Text = $"{expense:#,0} تومان";
                NetText.Text = $"{net:#,0} تومان";
                // A negative net is shown in orange-red instead of green.
                NetText.Foreground = net >= 0 ? Brushes.Green : Brushes.OrangeRed;
                OrderCountText.Text = orders.Count.ToString();
                SupplierExpenseText.Text = $"{supplierExpense:#,0} تومان";
                AdvanceExpenseText.Text = $"{advanceExpense:#,0} تومان ({advSummary.Count} فقره)";

                ResultPanel.Visibility = Visibility.Visible;
                StatusText.Text = "";
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }
    }
}
