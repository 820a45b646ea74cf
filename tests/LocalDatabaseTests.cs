/*
 * Each test opens LocalDatabase on its own file in a temporary folder. The tests check that wiping
 * clears supplier invoices, and that a full order update saves new items and amounts and sets the
 * edited flag. They also check that supplier invoice dates still match under a culture whose
 * calendar is not Gregorian.
 */
using System;
using System.Globalization;
using System.Linq;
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
        // The range from midnight today to now holds the invoice dated today.
        Assert.Single(db.GetSupplierInvoicesInRange(DateTime.Today, DateTime.Now));

        db.WipeAllData();

        Assert.Empty(db.GetSupplierInvoicesInRange(DateTime.Today, DateTime.Now));
    }

    // The order screen saves an edit through UpdateOrderFull with its items, totals and tax worked out again.
    [Fact]
    public void EditedOrderKeepsItsNewItemsTotalAndTax()
    {
        using var temp = new TempFolder();
        var db = new LocalDatabase(temp.File("local.db"));
        var order = new Order { OrderType = "takeaway", PaymentMethod = "cash", Status = "pending", TaxRate = 10, TaxAmount = 10000, TotalAmount = 110000 };
        order.Items.Add(new OrderItem { ProductId = 1, Name = "پیتزا", Quantity = 1, UnitPrice = 100000, Total = 100000 });
        int id = db.InsertOrder(order);

        order.Items.Add(new OrderItem { ProductId = 2, Name = "نوشابه", Quantity = 2, UnitPrice = 25000, Total = 50000 });
        (order.TaxAmount, order.TotalAmount) = (15000, 165000);
        // The second item is added after the insert, with tax and total set by hand. 100,000 +
        // 50,000 = 150,000, and 10% tax of 15,000 gives 165,000.
        db.UpdateOrderFull(order);

        var saved = db.GetOrderById(id);
        Assert.Equal(new[] { "پیتزا", "نوشابه" }, saved.Items.Select(i => i.Name));
        // IsEdited reads true after the full update, though the order object never set it.
        Assert.Equal((15000m, 165000m, true), (saved.TaxAmount, saved.TotalAmount, saved.IsEdited));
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
            // th-TH uses the Thai Buddhist calendar, so date text built with the current culture
            // would not match the stored Gregorian yyyy-MM-dd.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            Assert.Single(db.GetSupplierInvoicesInRange(DateTime.Today, DateTime.Now));
            // A purge with zero days keeps the invoice dated today.
            db.PurgeOldSupplierInvoices(0);
            Assert.Single(db.GetSupplierInvoicesInRange(DateTime.Today, DateTime.Now));
        }
        finally
        {
            // Restores the thread culture so later tests on this thread are unaffected.
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
