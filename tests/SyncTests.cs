using System.IO;
using CalnoLor.Native.Data;
using Xunit;

namespace CalnoLor.Native.Tests;

public class SyncTests
{
    [Fact]
    public void Opens()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
        var db = new LocalDatabase(path);
        Assert.Empty(db.GetProducts());
    }
}
