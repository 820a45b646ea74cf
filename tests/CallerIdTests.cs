/*
 * Checks that marking one caller-ID entry as seen in the static CallerIdStore also marks every
 * unseen call from the same number. It also checks that the store raises SeenMarked with those
 * calls' keys and that CallFileWatcher writes the flags back to the JSON call file. The store is
 * reset first because its state is static and shared between tests. The file write finishes off
 * the test thread, so the test polls the file before its last check.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class CallerIdTests
{
    [Fact]
    public void MarkSeenMarksEveryCallFromTheNumberAndWritesTheKeysBackToTheFile()
    {
        using var temp = new TempFolder();
        var path = temp.File("call.json");
        File.WriteAllText(path, @"[
  {""Id"": 1, ""PhoneNumber"": ""09120000001"", ""RingAtUtc"": ""2024-01-01T10:00:00Z"", ""seen"": false},
  {""Id"": 2, ""PhoneNumber"": ""09120000001"", ""RingAtUtc"": ""2024-01-01T10:05:00Z"", ""seen"": false},
  {""Id"": 3, ""PhoneNumber"": ""09120000002"", ""RingAtUtc"": ""2024-01-01T10:06:00Z"", ""seen"": false},
  {""Id"": 4, ""PhoneNumber"": ""09120000003"", ""RingAtUtc"": ""2024-01-01T09:00:00Z"", ""seen"": true}
]");
        // Keys as CallFileWatcher builds them from the file: Id|RingAtUtc|PhoneNumber.
        CallerIdEntry Entry(int id, string number, string at, bool seen) => new CallerIdEntry
        {
            Id = id, Number = number, OriginalNumber = number, Key = $"{id}|{at}|{number}",
            ReceivedAt = System.DateTime.Parse(at), Seen = seen
        };
        // Kept in a variable so the same instance can be handed to MarkSeen later.
        var first = Entry(1, "09120000001", "2024-01-01T10:00:00Z", false);
        CallerIdStore.Reset();
        CallerIdStore.Apply(new List<CallerIdEntry>
        {
            Entry(3, "09120000002", "2024-01-01T10:06:00Z", false),
            Entry(2, "09120000001", "2024-01-01T10:05:00Z", false),
            first,
            Entry(4, "09120000003", "2024-01-01T09:00:00Z", true)
        });
        // Unseen lists the latest ring first, so 3, 2 and 1. Entry 4 arrives already seen and goes
        // only to the Seen list.
        Assert.Equal(new[] { 3, 2, 1 }, CallerIdStore.Unseen.Select(e => e.Id));
        Assert.Equal(new[] { 4 }, CallerIdStore.Seen.Select(e => e.Id));

        using var watcher = new CallFileWatcher(path);
        IReadOnlyCollection<string> marked = null;
        // Records the keys that were raised and passes them on to the watcher so the file gets
        // updated.
        System.Action<IReadOnlyCollection<string>> forward = keys => { marked = keys; watcher.MarkSeenInFile(keys); };
        CallerIdStore.SeenMarked += forward;
        // The handler is removed in finally so it does not stay on the static event after this
        // test.
        try { CallerIdStore.MarkSeen(first); }
        finally { CallerIdStore.SeenMarked -= forward; }

        Assert.Equal(new[] { "1|2024-01-01T10:00:00Z|09120000001", "2|2024-01-01T10:05:00Z|09120000001" }, marked);
        Assert.Equal(new[] { 3 }, CallerIdStore.Unseen.Select(e => e.Id));
        Assert.Equal(new[] { 2, 1, 4 }, CallerIdStore.Seen.Select(e => e.Id));

        bool[] Seen()
        {
            try { return JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(c => (bool)c!["seen"]!).ToArray(); }
            catch (System.Exception) { return null; } // read while the write is under way
        }
        // Polls up to 100 times at 50 ms, about five seconds, until the first entry reads as seen.
        // A read that catches the write half done gives null and counts as not yet.
        for (int i = 0; i < 100 && !(Seen()?[0] ?? false); i++) Thread.Sleep(50);
        // Calls 1 and 2 are now true. Call 3, from another number, stays false, and call 4 was
        // already true.
        Assert.Equal(new[] { true, true, false, true }, Seen());
    }
}
