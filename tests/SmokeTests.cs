using CalnoLor.Native.Data;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class SmokeTests
{
    [Fact]
    public void LoopbackServerAnswers()
    {
        using var temp = new TempFolder();
        using var server = new LoopbackServer(r => (200, "{\"tax_rate\": 9}"));
        var api = new ApiClient(server.BaseUrl);
        Assert.Equal(9m, api.GetTaxRateAsync().Result);
        Assert.Empty(new LocalDatabase(temp.File("t.db")).GetProducts());
    }
}
