/*
 * Builds cash receipts, kitchen tickets and customer statements with ReceiptBuilder from fixed
 * orders, and checks their lines by type and key. It also checks the Code128 encoder used for the
 * invoice barcode. Amounts are shown with thousands separators and a currency word. ValueOf
 * fetches the one line with a given key, so each label must appear exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class ReceiptTests
{
    /// <summary>
    /// A delivery order with two items, a discount, tax, a courier fare and a stored total. Its
    /// customer fields feed the sub-code and address lines.
    /// </summary>
    private static Order DeliveryOrder() => new Order
    {
        InvoiceNumber = "L-3F2A9C1B", OrderType = "delivery", PaymentMethod = "cash",
        CustomerId = 7, CustomerSubCode = "S-12", CustomerName = "رضا", CustomerMobile = "09120000000",
        CustomerAddress = "خیابان آزادی", CreatedAt = new DateTime(2024, 3, 20, 12, 30, 0),
        Items = new List<OrderItem>
        {
            new OrderItem { Name = "پیتزا", Quantity = 2, UnitPrice = 150000, Total = 300000 },
            new OrderItem { Name = "نوشابه", Quantity = 1, UnitPrice = 25000, Total = 25000 }
        },
        DiscountAmount = 25000, TaxRate = 9, TaxAmount = 27000, DeliveryFare = 40000, TotalAmount = 342000
    };

    /// <summary>
    /// Single throws when the key is missing or repeated, so each lookup also checks that the line
    /// appears exactly once.
    /// </summary>
    private static string ValueOf(ReceiptDocument doc, string key) => doc.Lines.Single(l => l.Key == key).Value;

    [Fact]
    public void CashReceiptCarriesItemsAmountsBarcodeAndFooterPerMode()
    {
        var order = DeliveryOrder();
        var printer = new PrinterSettings { InvoiceFooterMode = "text_image", InvoiceFooterText = "ممنون", InvoiceFooterImagePath = "footer.png" };
        var doc = ReceiptBuilder.BuildCashReceipt(order, new AppSettings { SiteName = "کافه" }, 0m, printer);

        // Each item row is name, quantity, unit price and line total, for example 2 × 150,000 =
        // 300,000 for the first item.
        Assert.Equal(new[] { "پیتزا|2|150,000|300,000", "نوشابه|1|25,000|25,000" },
            doc.Lines.Where(l => l.Type == ReceiptLineType.ItemRow).Select(l => $"{l.Col1}|{l.Col2}|{l.Col3}|{l.Col4}"));
        // The subtotal sums the item totals: 300,000 + 25,000 = 325,000.
        Assert.Equal("325,000 تومان", ValueOf(doc, "جمع اقلام"));
        // The discount is shown with a minus sign.
        Assert.Equal("-25,000 تومان", ValueOf(doc, "تخفیف"));
        // The tax line shows TaxAmount, with TaxRate in its label.
        Assert.Equal("27,000 تومان", ValueOf(doc, "مالیات (9٪)"));
        Assert.Equal("40,000 تومان", ValueOf(doc, "کرایه پیک"));
        // The total line shows the order's TotalAmount as stored.
        Assert.Equal("342,000 تومان", ValueOf(doc, "مبلغ کل"));
        Assert.Equal("S-12", ValueOf(doc, "کد اشتراک"));
        Assert.Contains(doc.Lines, l => l.Type == ReceiptLineType.Box && l.Text == "خیابان آزادی");
        // With no credit used, no debt paid and a debt argument of zero, the payable line and the
        // remaining-debt line are both left out.
        Assert.DoesNotContain(doc.Lines, l => l.Key == "قابل پرداخت" || l.Key == "مانده بدهی");

        // Barcode of the invoice number, then the footer text and image under it.
        var tail = doc.Lines.SkipWhile(l => l.Type != ReceiptLineType.Barcode).ToList();
        // The barcode comes after every other line except the footer, and for text_image the
        // footer text comes before the image.
        Assert.Equal(new[] { ReceiptLineType.Barcode, ReceiptLineType.FooterText, ReceiptLineType.FooterImage }, tail.Select(l => l.Type).ToArray());
        Assert.Equal("L-3F2A9C1B", tail[0].Text);
        // Encode gives null for text it cannot encode, so this checks that the invoice number can
        // be printed as a barcode.
        Assert.NotNull(Code128.Encode(tail[0].Text));
        Assert.Equal("ممنون", tail[1].Text);
        // Footer text uses font size 9, and the footer image is 26 mm wide.
        Assert.Equal(9f, tail[1].FontSize);
        Assert.Equal(26f, tail[2].ImageWidthMm);

        printer.PrintBarcode = false;
        // With the barcode off, each footer mode yields only its own footer lines: none, text
        // only, or image only.
        foreach (var (mode, expected) in new[] { ("none", ""), ("text", "FooterText"), ("image", "FooterImage") })
        {
            printer.InvoiceFooterMode = mode;
            doc = ReceiptBuilder.BuildCashReceipt(order, new AppSettings(), 0m, printer);
            Assert.Equal(expected, string.Join(",", doc.Lines.Select(l => l.Type)
                .Where(t => t is ReceiptLineType.Barcode or ReceiptLineType.FooterText or ReceiptLineType.FooterImage)));
        }
    }

    [Fact]
    public void CashReceiptShowsDebtSettlementAndOnlyAPositiveRemainingDebt()
    {
        var order = DeliveryOrder();
        // Payable is TotalAmount plus DebtPaid minus CreditUsed: 342,000 + 100,000 − 42,000 =
        // 400,000.
        order.CreditUsed = 42000;
        order.DebtPaid = 100000;
        var doc = ReceiptBuilder.BuildCashReceipt(order, new AppSettings(), 50000m, new PrinterSettings());
        Assert.Equal("+100,000 تومان", ValueOf(doc, "تسویه بدهی قبلی"));
        Assert.Equal("400,000 تومان", ValueOf(doc, "قابل پرداخت"));
        // The fourth argument, 50,000, appears as the remaining debt.
        Assert.Equal("50,000 تومان", ValueOf(doc, "مانده بدهی"));

        // A negative debt argument leaves the remaining-debt line out.
        doc = ReceiptBuilder.BuildCashReceipt(order, new AppSettings(), -30000m, new PrinterSettings());
        Assert.DoesNotContain(doc.Lines, l => l.Key == "مانده بدهی");
    }

    [Fact]
    public void KitchenTicketCarriesItemsWithoutPrices()
    {
        var doc = ReceiptBuilder.BuildKitchenReceipt(DeliveryOrder(), new AppSettings());
        // Kitchen rows are table rows with only the name and quantity.
        Assert.Equal(new[] { "پیتزا|2", "نوشابه|1" },
            doc.Lines.Where(l => l.Type == ReceiptLineType.TableRow).Select(l => string.Join("|", l.Cells)));
        var texts = doc.Lines.SelectMany(l => new[] { l.Text, l.Value, l.Col3, l.Col4 }.Concat(l.Cells ?? new string[0]));
        // Neither the currency word nor any run of three zeros may appear in any text, value,
        // price column or cell.
        Assert.DoesNotContain(texts, t => t != null && (t.Contains("تومان") || t.Contains("000")));
        // Kitchen tickets carry no barcode and no footer.
        Assert.DoesNotContain(doc.Lines, l => l.Type is ReceiptLineType.Barcode or ReceiptLineType.FooterText or ReceiptLineType.FooterImage);
    }

    [Fact]
    public void CustomerStatementSumsMatchItsOrders()
    {
        // The third order's status is capitalised and its method is unspecified, so the unpaid
        // match ignores case.
        var orders = new List<Order>
        {
            new Order { InvoiceNumber = "101", TotalAmount = 120000, PaymentStatus = "paid", PaymentMethod = "cash" },
            new Order { InvoiceNumber = "102", TotalAmount = 80000, PaymentStatus = "unpaid", PaymentMethod = "credit" },
            new Order { InvoiceNumber = "103", TotalAmount = 5500, PaymentStatus = "Unpaid", PaymentMethod = "unspecified" }
        };
        var doc = ReceiptBuilder.BuildCustomerReport(new AppSettings(), "رضا", "S-12", "0912", DateTime.Today.AddDays(-7), DateTime.Today, orders);

        var rows = doc.Lines.Where(l => l.Type == ReceiptLineType.TableRow).ToList();
        // Cell 1 of each row is the invoice number, in input order.
        Assert.Equal(new[] { "101", "102", "103" }, rows.Select(r => r.Cells[1]));
        // Cell 5 gives cash paid, credit unpaid and other unpaid orders each their own label.
        Assert.Equal(new[] { "نقدی", "نسیه (پرداخت‌نشده)", "پرداخت‌نشده" }, rows.Select(r => r.Cells[5]));
        Assert.Equal("3", ValueOf(doc, "تعداد"));
        // The sum of all totals: 120,000 + 80,000 + 5,500 = 205,500.
        Assert.Equal("205,500 تومان", ValueOf(doc, "جمع کل"));
        // The unpaid sum counts both the lower-case and the capitalised status: 80,000 + 5,500 =
        // 85,500.
        Assert.Equal("85,500 تومان", ValueOf(doc, "پرداخت‌نشده"));
    }

    [Fact]
    public void Code128EncodesCodeSetBWithCheckSymbol()
    {
        // "AB" in code set B: start B (104) 211214, 'A' = 33 -> 111323, 'B' = 34 -> 131123,
        // check (104 + 33*1 + 34*2) % 103 = 102 -> 411131, stop 2331112.
        var expected = "211214" + "111323" + "131123" + "411131" + "2331112";
        // Encode returns the bar and space widths as a sequence of digits. Persian text and an
        // empty string give null.
        Assert.Equal(expected.Select(c => c - '0'), Code128.Encode("AB"));
        Assert.Null(Code128.Encode("فاکتور"));
        Assert.Null(Code128.Encode(""));
    }
}
