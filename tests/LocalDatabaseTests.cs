using System;
using System.Globalization;
using System.Threading;
using CalnoLor.Native.Data;
using CalnoLor.Native.Models;
using Xunit;

namespace CalnoLor.Native.Tests;

public class LocalDatabaseTests
{
    [Fact]
    public void WipeAllDataLeavesNoSupplierInvoiceForTheNextAccount()
    {
        using var temp = new TempFolder();
        var db = new LocalDatabase(temp.File("local.db"));
        db.UpsertSupplierInvoices(new[] { new SupplierInvoice { Id = 1, SupplierId = 2, InvoiceDate = DateTime.Today.ToString("yyyy-MM-dd"), PaymentStatus = "unpaid" } });
        Assert.Single(db.GetSupplierInvoicesInRange(DateTime.Today, DateTime.Now));

        db.WipeAllData();

        Assert.Empty(db.GetSupplierInvoicesInRange(DateTime.Today, DateTime.Now));
    }

    // The cached invoice dates are Gregorian, whatever calendar the machine's culture uses.
    [Fact]
    public void SupplierInvoiceRangeFindsTodayUnderANonGregorianCulture()
    {
        using var temp = new TempFolder();
        var db = new LocalDatabase(temp.File("local.db"));
        db.UpsertSupplierInvoices(new[] { new SupplierInvoice { Id = 1, SupplierId = 2, InvoiceDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), PaymentStatus = "unpaid" } });
        var culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            Assert.Single(db.GetSupplierInvoicesInRange(DateTime.Today, DateTime.Now));
            db.PurgeOldSupplierInvoices(0);
            Assert.Single(db.GetSupplierInvoicesInRange(DateTime.Today, DateTime.Now));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
