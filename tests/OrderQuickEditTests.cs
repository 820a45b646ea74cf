/*
 * Runs the two calls that the quick-edit window's save makes, the local update and the server
 * PATCH, one after the other. They run against a temporary database and a loopback server that
 * answers every request with 200.
 */
using System.Linq;
using System.Threading.Tasks;
using CalnoLor.Native.Data;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class OrderQuickEditTests
{
    [Fact]
    public async Task QuickEditUpdatesLocalRowAndPatchesServer()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer(r => (200, "{}"));
        var db = new LocalDatabase(temp.File("t.db"));
        var api = new ApiClient(server.BaseUrl);
        int id = db.InsertOrder(new Order { OrderType = "dine-in", PaymentMethod = "cash", Status = "open", ServerId = 42 });

        db.UpdateOrderTypePaymentStatus(id, "delivery", "credit", "cancelled");
        // The anonymous object is sent as JSON with its property names as written, which gives the
        // snake_case body checked below.
        Assert.True(await api.UpdateOrderAsync(42, new { order_type = "delivery", payment_method = "credit", status = "cancelled" }));

        var row = db.GetOrderById(id);
        Assert.Equal(("delivery", "credit", "cancelled"), (row.OrderType, row.PaymentMethod, row.Status));
        var request = server.Requests.Single();
        // Exactly one request was sent: a PATCH to the order's server id.
        Assert.Equal(("PATCH", "/orders/42"), (request.Method, request.PathAndQuery));
        Assert.Equal("{\"order_type\":\"delivery\",\"payment_method\":\"credit\",\"status\":\"cancelled\"}", request.Body);
    }
}
