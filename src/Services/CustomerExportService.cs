/*
 * Writes a customer list to disk in three forms: an Excel sheet, a tab-separated text file, and a
 * comma-separated list of mobile numbers. The sheet and the tab file share Headers and Row, so a
 * column added to one must go into both at the same position. Text files are written as UTF-8 with
 * a byte-order mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Services;

/// <summary>
/// خروجی اکسل و تکست لیست مشتریان.
/// </summary>
public static class CustomerExportService
{
    private static readonly string[] Headers = { "نام", "موبایل", "تلفن ثابت", "کد اشتراک", "بستانکاری", "بدهی", "آدرس" };

    /// <summary>
    /// The seven values must line up with Headers. Null text fields become empty strings. Balances
    /// are rounded to whole numbers with the current culture's group separator, so 1234567 shows as
    /// 1,234,567 where that separator is a comma.
    /// </summary>
    private static IEnumerable<string> Row(Customer c)
    {
        return new[]
        {
            c.Name ?? "",
            c.Mobile ?? "",
            c.Uphone ?? "",
            c.SubCode ?? "",
            c.CreditBalance.ToString("#,0"),
            c.DebtBalance.ToString("#,0"),
            c.Address ?? ""
        };
    }

    public static void ExportToExcel(IReadOnlyList<Customer> customers, string filePath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("مشتری‌ها");
        // Sheet direction is right-to-left so the first column, the name, sits at the right edge.
        ws.RightToLeft = true;

        for (int i = 0; i < Headers.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = Headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(229, 231, 235);
        }

        // ClosedXML rows and columns are 1-based, and row 1 holds the headers, so data starts at
        // row 2.
        int r = 2;
        foreach (var customer in customers)
        {
            var cells = Row(customer).ToArray();
            for (int c = 0; c < cells.Length; c++)
            {
                // Every value is written as a string, so balances land in the sheet as formatted
                // text rather than numbers.
                ws.Cell(r, c + 1).Value = cells[c];
            }
            r++;
        }

        ws.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }

    public static void ExportToTxt(IReadOnlyList<Customer> customers, string filePath)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join("\t", Headers));
        foreach (var customer in customers)
        {
            // Tabs, carriage returns and newlines inside values are replaced with spaces so one
            // customer always stays on one tab-separated line.
            sb.AppendLine(string.Join("\t", Row(customer).Select(v => v.Replace("\t", " ").Replace("\r", " ").Replace("\n", " "))));
        }
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>خروجی txt موبایل مشتری‌ها — شماره‌ها یکتا (بدون تکرار) با کاما جدا، بدون کاما یا خط ابتدا/انتها.</summary>
    public static void ExportMobilesToTxt(IReadOnlyList<Customer> customers, string filePath)
    {
        // Numbers are trimmed before Distinct, so " 0912" and "0912" count once. Null or blank
        // numbers are dropped.
        IEnumerable<string> mobiles = customers
            .Select(c => c.Mobile?.Trim())
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct()!;

        File.WriteAllText(filePath, string.Join(", ", mobiles), new UTF8Encoding(true));
    }
}
