/*
 * Exports a fixed customer list to Excel and to two text files. It checks the headers, row counts,
 * number formatting, and how the mobile list drops blanks and duplicates.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class CustomerExportTests
{
    /// <summary>
    /// The second mobile matches the first once trimmed, and the last customer has no mobile. The
    /// first address holds a tab and a newline.
    /// </summary>
    private static readonly List<Customer> Customers = new()
    {
        new Customer { Name = "علی", Mobile = "09121111111", SubCode = "7", CreditBalance = 1250000, Address = "خیابان\tاول\nپلاک ۲" },
        new Customer { Name = "مریم", Mobile = " 09121111111 ", DebtBalance = 3000 },
        new Customer { Name = "رضا", Mobile = "09352222222" },
        new Customer { Name = "بی‌شماره" }
    };

    [Fact]
    public void ExcelHasTheHeadersAndOneRowPerCustomer()
    {
        using var temp = new TempFolder();
        var path = temp.File("customers.xlsx");
        CustomerExportService.ExportToExcel(Customers, path);

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1);
        Assert.Equal("نام", ws.Cell(1, 1).GetString());
        Assert.Equal("آدرس", ws.Cell(1, 7).GetString());
        // Row 2 is the first customer. The missing landline is empty, and balances carry thousands
        // separators, with a zero debt shown as 0.
        Assert.Equal(new[] { "علی", "09121111111", "", "7", "1,250,000", "0" },
            new[] { 1, 2, 3, 4, 5, 6 }.Select(c => ws.Cell(2, c).GetString()));
        Assert.Equal("رضا", ws.Cell(4, 1).GetString());
        // Five rows: the header plus all four customers, including the one without a mobile.
        Assert.Equal(5, ws.LastRowUsed().RowNumber());
    }

    [Fact]
    public void TextListKeepsOneCustomerPerLineAndMobilesListIsDistinct()
    {
        using var temp = new TempFolder();
        CustomerExportService.ExportToTxt(Customers, temp.File("customers.txt"));
        CustomerExportService.ExportMobilesToTxt(Customers, temp.File("mobiles.txt"));

        var lines = File.ReadAllLines(temp.File("customers.txt"));
        Assert.Equal(5, lines.Length);
        Assert.Equal("نام\tموبایل\tتلفن ثابت\tکد اشتراک\tبستانکاری\tبدهی\tآدرس", lines[0]);
        // The tab and newline inside the address become spaces, so the line keeps its seven
        // tab-separated columns.
        Assert.Equal("علی\t09121111111\t\t7\t1,250,000\t0\tخیابان اول پلاک ۲", lines[1]);
        // Mobiles are trimmed, made distinct, blanks skipped, and joined with a comma and a space,
        // with no trailing newline.
        Assert.Equal("09121111111, 09352222222", File.ReadAllText(temp.File("mobiles.txt")));
    }
}
