/*
 * Checks what a full sync does with product changes queued locally and with courier availability.
 * A loopback server answers the product calls as each test needs, and SyncRound answers the rest
 * of the round so RunFullSyncAsync can complete. The requests the server recorded show what was
 * pushed and in which order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CalnoLor.Native.Data;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class ProductSyncTests
{
    /// <summary>Answers a sync round: the given full sync body, empty order and supplier invoice lists.</summary>
    private static (int, string) SyncRound(LoopbackServer.Request r, string fullSync) =>
        r.PathAndQuery.StartsWith("/sync/full") ? (200, fullSync)
        : r.PathAndQuery.StartsWith("/orders") ? (200, "{\"orders\": []}")
        : r.PathAndQuery.StartsWith("/supplier-invoices") ? (200, "{\"data\": []}")
        : (404, "{}");

    [Fact]
    public async Task QueuedProductOpsArePushedByTheNextSyncAndAConflictIsDropped()
    {
        using var temp = new TempFolder();
        // A create answers 201 with a new id, while updating product 7 answers 409, a conflict.
        using var server = new LoopbackServer(r =>
            r.Method == "POST" && r.PathAndQuery == "/products" ? (201, "{\"id\": 41}")
            : r.Method == "PATCH" && r.PathAndQuery == "/products/7" ? (409, "{\"message\": \"stale\"}")
            : SyncRound(r, "{}"));
        var db = new LocalDatabase(temp.File("local.db"));
        var sync = new SyncService(new ApiClient(server.BaseUrl), db);
        // A create has no product id yet, and the queue order is create, then update.
        db.QueueProductOp("create", null, "{\"name\":\"چای\",\"price\":50000}");
        db.QueueProductOp("update", 7, "{\"name\":\"قهوه\",\"price\":90000}");

        // The sync reports success even though one push conflicted.
        Assert.True(await sync.RunFullSyncAsync());

        LoopbackServer.Request[] sent;
        // Copied under the server's lock because its loop appends to the list.
        lock (server.Requests) sent = server.Requests.Where(r => r.PathAndQuery.StartsWith("/products")).ToArray();
        Assert.Equal(new[] { ("POST", "{\"name\":\"چای\",\"price\":50000}"), ("PATCH", "{\"name\":\"قهوه\",\"price\":90000}") },
            sent.Select(r => (r.Method, r.Body)));
        // Both ops leave the queue: the create because it succeeded, and the conflicting update
        // because it is dropped, with its product id noted in LastError.
        Assert.Empty(db.GetPendingProductOps());
        Assert.Contains("#7", sync.LastError);
    }

    [Fact]
    public async Task AFailedPushKeepsTheOpQueuedForTheNextRound()
    {
        using var temp = new TempFolder();
        // Every product call answers 500, and every other call succeeds.
        using var server = new LoopbackServer(r => r.PathAndQuery.StartsWith("/products") ? (500, "{}") : SyncRound(r, "{}"));
        var db = new LocalDatabase(temp.File("local.db"));
        db.QueueProductOp("update", 7, "{\"price\":1}");

        await new SyncService(new ApiClient(server.BaseUrl), db).RunFullSyncAsync();

        // A server error is not treated like the conflict, so the update stays queued for the next
        // sync.
        Assert.Equal(7, db.GetPendingProductOps().Single().ProductId);
    }

    [Fact]
    public async Task ASyncKeepsTheLocalCourierAvailability()
    {
        using var temp = new TempFolder();
        var couriers = "{\"couriers\": [{\"id\": 3, \"name\": \"حسن\", \"is_active\": true, \"updated_at\": \"2024-01-01T00:00:00\"}," +
                       " {\"id\": 4, \"name\": \"کریم\", \"is_active\": true, \"updated_at\": \"2024-01-01T00:00:00\"}]}";
        using var server = new LoopbackServer(r => SyncRound(r, couriers));
        var db = new LocalDatabase(temp.File("local.db"));
        var sync = new SyncService(new ApiClient(server.BaseUrl), db);
        Assert.True(await sync.RunFullSyncAsync());
        // Marks courier 3 unavailable locally after the first sync has stored both couriers.
        db.SetCourierAvailability(3, false);

        Assert.True(await sync.RunFullSyncAsync());

        // The second sync brings the same courier rows again, yet courier 3 stays unavailable and
        // courier 4 stays available.
        Assert.Equal(new[] { (3, false), (4, true) }, db.GetCouriers().OrderBy(c => c.Id).Select(c => (c.Id, c.IsAvailable)));
    }
}
