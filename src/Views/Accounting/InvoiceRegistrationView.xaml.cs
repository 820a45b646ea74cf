/*
 * Collects a supplier, an invoice date, the valid rows from the embedded items editor and optional
 * payment details, then posts them as an anonymous object through
 * App.Api.CreateSupplierInvoiceAsync. The supplier list loads on Loaded and reloads after the
 * new-supplier dialog succeeds, and the current selection is kept by Id. The payment-type combo's
 * string Tag shows the check or card panel. The Tag also decides whether the payment date, amount
 * and check due date are filled or blanked in the payload. A successful post clears the item and
 * payment fields for the next invoice.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting;

/// <summary>
/// Registers a supplier invoice (line items + payment). Uses the shared
/// InvoiceItemsEditor control.
/// </summary>
public partial class InvoiceRegistrationView : UserControl
{
    public InvoiceRegistrationView()
    {
        InitializeComponent();
        InvoiceDate.SelectedDate = DateTime.Now;
        PaymentDate.SelectedDate = DateTime.Now;
        // Errors raised while loading are caught inside LoadSuppliersAsync and shown in
        // StatusText, so this handler does not throw.
        Loaded += async (_, _) => await LoadSuppliersAsync();
    }

    private async Task LoadSuppliersAsync()
    {
        try
        {
            // The selection is captured before ItemsSource is replaced, because the new list holds
            // new Supplier objects. It is matched back by Id, and if that Id is gone the selection
            // becomes null.
            var current = SupplierCombo.SelectedItem as Supplier;
            var list = await App.Api.GetSuppliersAsync(null);
            SupplierCombo.ItemsSource = list;
            if (current != null)
                SupplierCombo.SelectedItem = list.FirstOrDefault(s => s.Id == current.Id);
        }
        catch (Exception ex)
        {
            StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            StatusText.Text = "خطا در دریافت تامین‌کنندگان: " + ApiClient.FriendlyErrorMessage(ex);
        }
    }

    private async void NewSupplier_Click(object sender, RoutedEventArgs e)
    {
        var win = new SupplierEditWindow(null) { Owner = Window.GetWindow(this) };
        // The list is reloaded only when the dialog returns true, so a cancelled dialog leaves the
        // list and selection untouched.
        if (win.ShowDialog() == true)
            await LoadSuppliersAsync();
    }

    private void PaymentType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CheckFieldsPanel == null || CardFieldsPanel == null) return; // fires during InitializeComponent
        // A missing selection or Tag becomes "", which hides both the check panel and the card
        // panel.
        var tag = (PaymentTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        CheckFieldsPanel.Visibility = tag == "check" ? Visibility.Visible : Visibility.Collapsed;
        CardFieldsPanel.Visibility = tag == "card" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: supplier, invoice date, item rows, then payment amount. The
        // first one that fails shows its message and stops.
        var supplier = SupplierCombo.SelectedItem as Supplier;
        var items = ItemsEditor.ValidItems();

        if (supplier == null)
        {
            StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            StatusText.Text = "تامین‌کننده را انتخاب کنید.";
            return;
        }
        if (InvoiceDate.SelectedDate == null)
        {
            StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            StatusText.Text = "تاریخ فاکتور را انتخاب کنید.";
            return;
        }
        if (items.Count == 0)
        {
            StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            StatusText.Text = "حداقل یک ردیف کالا (با نام، مقدار و فی) وارد کنید.";
            return;
        }

        // With an empty Tag the amount text is never used, even when it does not parse, and
        // payment_amount is sent as 0.
        var paymentType = (PaymentTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // Commas are removed first, so "1,250,000" reads as 1250000. With a payment type chosen,
        // an amount that does not parse stops the registration.
        if (!decimal.TryParse(PaymentAmountBox.Text.Trim().Replace(",", ""), out var paymentAmount) && paymentType != "")
        {
            StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            StatusText.Text = "مبلغ پرداخت را درست وارد کنید.";
            return;
        }

        // Dates are formatted with the invariant culture, so the current culture's calendar or
        // digits cannot change the yyyy-MM-dd strings. total_price is sent as already computed by
        // each row.
        var payload = new
        {
            supplier_id = supplier.Id,
            invoice_date = InvoiceDate.SelectedDate!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            items = items.Select(i => new
            {
                item_name = i.ItemName,
                quantity = i.Quantity,
                weight = i.Weight,
                volume = i.Volume,
                unit_price = i.UnitPrice,
                total_price = i.TotalPrice
            }).ToArray(),
            payment_type = paymentType,
            payment_date = paymentType == "" ? "" : PaymentDate.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            payment_amount = paymentType == "" ? 0 : paymentAmount,
            check_number = CheckNumberBox.Text.Trim(),
            check_due_date = paymentType == "check" ? CheckDueDate.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "" : "",
            card_number = CardNumberBox.Text.Trim(),
            notes = NotesBox.Text.Trim()
        };

        // The button stays disabled until finally runs, so further clicks cannot post the same
        // invoice again while the request is pending.
        SubmitButton.IsEnabled = false;
        StatusText.Foreground = System.Windows.Media.Brushes.Gray;
        StatusText.Text = "در حال ثبت فاکتور...";
        try
        {
            await App.Api.CreateSupplierInvoiceAsync(payload);

            StatusText.Foreground = System.Windows.Media.Brushes.Green;
            StatusText.Text = "فاکتور با موفقیت ثبت شد ✅";
            // Supplier and dates stay as they are for the next invoice. Changing the combo index
            // raises SelectionChanged, which re-evaluates which payment panels are visible.
            ItemsEditor.Reset();
            NotesBox.Text = "";
            PaymentTypeCombo.SelectedIndex = 0;
            PaymentAmountBox.Text = "";
            CheckNumberBox.Text = "";
            CardNumberBox.Text = "";
        }
        catch (Exception ex)
        {
            // On failure nothing is cleared, so the user can correct the input and submit again.
            StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
            StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }
}
