/*
 * Shows the supplier list fetched from the server. It reloads when the view loads, 300 ms after
 * the last keystroke in the search box, and after an edit or new-supplier dialog returns true. One
 * status line shows the loading text, the empty-list text or the error.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting;

public partial class SuppliersListView : UserControl
{
    /// <summary>
    /// Each keystroke restarts this timer, so a single load runs 300 ms after typing stops.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(300)
    };

    public SuppliersListView()
    {
        InitializeComponent();
        _searchDebounce.Tick += async (_, _) =>
        {
            // Without stopping here, the DispatcherTimer would tick again every 300 ms and reload
            // endlessly.
            _searchDebounce.Stop();
            await LoadAsync();
        };
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "در حال دریافت از سرور...";

        try
        {
            var list = await App.Api.GetSuppliersAsync(SearchBox.Text);
            Grid.ItemsSource = list;
            // The empty-list text is only visible when the list is null or empty; otherwise it is
            // set but hidden.
            StatusText.Visibility = list == null || list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = "تامین‌کننده‌ای ثبت نشده";
        }
        catch (Exception ex)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "خطا در دریافت اطلاعات: " + ApiClient.FriendlyErrorMessage(ex);
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async void NewSupplier_Click(object sender, RoutedEventArgs e)
    {
        var win = new SupplierEditWindow(null) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
            await LoadAsync();
    }

    private async void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is not Supplier s) return;
        var win = new SupplierEditWindow(s) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
            await LoadAsync();
    }
}
