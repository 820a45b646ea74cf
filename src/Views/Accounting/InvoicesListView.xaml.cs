using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting;

/// <summary>Supplier-invoices list with date-range + supplier filter.</summary>
public partial class InvoicesListView : UserControl
{
    /// <summary>
    /// While true, cache refreshes from background sync or supplier changes are ignored so they do
    /// not replace the fetched range.
    /// </summary>
    private bool _customRange = false; // true when user applied a custom date range

    public InvoicesListView()
    {
        InitializeComponent();
        // AddDays(-29) through now covers 30 calendar days including today; it matches the 30
        // passed to the sync calls.
        FromDate.SelectedDate = DateTime.Today.AddDays(-29);
        ToDate.SelectedDate = DateTime.Now;

        Loaded += async (_, _) => await InitAsync();
        // Unsubscribes on Unloaded because App.Sync outlives the view; Loaded subscribes again, so
        // each load has exactly one handler.
        Unloaded += (_, _) => App.Sync.SupplierInvoicesUpdated -= Sync_SupplierInvoicesUpdated;
    }

    private async Task InitAsync()
    {
        App.Sync.SupplierInvoicesUpdated += Sync_SupplierInvoicesUpdated;

        // Load suppliers for filter — don't fail if this errors
        try
        {
            SupplierCombo.ItemsSource = await App.Api.GetSuppliersAsync(null);
        }
        catch { }

        // Show cached data first (instant, offline support), unless a custom range is on screen
        if (!_customRange) LoadFromLocalCache();

        // Silently sync the last 30 days from the API in the background.
        _ = App.Sync.EnsureRecentSupplierInvoicesCachedAsync(SyncService.RecentOrdersRetentionDays);
    }

    private void Sync_SupplierInvoicesUpdated(object? sender, EventArgs e)
    {
        // Background sync completed — refresh local cache silently
        Dispatcher.Invoke(() =>
        {
            if (!_customRange)
                LoadFromLocalCache();
        });
    }

    private void LoadFromLocalCache()
    {
        var supplierId = (SupplierCombo.SelectedItem as Supplier)?.Id;
        // Always the fixed 30-day window, whatever the date pickers show; the pickers are used
        // only by ApplyRange_Click.
        var from = DateTime.Today.AddDays(-29);
        var to = DateTime.Now;
        var invoices = App.Db.GetSupplierInvoicesInRange(from, to, supplierId);
        Grid.ItemsSource = invoices;
        StatusText.Visibility = invoices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty message is set every time but only shown when the cache gives no rows.
        StatusText.Text = "فاکتوری در ۳۰ روز اخیر ثبت نشده";
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Switching supplier re-filters the cached 30-day window
        if (!_customRange) LoadFromLocalCache();
    }

    private async void ApplyRange_Click(object sender, RoutedEventArgs e)
    {
        if (FromDate.SelectedDate == null || ToDate.SelectedDate == null ||
            FromDate.SelectedDate > ToDate.SelectedDate)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "بازه‌ی تاریخ نامعتبر است.";
            return;
        }

        // Set before the fetch, so background refreshes stay blocked even if the request then
        // fails.
        _customRange = true;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "در حال دریافت...";
        try
        {
            var supplierId = (SupplierCombo.SelectedItem as Supplier)?.Id;
            var from = FromDate.SelectedDate!.Value;
            var to = ToDate.SelectedDate!.Value;

            var rows = await App.Api.GetSupplierInvoicesByDateRangeAsync(from, to, supplierId);

            Grid.ItemsSource = rows;

            // Store custom-range invoices in the local db
            App.Db.UpsertSupplierInvoices(rows);
            StatusText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = "فاکتوری در این بازه یافت نشد";
        }
        catch (Exception ex)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
        }
    }

    /// <summary>Refresh: re-pull the cached 30-day window and show it —
    ///  clears any custom date range.</summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _customRange = false;
        // Waits for the sync here, unlike InitAsync, so the cache read below sees the fresh data.
        await App.Sync.EnsureRecentSupplierInvoicesCachedAsync(SyncService.RecentOrdersRetentionDays);
        LoadFromLocalCache();
    }

    private async void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!(Grid.SelectedItem is SupplierInvoice inv)) return;
        var win = new SupplierInvoiceEditWindow(inv.Id) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
        {
            // Re-runs the custom-range fetch so the edited invoice shows within the range the user
            // chose.
            if (_customRange) ApplyRange_Click(sender, e);
            else
            {
                // Re-pull the 30-day cached window, then re-show it —
                // the same path the Refresh button uses.
                await App.Sync.EnsureRecentSupplierInvoicesCachedAsync(SyncService.RecentOrdersRetentionDays);
                LoadFromLocalCache();
            }
        }
    }
}
