using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views;

/// <summary>
/// A read-only view of the order it is given, built from that object alone; the order may come
/// from the server, whose ids differ from the local ones.
/// </summary>
public partial class OrderDetailsWindow : Window
{
    public OrderDetailsWindow(Order order)
    {
        InitializeComponent();
        TitleText.Text = "فاکتور " + order.InvoiceNumber;

        // Empty fields (for example the address of a dine-in order) are left out.
        InfoList.ItemsSource = new List<KeyValuePair<string, string?>>
        {
            new("تاریخ", PersianDate.Format(order.CreatedAt, true)),
            new("نوع سفارش", order.OrderTypeLabel),
            new("روش پرداخت", order.PaymentMethodLabel),
            new("وضعیت پرداخت", order.PaymentStatus switch { "paid" => "پرداخت‌شده", "unpaid" => "پرداخت‌نشده", _ => order.PaymentStatus }),
            new("وضعیت", order.Status switch { "open" => "باز", "closed" => "بسته شده", "cancelled" => "لغو شده", _ => order.Status }),
            new("سینک", order.SyncStatusLabel),
            new("مشتری", order.CustomerName),
            new("تلفن", order.CustomerMobile),
            new("آدرس", order.CustomerAddress),
            new("پیک", order.CourierName),
            new("میز", order.TableNumber),
            new("گارسون", order.WaiterName),
        }.Where(p => !string.IsNullOrWhiteSpace(p.Value)).ToList();

        // A missing unit price is worked out from the total and the quantity.
        ItemsGrid.ItemsSource = order.Items.Select(i => new
        {
            i.Name,
            i.Quantity,
            UnitPrice = i.UnitPrice <= 0 && i.Quantity > 0 ? i.Total / i.Quantity : i.UnitPrice,
            i.Total,
        }).ToList();

        // Zero amounts are left out; the total is always shown.
        AmountsList.ItemsSource = new List<KeyValuePair<string, string?>>
        {
            new("تخفیف", Amount(order.DiscountAmount)),
            new("مالیات", Amount(order.TaxAmount)),
            new("کرایه پیک", Amount(order.DeliveryFare)),
            new("اعتبار مصرف‌شده", Amount(order.CreditUsed)),
            new("بدهی پرداخت‌شده", Amount(order.DebtPaid)),
            new("جمع کل", order.TotalAmount.ToString("#,0", CultureInfo.InvariantCulture) + " تومان"),
            new("توضیحات", order.Notes),
        }.Where(p => !string.IsNullOrWhiteSpace(p.Value)).ToList();
    }

    private static string? Amount(decimal value)
        => value == 0 ? null : value.ToString("#,0", CultureInfo.InvariantCulture) + " تومان";

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
