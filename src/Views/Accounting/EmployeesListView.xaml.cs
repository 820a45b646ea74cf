/*
 * Shows every employee from App.Api in a grid and fetches the list each time the control loads.
 * EmployeeEditWindow opens empty from the new button, or with the double-clicked row, and the
 * whole list is reloaded only when the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting
{
    public partial class EmployeesListView : UserControl
    {
        public EmployeesListView()
        {
            InitializeComponent();
            Loaded += async (_, _) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "در حال دریافت از سرور...";
            try
            {
                var list = await App.Api.GetEmployeesAsync();
                Grid.ItemsSource = list;
                // The status line stays up only for an empty list, where it shows the message set
                // next; either way the loading text is replaced.
                StatusText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                StatusText.Text = "کارمندی ثبت نشده";
            }
            catch (Exception ex)
            {
                StatusText.Visibility = Visibility.Visible;
                StatusText.Text = "خطا در دریافت اطلاعات: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private async void NewEmployee_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new EmployeeEditWindow(null) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
                await LoadAsync();
        }

        private async void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Returns when the selected item isn't an Employee, for example when nothing is
            // selected.
            if (Grid.SelectedItem is not Employee emp) return;
            var dialog = new EmployeeEditWindow(emp) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
                await LoadAsync();
        }
    }
}
