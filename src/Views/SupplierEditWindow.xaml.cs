using System;
using System.Windows;
using System.Windows.Media;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views;

public partial class SupplierEditWindow : Window
{
    /// <summary>
    /// Null in create mode; Save_Click and Delete_Click both branch on it.
    /// </summary>
    private readonly int? _existingId;

    /// <summary>
    /// Passing null opens an empty create form. Passing a supplier fills the fields, shows the
    /// delete button and keeps the supplier's id, which decides whether saving creates or updates.
    /// A successful save or delete closes the dialog with a true result so the caller can reload.
    /// </summary>
    public SupplierEditWindow(Supplier? existing)
    {
        InitializeComponent();
        _existingId = existing?.Id;

        if (existing != null)
        {
            TitleText.Text = "ویرایش تامین‌کننده";
            NameBox.Text = existing.Name;
            PhoneBox.Text = existing.Phone ?? "";
            AddressBox.Text = existing.Address ?? "";
            DeleteButton.Visibility = Visibility.Visible;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // The name is checked after trimming, so a name of only spaces counts as empty; address
        // and phone may be blank.
        if (name == "")
        {
            StatusText.Foreground = Brushes.OrangeRed;
            StatusText.Text = "نام تامین‌کننده الزامی است.";
            return;
        }

        // Save is disabled while the call runs, so a second click cannot send a duplicate request;
        // it is enabled again only if the call fails.
        SaveButton.IsEnabled = false;
        StatusText.Foreground = Brushes.Gray;
        StatusText.Text = "در حال ذخیره...";
        try
        {
            if (_existingId == null)
                await App.Api.CreateSupplierAsync(name, AddressBox.Text.Trim(), PhoneBox.Text.Trim());
            else
                await App.Api.UpdateSupplierAsync(_existingId.Value, name, AddressBox.Text.Trim(), PhoneBox.Text.Trim());

            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Foreground = Brushes.OrangeRed;
            StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            SaveButton.IsEnabled = true;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Create mode has no record to delete.
        if (_existingId == null) return;

        if (MessageBox.Show($"تامین‌کننده‌ی «{NameBox.Text}» حذف بشه؟",
                "حذف تامین‌کننده", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;

        // Both buttons stay locked until the delete finishes, so a save cannot run against a
        // record being removed.
        DeleteButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        StatusText.Foreground = Brushes.Gray;
        StatusText.Text = "در حال حذف...";
        try
        {
            await App.Api.DeleteSupplierAsync(_existingId.Value);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Foreground = Brushes.OrangeRed;
            StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            DeleteButton.IsEnabled = true;
            SaveButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
