using System;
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
}
