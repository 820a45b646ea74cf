/*
 * Turns an order, or a customer's list of orders, plus the shop settings into a ReceiptDocument, a
 * flat list of typed lines. Each private helper appends exactly one ReceiptLine, so the order of
 * calls is the printed order. The cash receipt and the customer report share the shop header. The
 * cash receipt and the kitchen ticket share the invoice number, the table-or-customer rows and the
 * notes box. App state is reached only through LoadPrinterSettings and SubCodeFromDatabase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using CalnoLor.Native.Models;
using CalnoLor.Native.Views;

namespace CalnoLor.Native.Services;

/// <summary>
/// Builds the receipts that <see cref="ReceiptPrinter"/> prints: the cash invoice, the kitchen
/// ticket and the customer statement. Labels and amounts follow the order screen.
/// </summary>
public static class ReceiptBuilder
{
    /// <summary>
    /// A null printerSettings is loaded from App. afterBalance is printed only when it is above
    /// zero.
    /// </summary>
    public static ReceiptDocument BuildCashReceipt(Order order, AppSettings settings, decimal afterBalance, PrinterSettings printerSettings)
    {
        // This load touches App and so WPF; passing settings in avoids it.
        printerSettings ??= LoadPrinterSettings();
        var doc = new ReceiptDocument();
        AddShopHeader(doc, settings);
        Add(doc, ReceiptLineType.Badge, order.OrderTypeLabel, 11f);

        // The same string is reused for the barcode further down, so the printed number and the
        // barcode always match. An empty InvoiceNumber falls back to the local Id.
        string invoiceNumber = InvoiceNumberOf(order);
        KeyValue(doc, "شماره فاکتور", invoiceNumber);
        KeyValue(doc, "تاریخ", PersianDate.Format(order.CreatedAt, true));
        KeyValue(doc, "روش پرداخت", order.PaymentMethodLabel);
        AddTableOrCustomer(doc, order);
        // Dine-in receipts get neither a subscription code row nor a phone row.
        if (order.OrderType != "dine-in")
        {
            // The order screen fills the subscription code only when it was typed or found; a
            // known customer's saved code is looked up otherwise.
            var subCode = !string.IsNullOrWhiteSpace(order.CustomerSubCode) ? order.CustomerSubCode
                : order.CustomerId.HasValue ? SubCodeFromDatabase(order.CustomerId.Value) : null;
            // KeyValueIfAny drops null or blank values, so a customer with no code gets no row.
            KeyValueIfAny(doc, "کد اشتراک", subCode);
            KeyValueIfAny(doc, "تلفن تماس", order.CustomerMobile);
        }
        // The address box appears only for delivery orders that have a non-blank address.
        if (order.IsDelivery && !string.IsNullOrWhiteSpace(order.CustomerAddress))
            doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.Box, BoxTitle = "آدرس", Text = order.CustomerAddress });

        doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.Space });
        doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.ItemsHeader, Col1 = "نام", Col2 = "تعداد", Col3 = "فی", Col4 = "جمع" });
        foreach (var item in order.Items)
        {
            // The "#,0" format uses the current culture, rounds to whole units and groups
            // thousands. For example, 12500.4 prints as 12,500 under an English culture.
            doc.Lines.Add(new ReceiptLine
            {
                Type = ReceiptLineType.ItemRow,
                Col1 = item.Name,
                Col2 = item.Quantity.ToString(),
                Col3 = item.UnitPrice.ToString("#,0"),
                Col4 = item.Total.ToString("#,0")
            });
        }
        doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.Space });

        // The same rows, in the same order and shown under the same conditions, as the totals of
        // the order screen (PosView.RecomputeTotals).
        KeyValue(doc, "جمع اقلام", Money(order.Items.Sum(i => i.Total)));
        if (order.DiscountAmount > 0) KeyValue(doc, "تخفیف", "-" + Money(order.DiscountAmount));
        if (order.TaxAmount > 0) KeyValue(doc, "مالیات (" + order.TaxRate.ToString("0.##") + "٪)", Money(order.TaxAmount));
        if (order.DeliveryFare > 0) KeyValue(doc, "کرایه پیک", Money(order.DeliveryFare));
        if (order.CreditUsed > 0) KeyValue(doc, "بستانکاری اعمال‌شده", Money(order.CreditUsed));
        if (order.DebtPaid > 0) KeyValue(doc, "تسویه بدهی قبلی", "+" + Money(order.DebtPaid));
        Total(doc, "مبلغ کل", Money(order.TotalAmount));
        // The payable row is total minus credit used plus debt paid. For example, 200000 − 30000 +
        // 50000 gives 220000. It appears only when one of those two is non-zero.
        if (order.CreditUsed > 0 || order.DebtPaid > 0)
            Total(doc, "قابل پرداخت", Money(order.TotalAmount - order.CreditUsed + order.DebtPaid));
        if (afterBalance > 0) KeyValue(doc, "مانده بدهی", Money(afterBalance));

        AddNotes(doc, order);

        // There is no QR line to print, so PrintDeliveryQr has nothing to draw here; the delivery
        // barcode is the invoice barcode.
        if (printerSettings.PrintBarcode || (order.IsDelivery && settings.PrintDeliveryBarcode))
            Add(doc, ReceiptLineType.Barcode, invoiceNumber);

        // Only "text", "image" and "text_image" add a footer. Any other value, including null,
        // prints none.
        var mode = printerSettings.InvoiceFooterMode;
        if (mode == "text" || mode == "text_image")
        {
            doc.Lines.Add(new ReceiptLine
            {
                Type = ReceiptLineType.FooterText,
                Text = printerSettings.InvoiceFooterText,
                FontSize = printerSettings.InvoiceFooterFontSizePt,
                Bold = printerSettings.InvoiceFooterFontBold,
                FontFilePath = printerSettings.InvoiceFooterFontFilePath
            });
        }
        if (mode == "image" || mode == "text_image")
        {
            // For FooterImage, Text holds the image path, and the double width is narrowed to
            // float.
            doc.Lines.Add(new ReceiptLine
            {
                Type = ReceiptLineType.FooterImage,
                Text = printerSettings.InvoiceFooterImagePath,
                ImageWidthMm = (float)printerSettings.InvoiceFooterImageWidthMm
            });
        }
        return doc;
    }

    /// <summary>
    /// The kitchen ticket has no shop header and no prices. Its items table splits the width 80/20
    /// between name and quantity.
    /// </summary>
    public static ReceiptDocument BuildKitchenReceipt(Order order, AppSettings settings)
    {
        var doc = new ReceiptDocument();
        Add(doc, ReceiptLineType.Header, order.OrderTypeLabel, 16f);
        KeyValue(doc, "شماره فاکتور", InvoiceNumberOf(order));
        KeyValue(doc, "تاریخ", PersianDate.Format(order.CreatedAt, true));
        AddTableOrCustomer(doc, order);

        var weights = new[] { 0.8f, 0.2f };
        doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.TableHeader, Cells = new[] { "نام", "تعداد" }, Weights = weights });
        foreach (var item in order.Items)
            doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.TableRow, Cells = new[] { item.Name, item.Quantity.ToString() }, Weights = weights });

        AddNotes(doc, order);
        return doc;
    }

    public static ReceiptDocument BuildCustomerReport(AppSettings settings, string customerName, string subCode, string phone,
        DateTime from, DateTime to, List<Order> orders)
    {
        var doc = new ReceiptDocument();
        AddShopHeader(doc, settings);
        Add(doc, ReceiptLineType.Badge, "گزارش مشتری", 11f);
        KeyValue(doc, "نام", customerName);
        KeyValueIfAny(doc, "کد اشتراک", subCode);
        KeyValueIfAny(doc, "تلفن تماس", phone);
        KeyValue(doc, "از", PersianDate.Format(from));
        KeyValue(doc, "تا", PersianDate.Format(to));
        doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.Space });

        // These six shares add up to 1.0, one per header cell.
        var weights = new[] { 0.07f, 0.2f, 0.18f, 0.13f, 0.2f, 0.22f };
        doc.Lines.Add(new ReceiptLine
        {
            Type = ReceiptLineType.TableHeader,
            Cells = new[] { "#", "شماره فاکتور", "تاریخ", "نوع", "مبلغ", "پرداخت" },
            Weights = weights
        });
        // Index counts from 1 in the order the list is given; the rows are not sorted here.
        var rows = orders.Select((o, i) => new CustomerReportRow { Index = i + 1, Order = o }).ToList();
        foreach (var row in rows)
        {
            doc.Lines.Add(new ReceiptLine
            {
                Type = ReceiptLineType.TableRow,
                Cells = new[]
                {
                    row.Index.ToString(), row.InvoiceNumber, PersianDate.Format(row.CreatedAt), row.OrderTypeLabel,
                    row.TotalAmount.ToString("#,0", CultureInfo.InvariantCulture), row.PaymentLabel
                },
                Weights = weights
            });
        }

        // The sums as CustomerReportView.ShowRows shows them.
        doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.Space });
        KeyValue(doc, "تعداد", rows.Count.ToString());
        Total(doc, "جمع کل", rows.Sum(r => r.TotalAmount).ToString("#,0", CultureInfo.InvariantCulture) + " تومان");
        // A row counts as unpaid only when PaymentStatus equals "unpaid" ignoring case. A null
        // status never counts. For example, orders of 100000 (unpaid) and 50000 (paid) give a
        // total of 150000 and an unpaid sum of 100000.
        KeyValue(doc, "پرداخت‌نشده", rows.Where(r => string.Equals(r.Order.PaymentStatus, "unpaid", StringComparison.OrdinalIgnoreCase))
            .Sum(r => r.TotalAmount).ToString("#,0", CultureInfo.InvariantCulture) + " تومان");
        return doc;
    }

    // App is a WPF Application: these two stay in their own methods so that building a receipt
    // with explicit settings and a known subscription code never loads WPF (the tests run on
    // Mono without it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static PrinterSettings LoadPrinterSettings() => App.PrintSettings.Load();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string SubCodeFromDatabase(int customerId) => App.Db.GetCustomerSubCode(customerId);

    /// <summary>
    /// Uses the server invoice number when there is one, otherwise the local order Id.
    /// </summary>
    private static string InvoiceNumberOf(Order order)
        => !string.IsNullOrEmpty(order.InvoiceNumber) ? order.InvoiceNumber : order.Id.ToString();

    /// <summary>
    /// Uses the current culture, like the item rows, unlike the report rows, which use the
    /// invariant culture.
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("#,0") + " تومان";

    /// <summary>
    /// Each shop line is added only when its setting is non-blank, so an empty site setup prints no
    /// header.
    /// </summary>
    private static void AddShopHeader(ReceiptDocument doc, AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.SiteName)) Add(doc, ReceiptLineType.Header, settings.SiteName, 16f);
        if (!string.IsNullOrWhiteSpace(settings.SiteAddress)) Add(doc, ReceiptLineType.SubHeader, settings.SiteAddress, 9f);
        if (!string.IsNullOrWhiteSpace(settings.SitePhone)) Add(doc, ReceiptLineType.SubHeader, settings.SitePhone, 9f);
    }

    private static void AddTableOrCustomer(ReceiptDocument doc, Order order)
    {
        // The match is exact and case-sensitive, so any other spelling falls to the customer name
        // branch.
        if (order.OrderType == "dine-in")
        {
            KeyValueIfAny(doc, "شماره میز", order.TableNumber);
            KeyValueIfAny(doc, "نام گارسون", order.WaiterName);
        }
        else
        {
            KeyValueIfAny(doc, "نام", order.CustomerName);
        }
    }

    private static void AddNotes(ReceiptDocument doc, Order order)
    {
        if (!string.IsNullOrWhiteSpace(order.Notes))
            doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.Box, BoxTitle = "توضیحات", Text = order.Notes });
    }

    /// <summary>
    /// Text lines default to 9 pt unless a size is passed.
    /// </summary>
    private static void Add(ReceiptDocument doc, ReceiptLineType type, string text, float fontSize = 9f)
        => doc.Lines.Add(new ReceiptLine { Type = type, Text = text, FontSize = fontSize });

    private static void KeyValue(ReceiptDocument doc, string key, string value)
        => doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.KeyValue, Key = key, Value = value });

    private static void KeyValueIfAny(ReceiptDocument doc, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) KeyValue(doc, key, value!);
    }

    /// <summary>
    /// Totals are always 11 pt bold, whatever the caller's other lines use.
    /// </summary>
    private static void Total(ReceiptDocument doc, string key, string value)
        => doc.Lines.Add(new ReceiptLine { Type = ReceiptLineType.Total, Key = key, Value = value, FontSize = 11f, Bold = true });
}
