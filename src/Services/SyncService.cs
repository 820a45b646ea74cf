using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CalnoLor.Native.Data;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Services
{
    /// <summary>
    /// Keeps the local SQLite cache in sync with the server and tracks connectivity.
    /// Periodic delta sync runs every 30 minutes. Offline orders are pushed up
    /// before each sync round whenever the connection is available.
    /// </summary>
    public class SyncService
    {
        public const int DeltaSyncIntervalMinutes = 30;
        public const int RecentOrdersRetentionDays = 30;
        public const int LongTermOrdersRetentionDays = 180;
        /// <summary>
        /// The long-term backfill walks backwards in 7-day chunks, at most 3 chunks per run with a
        /// 1.5 s pause between them, so one run covers up to 21 days.
        /// </summary>
        private const int LongTermBackfillChunkDays = 7;
        private const int LongTermBackfillChunksPerRun = 3;
        private const int LongTermBackfillChunkDelayMs = 1500;

        private readonly ApiClient _api;
        private readonly LocalDatabase _db;
        private System.Timers.Timer? _timer;
        // Serialises the periodic / full sync rounds: the periodic timer, the
        // waitForLock background request and the full sync can all land on
        // ThreadPool threads concurrently. Non-waiting callers just skip when
        // a round is already running — that round covers them.
        private readonly SemaphoreSlim _syncLock = new(1, 1);

        public event EventHandler<SyncEventArgs>? SyncCompleted;
        public event EventHandler? OrdersUpdated;
        public event EventHandler? SupplierInvoicesUpdated;
        public event EventHandler<OrderLocationChangedEventArgs>? OrderLocationChanged;

        /// <summary>
        /// Raised around ANY sync work (full, delta, or an incremental per-range
        /// order fetch) so callers can show that the connection is busy rather
        /// than offline, and drop that note once the fetch settles
        /// (only the full/delta rounds raise SyncCompleted).
        /// </summary>
        public event EventHandler? SyncStarted;
        public event EventHandler? SyncFinished;

        public bool IsOnline { get; private set; }
        public string? LastError { get; private set; }

        /// <summary>
        /// In-memory mirror of the server's open orders, seeded by the
        /// full sync and refreshed per order by <see cref="FetchOpenOrderAsync"/>.
        /// Writes take a lock on the dictionary, since the full sync fills it on a pool thread, and
        /// readers get a copy taken under the same lock.
        /// </summary>
        public IReadOnlyDictionary<int, Order> LatestOpenOrders { get { lock (_latestOpenOrders) return new Dictionary<int, Order>(_latestOpenOrders); } }
        private readonly Dictionary<int, Order> _latestOpenOrders = new();

        public SyncService(ApiClient api, LocalDatabase db)
        {
            _api = api;
            _db = db;
        }

        /// <summary>Full sync on startup or manual refresh.</summary>
        public async Task<bool> RunFullSyncAsync()
        {
            // Waits unconditionally: a full sync is never skipped, it queues behind any periodic
            // or background round.
            await _syncLock.WaitAsync();
            SyncStarted?.Invoke(this, EventArgs.Empty);
            try
            {
                // Push anything queued up first.
                await PushOfflineOrdersAsync();
                await PushPendingProductOpsAsync();

                // Offline orders and product ops are pushed before the pull, so the server result
                // already includes them and does not overwrite local edits with older data.
                var result = await _api.FullSyncAsync();
                // Applying the result is heavy database work; keep it off the
                // calling thread.
                await Task.Run(() => ApplySyncResult(result, isFullSync: true));
                _db.SetLastFullSync(DateTime.Now);
                // The server clock is preferred as the next delta cursor so local clock skew
                // cannot open a gap; the local time is used only when the server sent none.
                _db.SetLastDeltaSync(result.ServerTime == default ? DateTime.Now : result.ServerTime);
                IsOnline = true;
                SyncCompleted?.Invoke(this, new SyncEventArgs { Success = true, IsFullSync = true });
                // These cache fills are not awaited, so they run after the lock is released and
                // never hold up the next sync round.
                _ = EnsureRecentOrdersCachedAsync(RecentOrdersRetentionDays);
                _ = EnsureRecentSupplierInvoicesCachedAsync(RecentOrdersRetentionDays);
                _ = EnsureLongTermOrdersCachedAsync();
                return true;
            }
            catch (Exception ex)
            {
                IsOnline = false;
                LastError = ApiClient.FriendlyErrorMessage(ex);
                SyncCompleted?.Invoke(this, new SyncEventArgs { Success = false, Message = LastError, IsFullSync = true });
                return false;
            }
            finally
            {
                // The lock is released before SyncFinished so a handler that starts another sync
                // does not deadlock on it.
                _syncLock.Release();
                SyncFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Start periodic delta sync (called after first open).</summary>
        public void StartPeriodicSync()
        {
            // Calling this twice is a no-op; only one timer ever exists until StopPeriodicSync.
            if (_timer != null) return;
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(DeltaSyncIntervalMinutes).TotalMilliseconds);
            // Elapsed fires on a ThreadPool thread; the delta sync's own lock check keeps
            // overlapping ticks from running together.
            _timer.Elapsed += async (_, _) => await RunDeltaSyncAsync();
            _timer.AutoReset = true;
            _timer.Start();
        }

        /// <summary>Trigger a background delta sync WITHOUT blocking the caller
        /// (fire-and-forget), so caches re-converge in seconds instead of
        /// waiting for the next 30-minute poll.
        ///
        /// Runs under <see cref="_syncLock"/> (shared with the periodic poll):
        /// if a sync is already in flight, this one waits for it to finish and
        /// then runs, so it is never dropped.
        /// </summary>
        public void RequestBackgroundSync() => Task.Run(() => RunDeltaSyncAsync(waitForLock: true));

        public void StopPeriodicSync()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        private async Task RunDeltaSyncAsync(bool waitForLock = false)
        {
            // Timer callbacks must not overlap: one DB, one sync at a time. The
            // periodic poll skips if a sync is already running; an explicit
            // background refresh WAITS for the running sync to finish and
            // then runs, so it can never be dropped.
            if (waitForLock)
                await _syncLock.WaitAsync();
            else if (!await _syncLock.WaitAsync(0))
                return;
            SyncStarted?.Invoke(this, EventArgs.Empty);
            try
            {
                await PushOfflineOrdersAsync();
                await PushPendingProductOpsAsync();

                // With no recorded delta cursor, the first delta falls back to the last 24 hours.
                var since = _db.GetLastDeltaSync() ?? DateTime.Now.AddDays(-1);
                var result = await _api.DeltaSyncAsync(since);
                // Off the calling thread — same rationale as the full sync above.
                await Task.Run(() => ApplySyncResult(result, isFullSync: false));
                _db.SetLastDeltaSync(result.ServerTime == default ? DateTime.Now : result.ServerTime);
                IsOnline = true;
                SyncCompleted?.Invoke(this, new SyncEventArgs { Success = true, IsFullSync = false });
                _ = EnsureRecentOrdersCachedAsync(RecentOrdersRetentionDays);
                _ = EnsureRecentSupplierInvoicesCachedAsync(RecentOrdersRetentionDays);
                _ = EnsureLongTermOrdersCachedAsync();
            }
            catch (Exception ex)
            {
                IsOnline = false;
                LastError = ApiClient.FriendlyErrorMessage(ex);
                SyncCompleted?.Invoke(this, new SyncEventArgs { Success = false, Message = LastError, IsFullSync = false });
            }
            finally
            {
                _syncLock.Release();
                SyncFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Push a single order immediately (used right after a POS sale when online).</summary>
        public async Task<bool> PushSingleOrderAsync(Order order)
        {
            try
            {
                var createResult = await _api.CreateOrderAsync(order);
                // The local row is marked synced first so a later failure updating the in-memory
                // order cannot cause a second server create.
                _db.MarkOrderSynced(order.Id, createResult.ServerId, createResult.InvoiceNumber);
                order.ServerId = createResult.ServerId;
                if (!string.IsNullOrEmpty(createResult.InvoiceNumber))
                    order.InvoiceNumber = createResult.InvoiceNumber;
                order.SyncedToServer = true;
                IsOnline = true;
                return true;
            }
            catch (Exception ex)
            {
                IsOnline = false;
                LastError = ApiClient.FriendlyErrorMessage(ex);
                return false;
            }
        }

        /// <summary>
        /// Requests a quick refresh of today's orders. Throttled to one request
        /// every 2 seconds so a burst of requests doesn't flood the backend,
        /// and syncs today's orders only — far cheaper than a full/delta sync.
        /// </summary>
        public void RequestQuickSync()
        {
            lock (_quickSyncGate)
            {
                // Compared in UTC so a local clock change such as daylight saving cannot block or
                // double the throttle.
                if ((DateTime.UtcNow - _lastQuickSyncTrigger).TotalSeconds < 2) return;
                _lastQuickSyncTrigger = DateTime.UtcNow;
            }
            _ = SyncTodayOrdersAsync();
        }

        public Task<bool> SyncTodayOrdersAsync() => SyncOrderRangeAsync(DateTime.Today, DateTime.Now);

        public Task<bool> EnsureRecentOrdersCachedAsync(int days = RecentOrdersRetentionDays) =>
            SyncOrderRangeAsync(DateTime.Today.AddDays(-(days - 1)), DateTime.Now);

        public async Task EnsureLongTermOrdersCachedAsync()
        {
            if (!await _longTermBackfillGate.WaitAsync(0))
                return;

            try
            {
                var target = DateTime.Today.AddDays(-(LongTermOrdersRetentionDays - 1));
                // With no saved cursor, the backfill starts where the 30-day recent window begins
                // (today and the 29 days before it), so the two ranges meet without a gap.
                var cursor = _db.GetLongTermBackfillUntil() ?? DateTime.Today.AddDays(-(RecentOrdersRetentionDays - 1));
                // Once the cursor reaches the 180-day target every later call returns here without
                // network work.
                if (cursor <= target) return;

                for (var i = 0; i < LongTermBackfillChunksPerRun && cursor > target; i++)
                {
                    var chunkTo = cursor;
                    var chunkFrom = chunkTo.AddDays(-LongTermBackfillChunkDays);
                    // The last chunk is clipped to the target; for example, 8 days left gives one
                    // 7-day chunk and then a 1-day chunk.
                    if (chunkFrom < target)
                        chunkFrom = target;

                    // On failure the cursor is not advanced, so the same chunk is retried on the
                    // next run.
                    if (!await SyncOrderRangeAsync(chunkFrom, chunkTo))
                        break;

                    cursor = chunkFrom;
                    // The cursor is saved after each chunk so a crash mid-run loses at most the
                    // chunk in progress.
                    _db.SetLongTermBackfillUntil(cursor);
                    if (cursor > target)
                        await Task.Delay(LongTermBackfillChunkDelayMs);
                }
            }
            finally
            {
                _longTermBackfillGate.Release();
            }
        }

        public async Task<bool> EnsureRecentSupplierInvoicesCachedAsync(int days = RecentOrdersRetentionDays)
        {
            try
            {
                var from = DateTime.Today.AddDays(-(days - 1));
                var to = DateTime.Now;
                var invoices = await _api.GetSupplierInvoicesByDateRangeAsync(from, to);
                await Task.Run(() =>
                {
                    // The window is replaced, not merged, so an invoice deleted on the server
                    // leaves the list.
                    _db.DeleteSupplierInvoicesInRange(from, to);
                    _db.UpsertSupplierInvoices(invoices);
                    // The purge runs after the upsert, so invoices older than the window are
                    // dropped even if the server still returned them.
                    _db.PurgeOldSupplierInvoices(days);
                });
                SupplierInvoicesUpdated?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ApiClient.FriendlyErrorMessage(ex);
                return false;
            }
        }

        public async Task<bool> SyncOrderRangeAsync(DateTime from, DateTime to)
        {
            // If this range was fetched before, ask the server only for
            // orders changed since that fetch. The key holds the exact bounds, so another span of
            // hours on the same day is fetched whole; a range that runs up to now is keyed as open.
            var rangeKey = (from, to >= DateTime.Now.AddMinutes(-1) ? DateTime.MaxValue : to);
            DateTime? since;
            lock (_rangeFetchGate)
                since = _lastRangeFetchAt.TryGetValue(rangeKey, out var t) ? t : null;

            // Bracket the fetch+merge so the connection status reads as busy
            // rather than offline while this round-trips.
            SyncStarted?.Invoke(this, EventArgs.Empty);
            try
            {
                // Stamped BEFORE the fetch: a change landing on the server
                // while we're merging must still be captured by the next
                // incremental query.
                var fetchStartedAt = DateTime.Now;
                var orders = await _api.GetOrdersByDateRangeAsync(from, to, since);
                // Write only rows whose content changed (off the calling
                // thread); the fetch time is recorded even when nothing changed.
                var changed = await Task.Run(() => WriteChangedOrders(orders));
                lock (_rangeFetchGate)
                    _lastRangeFetchAt[rangeKey] = fetchStartedAt;
                IsOnline = true;
                // OrdersUpdated is raised only when some row was really written, so repeated polls
                // with no change do not trigger UI refreshes.
                if (changed > 0)
                    OrdersUpdated?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                IsOnline = false;
                LastError = ApiClient.FriendlyErrorMessage(ex);
                return false;
            }
            finally
            {
                SyncFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        // Per-rangeKey last successful server fetch, for incremental requests.
        private readonly Dictionary<(DateTime From, DateTime To), DateTime> _lastRangeFetchAt = new();
        private readonly object _rangeFetchGate = new();
        private readonly object _quickSyncGate = new();
        private DateTime _lastQuickSyncTrigger = DateTime.MinValue;

        // Guards against overlapping chunked backfills.
        private readonly SemaphoreSlim _longTermBackfillGate = new(1, 1);

        // Re-merging a row whose content didn't change rewrites it for
        // nothing, so de-dupe by full row content per process — but BOUNDED:
        // every row gets a fresh apply at least once per window, deliberately
        // a short (5 min) TTL.
        private static readonly TimeSpan FingerprintTtl = TimeSpan.FromMinutes(5);
        private readonly Dictionary<int, (string Fp, DateTime At)> _orderFingerprints = new();
        private readonly object _fingerprintGate = new();

        /// <summary>
        /// Any field that changes here forces a rewrite; a field left out of this string is not
        /// detected as a change until the 5-minute TTL runs out.
        /// </summary>
        private static string Fingerprint(Order o)
        {
            var sb = new System.Text.StringBuilder(160);
            sb.Append(o.Status).Append('|').Append(o.PaymentStatus).Append('|')
              .Append(o.PaymentMethod).Append('|').Append(o.CourierId).Append('|')
              .Append(o.CourierName).Append('|').Append(o.TotalAmount).Append('|')
              .Append(o.InvoiceNumber).Append('|').Append(o.CustomerId).Append('|')
              .Append(o.CustomerName).Append('|').Append(o.CustomerAddress).Append('|')
              .Append(o.CustomerMobile).Append('|').Append(o.UserLat).Append('|')
              .Append(o.UserLng).Append('|').Append(o.DiscountAmount).Append('|')
              .Append(o.DeliveryFare).Append('|').Append(o.Notes).Append('|')
              .Append(o.TableNumber).Append('|').Append(o.OrderType);
            foreach (var it in o.Items)
                sb.Append('#').Append(it.ProductId).Append(':').Append(it.Name)
                  .Append(':').Append(it.Quantity).Append(':').Append(it.Total);
            return sb.ToString();
        }

        /// <summary>Merges only rows whose content changed since this
        /// process's last successful apply (or whose last apply is older than
        /// the fingerprint TTL), in ONE call.
        /// Returns the number of rows actually written — 0 means the cache is
        /// already current.</summary>
        private int WriteChangedOrders(List<Order> orders)
        {
            var changed = new List<Order>();
            var changedFps = new List<(int Id, string Fp)>();
            var now = DateTime.UtcNow;
            lock (_fingerprintGate)
            {
                foreach (var o in orders)
                {
                    var fp = Fingerprint(o);
                    if (_orderFingerprints.TryGetValue(o.Id, out var prev)
                        && prev.Fp == fp
                        && now - prev.At < FingerprintTtl)
                        continue;
                    changed.Add(o);
                    changedFps.Add((o.Id, fp));
                }
            }
            // Fingerprints are stored only after the upsert succeeds; if it throws, the same rows
            // are tried again on the next fetch.
            if (changed.Count == 0) return 0;
            _db.UpsertOrdersFromServer(changed);
            lock (_fingerprintGate)
                foreach (var (id, fp) in changedFps)
                    _orderFingerprints[id] = (fp, now);
            return changed.Count;
        }

        /// <summary>
        /// Watches a single order's delivery location and raises
        /// <see cref="OrderLocationChanged"/> when it moves.
        /// Replaces (and cancels) any watcher already running for the same local
        /// order, and stops on its own after <paramref name="duration"/>.
        /// </summary>
        public void WatchOrderLocation(
            int localOrderId,
            int serverOrderId,
            double? baselineLat,
            double? baselineLng,
            TimeSpan duration)
        {
            // The token source cancels itself after duration, which is what ends the watch with no
            // explicit stop.
            var cts = new CancellationTokenSource(duration);
            lock (_locationWatchGate)
            {
                if (_locationWatchers.TryGetValue(localOrderId, out var old))
                {
                    // Cancel on an already-disposed source throws; the old loop may have finished
                    // and disposed it.
                    try { old.Cancel(); } catch { }
                }
                _locationWatchers[localOrderId] = cts;
            }
            _ = Task.Run(() => LocationWatchLoopAsync(localOrderId, serverOrderId, baselineLat, baselineLng, cts));
        }

        public void StopAllLocationWatchers()
        {
            lock (_locationWatchGate)
            {
                foreach (var kvp in _locationWatchers)
                {
                    try { kvp.Value.Cancel(); } catch { }
                }
                _locationWatchers.Clear();
            }
        }

        private async Task LocationWatchLoopAsync(
            int localOrderId,
            int serverOrderId,
            double? baseLat,
            double? baseLng,
            CancellationTokenSource cts)
        {
            var token = cts.Token;
            double? lastLat = baseLat;
            double? lastLng = baseLng;
            var startedAt = DateTime.UtcNow;
            const int fastPollWindowSeconds = 120;
            var consecutiveErrors = 0;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    var elapsedSeconds = (DateTime.UtcNow - startedAt).TotalSeconds;
                    // Polls every 3 s for the first 2 minutes, then every 10 s.
                    var delay = elapsedSeconds < fastPollWindowSeconds ? 3000 : 10000;
                    await Task.Delay(delay, token);

                    try
                    {
                        var result = await _api.GetOrderLocationAsync(serverOrderId);
                        consecutiveErrors = 0;
                        IsOnline = true;

                        if (!SameLocation(result.Lat, result.Lng, lastLat, lastLng))
                        {
                            lastLat = result.Lat;
                            lastLng = result.Lng;
                            _db.SetOrderLocation(localOrderId, result.Lat, result.Lng);
                            OrderLocationChanged?.Invoke(this, new OrderLocationChangedEventArgs
                            {
                                LocalOrderId = localOrderId,
                                Lat = result.Lat,
                                Lng = result.Lng
                            });
                        }
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
                    {
                        LastError = ApiClient.FriendlyErrorMessage(ex);
                        // Five failures in a row end the watch early; any success resets the
                        // count.
                        if (++consecutiveErrors >= 5)
                            return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                lock (_locationWatchGate)
                {
                    // Removes the entry only if it is still this loop's source, so a replacement
                    // watcher for the same order is left in place.
                    if (_locationWatchers.TryGetValue(localOrderId, out var current) && ReferenceEquals(current, cts))
                        _locationWatchers.Remove(localOrderId);
                }
                cts.Dispose();
            }
        }

        private static bool SameLocation(double? aLat, double? aLng, double? bLat, double? bLng)
        {
            // Both sides missing counts as unchanged; a missing fix on one side only counts as a
            // move.
            if (aLat == null || aLng == null) return bLat == null || bLng == null;
            if (bLat == null || bLng == null) return false;
            // Exact compare would re-fire the local write and the event on
            // every poll for rounding noise; treat differences below 1e-7
            // degrees as "unchanged".
            return Math.Abs(aLat.Value - bLat.Value) < 0.0000001
                && Math.Abs(aLng.Value - bLng.Value) < 0.0000001;
        }

        private readonly Dictionary<int, CancellationTokenSource> _locationWatchers = new();
        private readonly object _locationWatchGate = new();

        private async Task PushOfflineOrdersAsync()
        {
            var unsynced = _db.GetUnsyncedOrders();
            // Each order is pushed in turn; PushSingleOrderAsync catches its own failures, so one
            // failed order does not stop the rest.
            foreach (var order in unsynced)
                await PushSingleOrderAsync(order);
        }

        /// <summary>
        /// Drains queued product create/update ops so an edit made while the
        /// network was unavailable is retried on the next sync round. Stops
        /// at the first failure (almost certainly still offline) rather than
        /// hammering every queued edit.
        /// </summary>
        private async Task PushPendingProductOpsAsync()
        {
            var pending = _db.GetPendingProductOps();
            foreach (var op in pending)
            {
                try
                {
                    // Any Kind other than "create" is treated as an update and needs a ProductId.
                    if (op.Kind == "create")
                        await _api.CreateProductAsync(op.PayloadJson);
                    else
                        await _api.UpdateProductAsync(op.ProductId!.Value, op.PayloadJson);
                    _db.RemovePendingProductOp(op.Id);
                }
                catch (ProductConflictException)
                {
                    // The server's version won — dropped from the queue.
                    _db.RemovePendingProductOp(op.Id);
                    LastError = $"یه ویرایشِ محصول (#{op.ProductId}) چون قدیمی‌تر از نسخه‌ی سرور بود نادیده گرفته شد.";
                }
                catch
                {
                    return; // still offline/unreachable — retry on next sync
                }
            }
        }

        private void ApplySyncResult(FullSyncResult result, bool isFullSync)
        {
            // Per-entity isolation: a failure in one table must not skip every
            // remaining one. LastError records what failed.
            TryUpsert("دسته‌ها", () => { if (result.Categories.Count > 0) _db.UpsertCategories(result.Categories); });
            TryUpsert("محصولات", () => { if (result.Products.Count > 0) _db.UpsertProducts(result.Products); });
            TryUpsert("مشتری‌ها", () => { if (result.Customers.Count > 0) _db.UpsertCustomers(result.Customers); });
            TryUpsert("پیک‌ها", () => { if (result.Couriers.Count > 0) _db.UpsertCouriers(result.Couriers); });
            TryUpsert("تنظیمات", () => { if (result.Settings != null) _db.SaveSettings(result.Settings); });

            // Orders: refresh the open-order view.
            if (isFullSync)
            {
                // Replace the whole in-memory set (NOT merge over it) so an
                // order closed while the app was offline drops out.
                // Per-row isolation here too: a failure on one order must not
                // strand the rest (nor the event below).
                lock (_latestOpenOrders) _latestOpenOrders.Clear();
                foreach (var order in result.OpenOrders)
                {
                    try
                    {
                        // Null invoice numbers and item names are normalised to empty strings
                        // before storing.
                        order.InvoiceNumber ??= "";
                        foreach (var item in order.Items)
                            item.Name ??= "";
                        lock (_latestOpenOrders) _latestOpenOrders[order.Id] = order;
                        _db.UpsertOrderFromServer(order);
                    }
                    catch { } // malformed row — skip it, keep the rest
                }
                if (result.OpenOrders.Count > 0)
                    OrdersUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        private void TryUpsert(string label, Action action)
        {
            try { action(); }
            catch (Exception ex) { LastError = $"سینک «{label}» ناموفق بود: {ex.Message}"; }
        }

        /// <summary>
        /// Pulls a single order (by Id) fresh from the server — looking at the
        /// last 6 hours — and updates the in-memory view and the local cache.
        /// Returns null when it isn't found or on any failure.
        /// </summary>
        public async Task<Order?> FetchOpenOrderAsync(int orderId)
        {
            try
            {
                // Only orders from the last 6 hours are fetched, so an older order is reported as
                // not found (null).
                var recentOrders = await _api.GetOrdersByDateRangeAsync(DateTime.Now.AddHours(-6), DateTime.Now);
                var order = recentOrders.FirstOrDefault(o => o.Id == orderId);
                IsOnline = true;
                if (order == null) return null;
                // Locked, since the caller's thread may differ from the full sync's pool thread.
                lock (_latestOpenOrders) _latestOpenOrders[orderId] = order;
                _db.UpsertOrderFromServer(order);
                return order;
            }
            catch (Exception ex)
            {
                IsOnline = false;
                LastError = ApiClient.FriendlyErrorMessage(ex);
                return null;
            }
        }
    }
}
