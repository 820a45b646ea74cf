/*
 * Edits or deletes one existing supplier invoice, identified by the id passed in. Loading fetches
 * the supplier list and the invoice details, fills the supplier combo, date, notes and items
 * editor, and only then enables Save and Delete. Save rebuilds the whole invoice from the form and
 * sends it as an update. Both save and delete close the dialog with a true result on success and
 * enable the buttons again on failure.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using CalnoLor.Native.Views.Accounting;

namespace CalnoLor.Native.Views;

public partial class SupplierInvoiceEditWindow : Window
{
    private readonly int _invoiceId;

    public SupplierInvoiceEditWindow(int invoiceId)
    {
        InitializeComponent();
        _invoiceId = invoiceId;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The buttons start disabled, so nothing can be saved or deleted before the form holds the
        // server's data; if loading fails they stay disabled.
        SaveButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        StatusText.Foreground = Brushes.Gray;
        StatusText.Text = "در حال بارگذاری...";

        try
        {
            var suppliers = await App.Api.GetSuppliersAsync();
            // Suppliers are bound before the invoice is fetched, so the matching Supplier object
            // can be picked by id; if none matches, the combo stays empty and Save refuses.
            SupplierCombo.ItemsSource = suppliers;

            var details = await App.Api.GetSupplierInvoiceDetailsAsync(_invoiceId);
            SupplierCombo.SelectedItem = suppliers.FirstOrDefault(s => s.Id == details.Invoice.SupplierId);

            // A date that cannot be parsed leaves the picker unset, which also blocks saving until
            // a date is chosen.
            if (DateTime.TryParse(details.Invoice.InvoiceDate, out var d))
                InvoiceDate.SelectedDate = d;
            NotesBox.Text = details.Invoice.Notes ?? "";
            ItemsEditor.LoadFrom(details.Items);

            StatusText.Text = "";
            SaveButton.IsEnabled = true;
            DeleteButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            StatusText.Foreground = Brushes.OrangeRed;
            StatusText.Text = "خطا در بارگذاری فاکتور: " + ApiClient.FriendlyErrorMessage(ex);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var supplier = SupplierCombo.SelectedItem as Supplier;
        // Only the rows that ValidItems returns are counted and sent.
        var items = ItemsEditor.ValidItems();

        if (supplier == null || InvoiceDate.SelectedDate == null || items.Count == 0)
        {
            StatusText.Foreground = Brushes.OrangeRed;
            StatusText.Text = "تامین‌کننده، تاریخ و حداقل یک ردیفِ کالا الزامی است.";
            return;
        }

        // The date goes out as yyyy-MM-dd, for example 2024-03-05, and each item keeps the six
        // fields shown, under the snake_case names InvoiceRegistrationView sends.
        var body = new
        {
            supplier_id = supplier.Id,
            invoice_date = InvoiceDate.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            items = items.Select(i => new
            {
                item_name = i.ItemName, quantity = i.Quantity, weight = i.Weight, volume = i.Volume, unit_price = i.UnitPrice, total_price = i.TotalPrice
            }).ToArray(),
            notes = NotesBox.Text.Trim()
        };

        // Both buttons are locked during the request, so a delete cannot overlap the save.
        SaveButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        StatusText.Foreground = Brushes.Gray;
        StatusText.Text = "در حال ذخیره...";
        try
        {
            await App.Api.UpdateSupplierInvoiceAsync(_invoiceId, body);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Foreground = Brushes.OrangeRed;
            StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            SaveButton.IsEnabled = true;
            DeleteButton.IsEnabled = true;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("این فاکتور حذف بشه؟ این عمل قابل بازگشت نیست.",
                "حذف فاکتور", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
            return;

        SaveButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        StatusText.Foreground = Brushes.Gray;
        StatusText.Text = "در حال حذف...";
        try
        {
            await App.Api.DeleteSupplierInvoiceAsync(_invoiceId);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Foreground = Brushes.OrangeRed;
            StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            SaveButton.IsEnabled = true;
            DeleteButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
