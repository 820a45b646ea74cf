/*
 * Requests a supplier invoice report from App.Api for an optional supplier, an optional payment
 * type and a date range. It fills the grid with the returned rows and the summary panel with the
 * invoice count, total, paid and debt figures. The range defaults to the first day of the current
 * month through now. The supplier list loads on Loaded, and a failed load is swallowed so that the
 * report can still run without a supplier filter. The summary panel is hidden while a request runs
 * and shown again only after a successful response.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting;

/// <summary>Supplier invoice report: filter by supplier/payment type/date range.</summary>
public partial class SupplierReportsView : UserControl
{
    public SupplierReportsView()
    {
        InitializeComponent();
        var today = DateTime.Now;
        // For example, opening the view on the 17th of a month starts the range on the 1st of that
        // month.
        FromDate.SelectedDate = new DateTime(today.Year, today.Month, 1);
        ToDate.SelectedDate = today;

        Loaded += async (_, _) =>
        {
            try
            {
                SupplierCombo.ItemsSource = await App.Api.GetSuppliersAsync(null);
            }
            catch { /* list will be empty; reports still work for "all" */ }
        };
    }

    private async void ShowReport_Click(object sender, RoutedEventArgs e)
    {
        // Both dates are required and they may be equal. A reversed range stops here before any
        // request is made.
        if (FromDate.SelectedDate == null || ToDate.SelectedDate == null || FromDate.SelectedDate > ToDate.SelectedDate)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "بازه‌ی تاریخ نامعتبر است.";
            return;
        }

        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "در حال دریافت گزارش...";
        SummaryPanel.Visibility = Visibility.Collapsed;

        try
        {
            // With no selection, either filter is null and is passed to GetSupplierReportsAsync
            // unchanged.
            var supplierId = (SupplierCombo.SelectedItem as Supplier)?.Id;
            var paymentType = (PaymentTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            var result = await App.Api.GetSupplierReportsAsync(
                supplierId,
                paymentType,
                FromDate.SelectedDate!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ToDate.SelectedDate!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                
            Grid.ItemsSource = result.Data;
            
            // Update summary
            CountText.Text = result.Summary.TotalInvoices.ToString();
            // The "#,0" format shows whole numbers with thousands grouping, so 4500000 appears as
            // 4,500,000.
            TotalText.Text = $"{result.Summary.TotalAmount:#,0}";
            PaidText.Text = $"{result.Summary.TotalPaid:#,0}";
            DebtText.Text = $"{result.Summary.TotalDebt:#,0}";
            SummaryPanel.Visibility = Visibility.Visible;
            
            // StatusText is reused here: it stays visible, with the no-results message, only when
            // the report has no rows.
            StatusText.Visibility = result.Data.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = "فاکتوری در این بازه یافت نشد";
        }
        catch (Exception ex)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
        }
    }
}
