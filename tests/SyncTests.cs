/*
 * These tests run SyncService and UpdateService against a LoopbackServer that records every
 * request it gets and answers it from a canned-reply function. Each sync test builds a fresh cache
 * file in a TempFolder. It then checks two things: what was stored in LocalDatabase, and which
 * paths and queries the service asked for.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CalnoLor.Native.Data;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class SyncTests
{
    /// <summary>
    /// The body holds one record of each kind. Some keys are snake_case and some are PascalCase
    /// (Status, Items, Quantity, Total), so the test only passes if both spellings are read.
    /// </summary>
    private const string FullSyncBody = @"{
        ""categories"": [{""id"": 1, ""name"": ""پیتزا""}],
        ""products"": [{""id"": 10, ""name"": ""مخصوص"", ""category"": ""پیتزا"", ""category_id"": 1, ""price"": 250000, ""is_active"": true}],
        ""customers"": [{""id"": 5, ""name"": ""رضا"", ""mobile"": ""09120000000"", ""sub_code"": ""42""}],
        ""couriers"": [{""id"": 3, ""name"": ""علی"", ""is_active"": true}],
        ""settings"": {""site_name"": ""شعبه یک"", ""tax_rate_default"": 9},
        ""open_orders"": [{""id"": 900, ""server_id"": 900, ""invoice_number"": ""S-900"", ""order_type"": ""takeaway"",
                          ""Status"": ""open"", ""SyncedToServer"": true, ""total_amount"": 250000,
                          ""Items"": [{""product_id"": 10, ""name"": ""مخصوص"", ""Quantity"": 1, ""unit_price"": 250000, ""Total"": 250000}]}],
        ""server_time"": ""2026-01-02T03:04:05""
    }";

    // Answers the cache fills that follow every round with empty lists.
    private static (int, string) Answer(LoopbackServer.Request r)
    {
        // The server_time in this body is what the later delta request has to send back as its
        // since value.
        if (r.PathAndQuery.StartsWith("/sync/full")) return (200, FullSyncBody);
        if (r.PathAndQuery.StartsWith("/sync/delta")) return (200, @"{""server_time"": ""2026-01-02T04:00:00""}");
        // The exact POST /orders match has to come before the broader /orders prefix. Otherwise an
        // order push would get the empty order list instead of a server_id.
        if (r.Method == "POST" && r.PathAndQuery == "/orders") return (200, @"{""server_id"": 77, ""invoice_number"": ""INV-77""}");
        if (r.PathAndQuery.StartsWith("/orders")) return (200, @"{""orders"": []}");
        // Any other path gets an empty data list, so a refill of that kind finds nothing on the
        // server.
        return (200, @"{""data"": []}");
    }

    [Fact]
    public async Task FullSyncStoresWhatItReceivesAndDeltaAsksSinceServerTime()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer(Answer);
        var db = new LocalDatabase(temp.File("cache.db"));
        var sync = new SyncService(new ApiClient(server.BaseUrl), db);

        Assert.True(await sync.RunFullSyncAsync());

        Assert.Equal("پیتزا", db.GetCategories().Single().Name);
        Assert.Equal(250000m, db.GetProducts().Single().Price);
        Assert.Equal("42", db.GetCustomers().Single().SubCode);
        Assert.Equal("علی", db.GetCouriers().Single().Name);
        Assert.Equal("شعبه یک", db.LoadSettings().SiteName);
        var open = db.GetOpenOrders().Single();
        Assert.Equal("S-900", open.InvoiceNumber);
        Assert.Equal("مخصوص", open.Items.Single().Name);

        // The event handler skips full-sync events, so only a finished delta round completes this
        // source. TrySetResult tolerates the event firing more than once.
        var delta = new TaskCompletionSource<SyncEventArgs>();
        sync.SyncCompleted += (_, e) => { if (!e.IsFullSync) delta.TrySetResult(e); };
        sync.RequestBackgroundSync();
        // This waits at most ten seconds. On a timeout the next assert fails without awaiting a
        // task that never finishes, because && short-circuits.
        await Task.WhenAny(delta.Task, Task.Delay(10000));
        Assert.True(delta.Task.IsCompleted && (await delta.Task).Success);
        // Requests is read under its own lock, since the server may still be adding to it.
        lock (server.Requests)
            Assert.Contains(server.Requests, r => r.PathAndQuery == "/sync/delta?since=" + Uri.EscapeDataString("2026-01-02T03:04:05.0000000"));
    }

    [Fact]
    public async Task OrderSavedOfflineIsPushedAndMarkedSynced()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer(Answer);
        var db = new LocalDatabase(temp.File("cache.db"));
        var order = new Order { OrderType = "takeaway", TotalAmount = 120000, InvoiceNumber = "L-3F2A9C1B" };
        order.Items.Add(new OrderItem { ProductId = 10, Name = "مخصوص", Quantity = 1, UnitPrice = 120000, Total = 120000 });
        // The id that InsertOrder returns is the key used to reload the order after the push.
        int id = db.InsertOrder(order);

        // The full sync has to push the unsynced local order as well as pulling data.
        Assert.True(await new SyncService(new ApiClient(server.BaseUrl), db).RunFullSyncAsync());

        var pushed = db.GetOrderById(id);
        Assert.True(pushed.SyncedToServer);
        Assert.Equal(77, pushed.ServerId);
        // The server's invoice number replaces the local one.
        Assert.Equal("INV-77", pushed.InvoiceNumber);
        lock (server.Requests)
            Assert.Contains(server.Requests, r => r.Method == "POST" && r.PathAndQuery == "/orders" && r.Body.Contains(order.LocalGuid));
    }

    // The delivery report fetches a past day by hours; another span of the same day is asked for whole.
    [Fact]
    public async Task OrderRangeFetchesAnotherSpanOfTheSameDayWhole()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer(Answer);
        var sync = new SyncService(new ApiClient(server.BaseUrl), new LocalDatabase(temp.File("cache.db")));
        // Going 400 days back keeps the day far outside the recent window.
        var day = DateTime.Today.AddDays(-400);

        Assert.True(await sync.SyncOrderRangeAsync(day.AddHours(8), day.AddHours(12)));
        Assert.True(await sync.SyncOrderRangeAsync(day.AddHours(13), day.AddHours(23)));
        Assert.True(await sync.SyncOrderRangeAsync(day.AddHours(13), day.AddHours(23)));

        lock (server.Requests)
            Assert.Equal(new[] { false, false, true }, server.Requests.Select(r => r.PathAndQuery.Contains("updated_since")));
    }

    // The long-term backfill takes over where the 30-day window (today and the 29 days before) begins.
    [Fact]
    public async Task LongTermBackfillStartsWhereTheRecentWindowBegins()
    {
        using var temp = new TempFolder();
        // Every request fails, so the backfill sends exactly one request and then stops.
        using var server = new LoopbackServer(_ => (500, "{}"));
        await new SyncService(new ApiClient(server.BaseUrl), new LocalDatabase(temp.File("cache.db"))).EnsureLongTermOrdersCachedAsync();

        // With a retention of 30 days, the window starts 29 days before today at local midnight.
        // That moment is converted to UTC and used as the backfill's upper bound.
        var to = DateTime.Today.AddDays(-(SyncService.RecentOrdersRetentionDays - 1)).ToUniversalTime().ToString("o");
        lock (server.Requests)
            Assert.Contains("&to=" + Uri.EscapeDataString(to), server.Requests.Single().PathAndQuery);
    }

    // Refilling the supplier invoice window drops what the server no longer has, such as a deleted invoice.
    [Fact]
    public async Task SupplierInvoiceRefillDropsAnInvoiceDeletedOnTheServer()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer(Answer);
        var db = new LocalDatabase(temp.File("cache.db"));
        // The invoice is dated today, which is inside the 30-day window being refilled.
        db.UpsertSupplierInvoices(new[] { new SupplierInvoice { Id = 1, SupplierId = 2, InvoiceDate = DateTime.Today.ToString("yyyy-MM-dd"), PaymentStatus = "unpaid" } });

        Assert.True(await new SyncService(new ApiClient(server.BaseUrl), db).EnsureRecentSupplierInvoicesCachedAsync(30));

        // The server's empty answer must replace the window's contents rather than merge into
        // them.
        Assert.Empty(db.GetSupplierInvoicesInRange(DateTime.Today.AddDays(-29), DateTime.Now));
    }

    [Fact]
    public async Task FailingServerLeavesFullSyncFalseWithLastError()
    {
        using var temp = new TempFolder();
        // A server that always returns 500 must make the sync report false, record an error and
        // mark the service offline.
        using var server = new LoopbackServer(_ => (500, "{}"));
        var sync = new SyncService(new ApiClient(server.BaseUrl), new LocalDatabase(temp.File("cache.db")));

        Assert.False(await sync.RunFullSyncAsync());
        Assert.False(string.IsNullOrEmpty(sync.LastError));
        Assert.False(sync.IsOnline);
    }
}
