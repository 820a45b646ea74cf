using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Views;

/// <summary>
/// Edits an order's type, payment method and status. The local row is always updated; the server
/// only when the order has a server id.
/// </summary>
public partial class OrderQuickEditWindow : Window
{
    private readonly Order _order;

    public OrderQuickEditWindow(Order order)
    {
        InitializeComponent();
        _order = order;
        TitleText.Text = "فاکتور " + order.InvoiceNumber;
        Select(OrderTypeCombo, order.OrderType);
        Select(PaymentMethodCombo, order.PaymentMethod);
        Select(StatusCombo, order.Status);
    }

    /// <summary>
    /// A value that is not among the choices leaves the box empty, and saving then keeps it.
    /// </summary>
    private static void Select(ComboBox combo, string value)
        => combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == value);

    private static string Selected(ComboBox combo, string current)
        => (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? current;

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        string orderType = Selected(OrderTypeCombo, _order.OrderType);
        string paymentMethod = Selected(PaymentMethodCombo, _order.PaymentMethod);
        string status = Selected(StatusCombo, _order.Status);
        if (orderType == _order.OrderType && paymentMethod == _order.PaymentMethod && status == _order.Status)
        {
            DialogResult = false;
            return;
        }

        SaveButton.IsEnabled = false;
        StatusText.Foreground = Brushes.Gray;
        StatusText.Text = "در حال ذخیره...";
        App.Db.UpdateOrderTypePaymentStatus(_order.Id, orderType, paymentMethod, status);
        if (_order.ServerId is int sid &&
            !await App.Api.UpdateOrderAsync(sid, new { order_type = orderType, payment_method = paymentMethod, status }))
        {
            MessageBox.Show("تغییر محلی ثبت شد ولی ارسالش به سرور ناموفق بود.", "خطا",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
