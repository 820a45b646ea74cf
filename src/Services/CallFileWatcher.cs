using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoLor.Native.Services;

/// <summary>
/// Watches C:\msc\call.json for incoming calls. Each entry carries
///   Id, PhoneNumber, RingAtUtc, seen
/// RingAtUtc is the time of the ring; Id, RingAtUtc and PhoneNumber together
/// identify one ring.
///
/// Tolerant by design:
///  - whether the file contains a bare array or {"calls":[...]}, which
///    properties are present at all and what case they are written in;
///  - locked / mid-write files are retried quickly rather than waiting for the
///    next change.
///
/// A FileSystemWatcher wakes the loop the instant the file is written, and a
/// signature poll serves as the fallback.
/// </summary>
public class CallFileWatcher : IDisposable
{
    public const string DefaultPath = @"C:\msc\call.json";

    private const int PollIntervalMs = 250;
    private const int RetryIntervalMs = 60;
    private const int DebounceMs = 25;

    private readonly object _stateLock = new();
    private readonly object _ioLock = new();
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);

    private CancellationTokenSource? _cts;
    private FileSystemWatcher? _fsw;
    private string _path;
    private int _generation;
    private volatile bool _force;
    private string _lastSignature = "";
    private string? _lastText;
    private WsConnectionState _status;

    public event Action? StatusChanged;
    public WsConnectionState Status => _status;

    public string Path
    {
        get { lock (_stateLock) return _path; }
    }

    public CallFileWatcher(string? path)
    {
        _path = Normalize(path);
    }

    private static string Normalize(string? path) =>
        string.IsNullOrWhiteSpace(path) ? DefaultPath : path.Trim();

    // -------------------------------------------------------------- lifecycle

    public void Start()
    {
        // A second Start while running is ignored; Stop clears the token source so Start can run
        // again.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        lock (_stateLock) RebuildWatcher();
        var token = _cts.Token;
        _ = Task.Run(() => LoopAsync(token));
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        lock (_stateLock)
        {
            try { _fsw?.Dispose(); } catch { }
            _fsw = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Re-points the watcher at a new call.json and drops everything known about
    /// the old one.
    /// </summary>
    public void SetPath(string? newPath)
    {
        lock (_stateLock)
        {
            _path = Normalize(newPath);
            // Bumping the generation makes any CheckOnce already running on the old path drop its
            // result instead of dispatching it.
            _generation++;
            _lastSignature = "";
            _lastText = null;
            RebuildWatcher();
        }
        SetStatus(WsConnectionState.Disconnected);
        Dispatch(CallerIdStore.Reset);
        // Forcing a pass makes the new file be read at once instead of after the next poll or
        // event.
        _force = true;
        Wake();
    }

    /// <summary>Builds a FileSystemWatcher for the call file.</summary>
    private void RebuildWatcher()
    {
        try { _fsw?.Dispose(); } catch { }
        _fsw = null;
        try
        {
            string? dir = System.IO.Path.GetDirectoryName(_path);
            string name = System.IO.Path.GetFileName(_path);
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name) || !Directory.Exists(dir))
                return;

            var fsw = new FileSystemWatcher(dir, name)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 16 * 1024
            };

            fsw.Changed += OnFsEvent;
            fsw.Created += OnFsEvent;
            fsw.Deleted += OnFsEvent;
            fsw.Renamed += OnFsEvent;
            fsw.Error += (_, _) => { _force = true; Wake(); };
            fsw.EnableRaisingEvents = true;
            _fsw = fsw;
        }
        catch { }
    }

    private void OnFsEvent(object sender, FileSystemEventArgs e)
    {
        _force = true;
        Wake();
    }

    private void Wake()
    {
        try { _wake.Release(); } catch { }
    }

    // ------------------------------------------------------------------ loops

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { CheckOnce(); }
            catch { }

            try
            {
                // A pending forced recheck (locked file, blank text, bad JSON, watcher event)
                // shortens the wait to 60 ms; otherwise the 250 ms poll applies.
                int wait = _force ? RetryIntervalMs : PollIntervalMs;
                if (await _wake.WaitAsync(wait, ct).ConfigureAwait(false))
                {
                    // The 25 ms pause lets a burst of change events from one write settle, so the
                    // file is read once rather than once per event.
                    await Task.Delay(DebounceMs, ct).ConfigureAwait(false);
                    while (_wake.Wait(0)) { }   // drain whatever piled up during the write
                }
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private void CheckOnce()
    {
        string path;
        int gen;
        lock (_stateLock)
        {
            path = _path;
            gen = _generation;
            // The watcher is rebuilt on every pass while null, so a call folder created after
            // Start is picked up without a restart; after Stop it stays null.
            if (_fsw == null && _cts != null) RebuildWatcher();   // notice the folder appearing
        }
        // The flag is cleared before reading so that an event arriving during the read sets it
        // again and triggers another pass.
        bool forced = _force;
        _force = false;

        var fi = new FileInfo(path);
        if (!fi.Exists)
        {
            _lastSignature = "";
            SetStatus(WsConnectionState.Disconnected);
            return;
        }

        // Signature poll is the fallback for the moments the FileSystemWatcher drops an event.
        string sig = fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|"
                   + fi.Length.ToString(CultureInfo.InvariantCulture);
        // The signature is tick count plus length, e.g. "638000000000000000|412"; an unchanged
        // signature is skipped only while Connected, so a failed earlier read is always retried.
        if (!forced && sig == _lastSignature && _status == WsConnectionState.Connected)
            return;

        string text;
        try
        {
            text = ReadAllTextShared(path);
        }
        catch (IOException) { _force = true; return; }      // locked - try again shortly
        catch (UnauthorizedAccessException) { _force = true; return; }

        if (string.IsNullOrWhiteSpace(text)) { _force = true; SetStatus(WsConnectionState.Connecting); return; }
        // Identical text with a new signature only refreshes the signature, so a touch without
        // content change does not re-apply entries.
        if (text == _lastText && _status == WsConnectionState.Connected) { _lastSignature = sig; return; }

        List<CallerIdEntry> entries;
        try { entries = Parse(text); }
        catch (JsonException) { _force = true; SetStatus(WsConnectionState.Connecting); return; }

        lock (_stateLock)
        {
            // The read used a path captured before SetPath may have changed it; neither the state
            // nor the entries from the old file may survive its Reset.
            if (gen != _generation) return;     // a different call.json was picked meanwhile
            _lastSignature = sig;
            _lastText = text;
        }
        SetStatus(WsConnectionState.Connected);

        Dispatch(() => CallerIdStore.Apply(entries));
    }

    private static string ReadAllTextShared(string path)
    {
        // ReadWrite and Delete sharing lets the phone server keep writing or replace the file
        // while it is being read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return sr.ReadToEnd();
    }

    // ---------------------------------------------------------------- helpers

    private void SetStatus(WsConnectionState s)
    {
        if (_status == s) return;
        _status = s;
        try { StatusChanged?.Invoke(); } catch { }
    }

    private static void Dispatch(Action action)
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;
        try { app.Dispatcher.BeginInvoke(action); } catch { }
    }

    // ----------------------------------------------------------- json parsing

    /// <summary>
    /// Accepts the bare array and the enveloped form, plus:
    ///   - "Id" or "ID", "seen" or "Seen", etc. (case-insensitive);
    ///   - RingAtUtc missing/unparsable -> assume now (safest for a still-ringing call);
    ///   - Id / seen written as numbers or as strings;
    ///   - PhoneNumber normalised with CallerIdStore.NormalizeToLocalFormat.
    /// </summary>
    private static List<CallerIdEntry> Parse(string text)
    {
        var result = new List<CallerIdEntry>();
        using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });

        JsonElement list;
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array) list = root;
        else if (root.ValueKind == JsonValueKind.Object &&
                 TryGetIgnoreCase(root, "calls", out var inner) && inner.ValueKind == JsonValueKind.Array)
            list = inner;
        else return result;

        foreach (var el in list.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;

            int id = TryGetIgnoreCase(el, "Id", out var idEl) ? ToInt(idEl) : 0;

            string rawNumber = TryGetIgnoreCase(el, "PhoneNumber", out var numEl) ? ToText(numEl) : "";
            string number = CallerIdStore.NormalizeToLocalFormat(rawNumber);
            // Entries whose number normalises to empty are dropped, so they can never be marked
            // seen either.
            if (number.Length == 0) continue;

            string ringRaw = TryGetIgnoreCase(el, "RingAtUtc", out var atEl) ? ToText(atEl) : "";
            // A missing or unparsable ring time falls back to local now, which also puts that
            // entry first after sorting.
            DateTime ringAt = DateTime.Now;
            if (ringRaw.Length > 0 && DateTimeOffset.TryParse(ringRaw, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var dto))
                ringAt = dto.LocalDateTime;

            bool seen = TryGetIgnoreCase(el, "seen", out var seenEl) && ToBool(seenEl);

            result.Add(new CallerIdEntry
            {
                Id = id,
                Key = MakeKey(id, ringRaw, rawNumber),
                Number = number,
                OriginalNumber = rawNumber,
                ReceivedAt = ringAt,
                Seen = seen
            });
        }

        // Newest ring first; rings at the same moment order by higher Id first.
        return result
            .OrderByDescending(x => x.ReceivedAt)
            .ThenByDescending(x => x.Id)
            .ToList();
    }

    /// <summary>Id alone is not unique anywhere, so include what differs per ring.</summary>
    private static string MakeKey(int id, string ringRaw, string rawNumber)
        => id.ToString(CultureInfo.InvariantCulture) + "|" + ringRaw + "|" + rawNumber;

    private static bool TryGetIgnoreCase(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static int ToInt(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int n)) return n;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out int s)) return s;
        return 0;
    }

    private static string ToText(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? "",
        JsonValueKind.Number => el.GetRawText(),
        _ => ""
    };

    /// <summary>Copes with true/false, 1/0 and "true"/"1".</summary>
    private static bool ToBool(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => el.TryGetInt32(out int n) && n != 0,
        JsonValueKind.String => string.Equals(el.GetString(), "true", StringComparison.OrdinalIgnoreCase)
                             || el.GetString() == "1",
        _ => false
    };

    /// <summary>
    /// Flips "seen" to true on the calls with the given keys. Runs on its own
    /// thread; a file that is locked or only half written is retried a few times.
    /// </summary>
    public void MarkSeenInFile(IReadOnlyCollection<string> keys)
    {
        if (keys is null || keys.Count == 0) return;
        var keySet = new HashSet<string>(keys);
        string path;
        lock (_stateLock) path = _path;

        _ = Task.Run(() =>
        {
            // Up to 8 attempts with back-off 80, 160 … 640 ms; a vanished file or folder ends the
            // attempts at once.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    TryWriteSeen(path, keySet);
                    return;
                }
                catch (FileNotFoundException) { return; }
                catch (DirectoryNotFoundException) { return; }
                catch (JsonException) { Thread.Sleep(80 * (attempt + 1)); }
                catch (IOException) { Thread.Sleep(80 * (attempt + 1)); }
                catch (UnauthorizedAccessException) { Thread.Sleep(80 * (attempt + 1)); }
            }
        });
    }

    private void TryWriteSeen(string path, HashSet<string> keys)
    {
        string text;
        // _ioLock serialises concurrent mark-seen tasks so two writers never interleave on the
        // same stream.
        lock (_ioLock)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete);
            using (var rd = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                       bufferSize: 4096, leaveOpen: true))
                text = rd.ReadToEnd();

            // JsonDocument is read-only, so parse into a mutable tree instead.
            var root = JsonNode.Parse(text, null, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });

            JsonArray? list = root as JsonArray;
            if (list is null && root is JsonObject obj)
            {
                foreach (var kv in obj)
                    if (string.Equals(kv.Key, "calls", StringComparison.OrdinalIgnoreCase))
                    { list = kv.Value as JsonArray; break; }
            }
            if (list is null) return;

            bool changed = false;
            foreach (var node in list)
            {
                if (node is not JsonObject call) continue;

                string? seenKey = null;
                string idRaw = "", atRaw = "", numRaw = "";
                foreach (var kv in call)
                {
                    if (string.Equals(kv.Key, "seen", StringComparison.OrdinalIgnoreCase)) seenKey = kv.Key;
                    else if (string.Equals(kv.Key, "Id", StringComparison.OrdinalIgnoreCase)) idRaw = NodeText(kv.Value);
                    else if (string.Equals(kv.Key, "RingAtUtc", StringComparison.OrdinalIgnoreCase)) atRaw = NodeText(kv.Value);
                    else if (string.Equals(kv.Key, "PhoneNumber", StringComparison.OrdinalIgnoreCase)) numRaw = NodeText(kv.Value);
                }

                // Id text that is not an integer gives 0, matching ToInt's fallback in Parse.
                int.TryParse(idRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id);
                // The key must be built exactly as Parse builds it: raw Id value, raw ring text
                // and raw number text, before normalisation.
                if (!keys.Contains(MakeKey(id, atRaw ?? "", numRaw ?? ""))) continue;

                // The existing spelling of "seen" is reused so the file does not end up with both
                // "seen" and "Seen".
                string key = seenKey ?? "seen";
                bool already = call[key] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
                if (already) continue;

                call[key] = true;
                changed = true;
            }
            // Nothing is written when no key matched or all were already seen, leaving the file
            // untouched.
            if (!changed) return;

            string json = root!.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            // No byte order mark is written, whatever the original file had.
            byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(json);

            // Writing from the start and then truncating with SetLength handles output shorter
            // than the original text.
            fs.Position = 0;
            fs.Write(bytes, 0, bytes.Length);
            fs.SetLength(bytes.Length);
            fs.Flush(flushToDisk: true);
        }
    }

    private static string NodeText(JsonNode? n)
    {
        if (n is null) return "";
        if (n is JsonValue v && v.TryGetValue<string>(out string? s)) return s ?? "";
        return n.ToJsonString().Trim('"');
    }
}
