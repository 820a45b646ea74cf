/*
 * Shows access grants from the API in a grid and reloads them each time the control is loaded.
 * When the current role is head courier, only grants for the courier post are kept. The new-grant
 * button and a double-click on a row open AccessGrantEditWindow as a modal dialog owned by the
 * host window, and the list reloads only when that dialog closes with a true result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting;

public partial class AccessGrantsListView : UserControl
{
    public AccessGrantsListView()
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
            var list = await App.Api.GetAccessGrantsAsync();
            // مدیر واحد پیک فقط مجوزهای پست پیک را میبیند.
            if (RoleAccess.IsHeadCourier)
                list = list.Where(g => g.Post == "پیک").ToList();
            Grid.ItemsSource = list;
            // The no-grants text is set whether or not the list is empty, but it shows only when
            // the list is empty, since visibility alone decides that.
            StatusText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = "مجوزی صادر نشده";
        }
        catch (Exception ex)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "خطا در دریافت اطلاعات: " + ApiClient.FriendlyErrorMessage(ex);
        }
    }

    private async void NewGrant_Click(object sender, RoutedEventArgs e)
    {
        var win = new AccessGrantEditWindow(null) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
            await LoadAsync();
    }

    private async void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no row selected, or with an item that is not an AccessGrant, does
        // nothing.
        if (Grid.SelectedItem is not AccessGrant a) return;
        var win = new AccessGrantEditWindow(a) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
            await LoadAsync();
    }
}
