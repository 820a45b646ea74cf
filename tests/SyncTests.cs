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
        if (r.PathAndQuery.StartsWith("/sync/full")) return (200, FullSyncBody);
        if (r.PathAndQuery.StartsWith("/sync/delta")) return (200, @"{""server_time"": ""2026-01-02T04:00:00""}");
        if (r.Method == "POST" && r.PathAndQuery == "/orders") return (200, @"{""server_id"": 77, ""invoice_number"": ""INV-77""}");
        if (r.PathAndQuery.StartsWith("/orders")) return (200, @"{""orders"": []}");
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

        var delta = new TaskCompletionSource<SyncEventArgs>();
        sync.SyncCompleted += (_, e) => { if (!e.IsFullSync) delta.TrySetResult(e); };
        sync.RequestBackgroundSync();
        await Task.WhenAny(delta.Task, Task.Delay(10000));
        Assert.True(delta.Task.IsCompleted && (await delta.Task).Success);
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
        int id = db.InsertOrder(order);

        Assert.True(await new SyncService(new ApiClient(server.BaseUrl), db).RunFullSyncAsync());

        var pushed = db.GetOrderById(id);
        Assert.True(pushed.SyncedToServer);
        Assert.Equal(77, pushed.ServerId);
        Assert.Equal("INV-77", pushed.InvoiceNumber);
        lock (server.Requests)
            Assert.Contains(server.Requests, r => r.Method == "POST" && r.PathAndQuery == "/orders" && r.Body.Contains(order.LocalGuid));
    }

    [Fact]
    public async Task FailingServerLeavesFullSyncFalseWithLastError()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer(_ => (500, "{}"));
        var sync = new SyncService(new ApiClient(server.BaseUrl), new LocalDatabase(temp.File("cache.db")));

        Assert.False(await sync.RunFullSyncAsync());
        Assert.False(string.IsNullOrEmpty(sync.LastError));
        Assert.False(sync.IsOnline);
    }
}
