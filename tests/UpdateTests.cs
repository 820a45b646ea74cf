/*
 * The test checks that UpdateService reads version.json under the API base URL. It must return
 * update info only for a version strictly higher than the running assembly's, and choose the x86
 * or x64 URL to match the process.
 */
using System;
using System.Threading.Tasks;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class UpdateTests
{
    [Fact]
    public async Task CheckForUpdateReturnsOnlyANewerVersionWithTheUrlForThisBitness()
    {
        var current = typeof(UpdateService).Assembly.GetName().Version;
        string served = "";
        // The reply reads served when each request arrives, so changing served between checks
        // changes the answer.
        using var server = new LoopbackServer(r => r.PathAndQuery == "/api/version.json"
            ? (200, $"{{\"version\": \"{served}\", \"url_x86\": \"http://127.0.0.1/x86.exe\", \"url_x64\": \"http://127.0.0.1/x64.exe\"}}")
            : (404, "{}"));
        var updates = new UpdateService(server.BaseUrl + "api/");

        // Raising only the revision by one gives the smallest newer version.
        served = new Version(current.Major, current.Minor, current.Build, current.Revision + 1).ToString();
        var info = await updates.CheckForUpdateAsync();
        Assert.Equal(served, info.Version);
        Assert.Equal(Environment.Is64BitProcess ? "http://127.0.0.1/x64.exe" : "http://127.0.0.1/x86.exe", info.Url);

        served = current.ToString();
        Assert.Null(await updates.CheckForUpdateAsync());
        // A lower major version must also give null.
        served = new Version(current.Major - 1, 9).ToString();
        Assert.Null(await updates.CheckForUpdateAsync());
    }
}
