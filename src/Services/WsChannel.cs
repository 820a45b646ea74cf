/*
 * Keeps one WebSocket connection alive, reconnecting with growing delays and detecting dead links
 * through ping and pong. Start runs RunLoopAsync on the thread pool. Each pass opens a new socket
 * from the URL factory and runs a ping loop beside the receive loop; when receiving ends, the pass
 * disposes the socket and waits before retrying. Incoming frames are joined, parsed as JSON and
 * raised through MessageReceived, except pong replies, which only refresh the liveness time.
 * Events fire on background threads, and SendAsync and the pings share a one-slot semaphore so
 * their sends never overlap.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoLor.Native.Services;

public enum WsConnectionState
{
    Disconnected,
    Connecting,
    Connected
}

/// <summary>
/// یک کانال وب سوکت تاب‌آور (با اتصال مجدد و نبض هوشمند).
/// </summary>
public class WsChannel : IDisposable
{
    public string Name { get; }

    /// <summary>آدرس را هر اتصال جدید تازه می‌سازد.</summary>
    private readonly Func<string> _urlFactory;

    private ClientWebSocket? _socket;
    /// <summary>ClientWebSocket allows one send at a time, so SendAsync and the pings take turns.</summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The delay starts at 2 s and doubles after each pass, capped at 30 s: 2, 4, 8, 16, 30, 30. A
    /// successful connect resets it to 2 s.
    /// </summary>
    private int _retryDelayMs = 2000;
    private const int MaxDelayMs = 30000;
    /// <summary>
    /// Starts true so the first Start runs. Stop sets it again so Start can restart the channel.
    /// </summary>
    private volatile bool _stopped = true;

    public event Action<WsConnectionState>? StatusChanged;
    public event Action<JsonElement>? MessageReceived;

    /// <summary>حداقل یک پیام pong در این بازه باید برسد وگرنه اتصال مرده حساب می‌شود.</summary>
    private DateTime _lastPongAt;

    public WsChannel(string name, Func<string> urlFactory)
    {
        Name = name;
        _urlFactory = urlFactory;
    }

    public void Start()
    {
        // A second Start while the channel is running is ignored, so only one loop runs.
        if (!_stopped)
        {
            return;
        }

        _stopped = false;
        _cts = new CancellationTokenSource();
        Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        _stopped = true;
        try { _cts?.Cancel(); } catch { }
        try { _socket?.Abort(); } catch { }
        StatusChanged?.Invoke(WsConnectionState.Disconnected);
    }

    public async Task<bool> SendAsync(object data)
    {
        var sock = _socket;
        // Nothing is queued. Between reconnects the call just returns false.
        if (sock == null || sock.State != WebSocketState.Open)
        {
            return false;
        }

        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data));
            await _sendLock.WaitAsync();
            try { await sock.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // This loop's own socket: after Stop and a quick Start, _socket may already hold the
            // next loop's socket, which this loop must not dispose.
            ClientWebSocket? socket = null;
            try
            {
                StatusChanged?.Invoke(WsConnectionState.Connecting);

                _socket = socket = new ClientWebSocket();
                await socket.ConnectAsync(new Uri(_urlFactory()), token);

                _retryDelayMs = 2000;
                _lastPongAt = DateTime.UtcNow;
                StatusChanged?.Invoke(WsConnectionState.Connected);

                // The linked token lets Stop cancel pings too. It is also cancelled as soon as the
                // receive loop returns.
                using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                var pingTask = PingLoopAsync(socket, pingCts.Token);
                await ReceiveLoopAsync(socket, token);

                pingCts.Cancel();
                // Waiting here makes sure the ping loop has stopped using this socket before the
                // finally block disposes it.
                try { await pingTask; } catch { }
            }
            catch when (token.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // دور بعدی حلقه با تأخیر دوباره وصل می‌شود.
            }
            finally
            {
                StatusChanged?.Invoke(WsConnectionState.Disconnected);
                try { socket?.Dispose(); } catch { }
                // Clears _socket only if it still points at this pass's socket.
                Interlocked.CompareExchange(ref _socket, null, socket);
            }

            if (token.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // Passing the token lets Stop cut the wait short.
                await Task.Delay(_retryDelayMs, token);
            }
            catch
            {
                break;
            }

            _retryDelayMs = Math.Min(_retryDelayMs * 2, MaxDelayMs);
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        // Messages longer than the buffer arrive in pieces and are joined in the memory stream
        // until EndOfMessage.
        var buffer = new byte[8192];

        while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame ends the receive loop, and RunLoopAsync treats it like any
                    // other drop and reconnects after the delay.
                    return;
                }

                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(ms.ToArray());
                // Clone keeps the element usable after the JsonDocument is disposed.
                root = doc.RootElement.Clone();
            }
            catch
            {
                continue;
            }

            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var type) && type.GetString() == "pong")
            {
                _lastPongAt = DateTime.UtcNow;
                continue;
            }

            try
            {
                MessageReceived?.Invoke(root);
            }
            catch
            {
                // handler خطا نباید حلقه دریافت را بشکند
            }
        }
    }

    private async Task PingLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // The first ping goes out 15 s after connecting, then one every 15 s.
            await Task.Delay(15000, token);

            if (socket.State != WebSocketState.Open)
            {
                return;
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes("{\"type\":\"ping\"}");
                await _sendLock.WaitAsync(token);
                try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token); }
                finally { _sendLock.Release(); }
            }
            catch
            {
                break;
            }

            // اگر بازه مشخصی هیچ pong ندید، اتصال TCP مرده است؛
            // با بستن سوکت حلقه دریافت خطا می‌گیرد و حلقه اصلی با تأخیر تاب‌آور دوباره وصل می‌شود.
            if ((DateTime.UtcNow - _lastPongAt).TotalSeconds > 45)
            {
                // With 15 s pings and a 45 s limit, about three intervals without any pong lead to
                // this close.
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "no-pong", token); } catch { }
                return;
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
