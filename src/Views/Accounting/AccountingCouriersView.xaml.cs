/*
 * Lists couriers from the API's live courier call in a grid and lets the user add a courier or
 * edit one through CourierEditWindow. LoadAsync runs on every Loaded event and again after any
 * dialog that closes with a true result. A single status line covers loading, an empty list and
 * errors.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting;

public partial class AccountingCouriersView : UserControl
{
    public AccountingCouriersView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "در حال دریافت از سرور...";

        try
        {
            var list = await App.Api.GetCouriersLiveAsync();
            Grid.ItemsSource = list;
            // StatusText stays visible only when the list is empty, and then its text becomes the
            // no-couriers message; otherwise the filled grid shows alone.
            StatusText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = "پیکی ثبت نشده";
        }
        catch (Exception ex)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "خطا در دریافت اطلاعات: " + ApiClient.FriendlyErrorMessage(ex);
        }
    }

    private async void NewCourier_Click(object sender, RoutedEventArgs e)
    {
        var win = new CourierEditWindow(null) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
            await LoadAsync();
    }

    private async void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is not Courier c) return;
        var win = new CourierEditWindow(c) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
            await LoadAsync();
    }
}
