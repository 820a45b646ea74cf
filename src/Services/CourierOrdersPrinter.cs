/*
 * Prints one courier's orders with System.Drawing printing. Print sets up a PrintDocument whose
 * PrintPage handler calls RenderPage with the index of the next unprinted order. RenderPage draws
 * as many rows as fit and returns the new index, and pages keep coming while that index is below
 * the order count. The title and range label appear only on the first page and the column headers
 * on every page. The totals per payment method and the grand total appear only once the last order
 * has been drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Services;

/// <summary>
/// Prints the list of orders handed to one courier, one line per order, with
/// totals per payment method on the last page.
/// </summary>
public static class CourierOrdersPrinter
{
    public static void Print(string courierName, string rangeLabel, List<Order> orders, string printerName)
    {
        using var doc = new PrintDocument();
        // A blank printerName leaves the system default printer selected. A name that matches no
        // usable printer makes IsValid false, so the method throws before anything is sent.
        if (!string.IsNullOrWhiteSpace(printerName)) doc.PrinterSettings.PrinterName = printerName;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"پرینتر «{printerName}» پیدا نشد یا در دسترس نیست.");

        // StandardPrintController sends the job without the progress dialog that the default
        // controller shows.
        doc.PrintController = new StandardPrintController();

        // The handler captures index, which carries the position of the next order from one
        // PrintPage call to the next.
        int index = 0;
        doc.PrintPage += (s, e) =>
        {
            index = RenderPage(e, courierName, rangeLabel, orders, index);
            // With an empty list the first page draws the headers and totals, and 0 < 0 is false,
            // so exactly one page prints.
            e.HasMorePages = index < orders.Count;
        };
        doc.Print();
    }

    /// <summary>
    /// Returns the index of the first order not drawn, which equals orders.Count once every order
    /// has been placed.
    /// </summary>
    private static int RenderPage(PrintPageEventArgs e, string courierName, string rangeLabel, List<Order> orders, int startIndex)
    {
        var g = e.Graphics;
        var bounds = e.MarginBounds;
        float top = bounds.Top;
        const float rowH = 20f;
        // Order rows advance by the full 34-unit cell height, so a wrapped second line of text
        // stays inside its own row.
        const float cellH = 34f;
        // This space is kept free at the bottom of every page, including pages that do not show
        // the totals.
        const float footerHeight = 110f;

        using var titleFont = new Font("Tahoma", 15f, FontStyle.Bold);
        using var smallFont = new Font("Tahoma", 10f, FontStyle.Regular);
        using var boldFont  = new Font("Tahoma", 10f, FontStyle.Bold);      // header row only
        using var rowFont   = new Font("Tahoma", 9.5f, FontStyle.Regular);
        using var center = new StringFormat { Alignment = StringAlignment.Center, FormatFlags = StringFormatFlags.DirectionRightToLeft};
        using var right  = new StringFormat { Alignment = StringAlignment.Far,    FormatFlags = StringFormatFlags.DirectionRightToLeft};
        Brush brush = Brushes.Black;

        // Page header — first page only.
        if (startIndex == 0)
        {
            g.DrawString($"لیست سفارش\u200Cهای پیک: {courierName}", titleFont, brush,
                new RectangleF(bounds.Left, top, bounds.Width, 26f), center);
            top += 30f;
            g.DrawString(rangeLabel, smallFont, brush, new RectangleF(bounds.Left, top, bounds.Width, 20f), center);
            top += 30f;
        }

        // Columns from right to left: invoice 15%, customer 20%, address 40%, date 25%.
        float wInvoice = bounds.Width * 0.15f;    // invoice number — narrowest, rightmost
        float wCustomer = bounds.Width * 0.20f;   // customer name
        float wAddress = bounds.Width * 0.40f;    // address — widest
        float wDate = bounds.Width * 0.25f;       // date — leftmost

        void DrawRow(float rowY, string invoice, string customer, string address, string date, Font f)
        {
            // Cells are placed from the right margin leftward for right-to-left text, and the four
            // widths add up to the full margin width.
            float x = bounds.Right;
            x -= wInvoice;  g.DrawString(invoice,  f, brush, new RectangleF(x, rowY, wInvoice,  cellH), right);
            x -= wCustomer; g.DrawString(customer, f, brush, new RectangleF(x, rowY, wCustomer, cellH), right);
            x -= wAddress;  g.DrawString(address,  f, brush, new RectangleF(x, rowY, wAddress,  cellH), right);
            x -= wDate;     g.DrawString(date,     f, brush, new RectangleF(x, rowY, wDate,     cellH), center);
        }

        // Column headers (repeated on every page).
        DrawRow(top, "فاکتور", "مشتری", "آدرس", "تاریخ", boldFont);
        top += rowH;
        g.DrawLine(Pens.Black, bounds.Left, top, bounds.Right, top);
        top += 6f;

        int i = startIndex;
        for (; i < orders.Count; i++)
        {
            // A row is drawn only while it ends above the reserved footer. For example, with a
            // bottom margin at 1000 the limit is 890, so a row starting at 860 ends at 894 and
            // moves to the next page.
            if (top + cellH > bounds.Bottom - footerHeight) break; // leave room for footer
            var o = orders[i];
            DrawRow(top, o.InvoiceNumber ?? "", o.CustomerName ?? "", o.CustomerAddress ?? "",
                PersianDate.Format(o.CreatedAt, true), rowFont);
            top += cellH;
        }

        if (i >= orders.Count)
        {
            // Totals block on the last page, broken down by payment method.
            top += 10f;
            g.DrawLine(Pens.Black, bounds.Left, top, bounds.Right, top);
            top += 14f;

            // Orders are grouped by their payment label, and each group's count and summed
            // TotalAmount are listed with the largest amount first.
            var byMethod = orders
                .GroupBy(o => o.PaymentMethodLabel)
                .Select(gr => (Method: gr.Key, Count: gr.Count(), Amount: gr.Sum(o => o.TotalAmount)))
                .OrderByDescending(x => x.Amount)
                .ToList();

            using var totalFont = new Font("Tahoma", 11f, FontStyle.Bold);
            g.DrawString("جمع به تفکیک روش پرداخت", totalFont, brush,
                new RectangleF(bounds.Left, top, bounds.Width, 20f), center);
            top += 24f;

            foreach (var (method, count, amount) in byMethod)
            {
                // The #,0 format adds group separators and drops decimals, so 1250000 prints as
                // 1,250,000.
                g.DrawString($"{method}:  {count} فاکتور  —  {amount:#,0} تومان", rowFont, brush,
                    new RectangleF(bounds.Left, top, bounds.Width, 18f), center);
                top += rowH;
            }

            top += 8f;

            using var grandFont = new Font("Tahoma", 12f, FontStyle.Bold);
            g.DrawString($"جمع کل: {orders.Sum(o => o.TotalAmount):#,0} تومان   ({orders.Count} فاکتور)", grandFont, brush,
                new RectangleF(bounds.Left, top, bounds.Width, 22f), center);
        }

        return i;
    }
}
