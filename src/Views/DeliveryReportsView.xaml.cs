/*
 * Drives a delivery screen with three parts: today's delivery orders without a courier, today's
 * assigned orders split into one tab per courier, and a report of delivery orders over a chosen
 * date and hour range with payment totals. On load the lists are built from the local database,
 * then today's orders are synced and read again. Later OrdersUpdated events are debounced into
 * RefreshFromDbAsync, which rebuilds a list only when its structure signature changed and
 * otherwise just patches card statuses. Realtime status pushes patch matching cards in place.
 * Courier changes go through AssignCourierBothAsync, which writes locally and then to the server,
 * after which the affected lists are reloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using Order = CalnoLor.Native.Models.Order;
using Courier = CalnoLor.Native.Models.Courier;

namespace CalnoLor.Native.Views
{
    public partial class DeliveryReportsView : UserControl
    {
        /// <summary>
        /// Incremented at the start of each refresh. A refresh whose captured value no longer
        /// matches after its background query drops its results, so only the latest refresh touches
        /// the UI.
        /// </summary>
        private int _refreshVersion;
        /// <summary>
        /// Read once on first load by LoadCouriers; the unassigned picker, the report picker and
        /// every row combo are filled from this cached copy.
        /// </summary>
        private List<Courier> _couriers = new List<Courier>();
        /// <summary>
        /// Cards of the unassigned tab. LoadUnassigned replaces the whole collection rather than
        /// editing it, and select-all and assign walk whatever collection is current.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DeliveryOrderCard> _unassignedCards =
            new System.Collections.ObjectModel.ObservableCollection<DeliveryOrderCard>();
        /// <summary>
        /// Cards of the current report, replaced on every LoadReportForRange. Its count decides
        /// whether a refresh also queries statuses for the report range, and printing uses its
        /// orders.
        /// </summary>
        private List<DeliveryOrderCard> _reportCards = new List<DeliveryOrderCard>();
        /// <summary>
        /// Flat list of every card across all courier tabs, cleared and refilled by
        /// LoadAssignedTabs, so status updates can reach cards held in per-tab collections.
        /// </summary>
        private readonly List<DeliveryOrderCard> _assignedCards = new List<DeliveryOrderCard>();

        /// <summary>
        /// Current report range, written only by LoadReportForRange. Refreshes read it for the
        /// status lookup, the print label reads it, and ReportApply_Click compares it to tell
        /// whether the range changed during a server sync.
        /// </summary>
        private DateTime _reportFrom = DateTime.Today;
        private DateTime _reportTo = DateTime.Now;

        /// <summary>
        /// Each OrdersUpdated restarts this timer, so a burst of updates less than 400 ms apart
        /// yields a single refresh 400 ms after the last one.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _refreshDebounce =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };

        /// <summary>
        /// Structure signatures of the lists as last built, compared against fresh data to choose
        /// between rebuilding a list and only patching statuses.
        /// </summary>
        private string _unassignedSig = "";
        private string _assignedSig = "";
        /// <summary>
        /// True until the first Loaded. The first load builds every list and the report defaults;
        /// later loads only refresh.
        /// </summary>
        private bool _firstLoad = true;

        public DeliveryReportsView()
        {
            InitializeComponent();
            // These zoom bars scale the unassigned and report tables; each courier tab gets its
            // own ZoomBar in LoadAssignedTabs.
            UnassignedZoom.Target = UnassignedTable;
            ReportZoom.Target = ReportTable;

            _refreshDebounce.Tick += async (_, _) =>
            {
                // Stopped before refreshing so it fires once per burst; a new OrdersUpdated during
                // the refresh starts it again.
                _refreshDebounce.Stop();
                await RefreshFromDbAsync();
            };

            Loaded += async (_, _) =>
            {
                // Handlers are attached on every Loaded, before any await, and detached on every
                // Unloaded, so each pair stays balanced even when the view is unloaded mid-refresh
                // and a reloaded view does not receive events twice.
                App.Sync.OrdersUpdated += Sync_OrdersUpdated;
                App.Realtime.OrderStatusChanged += Realtime_OrderStatusChanged;
                // Only the first load builds the lists and report controls. InitReportDefaults
                // also sets the initial report range to today, 00:00:00 to 23:59:59.
                if (_firstLoad)
                {
                    _firstLoad = false;
                    LoadCouriers();
                    LoadUnassigned();
                    LoadAssignedTabs();
                    InitReportDefaults();
                }
                else
                {
                    // A reloaded view keeps its lists, so it only catches up on changes made while
                    // it was unloaded.
                    await RefreshFromDbAsync();
                }
                // فقط سفارشات امروز سبک‌سنگین می‌شن - گزارش‌های قدیمی با دکمه «اعمال» بازسازی می‌شن
                await App.Sync.SyncTodayOrdersAsync();
                // This second refresh picks up whatever the sync of today's orders wrote; if
                // nothing structural changed, it only patches statuses.
                await RefreshFromDbAsync();
            };
            Unloaded += (_, _) =>
            {
                // Stopping the timer keeps a pending tick from refreshing an unloaded view;
                // RefreshFromDbAsync also returns early when not loaded.
                _refreshDebounce.Stop();
                App.Sync.OrdersUpdated -= Sync_OrdersUpdated;
                App.Realtime.OrderStatusChanged -= Realtime_OrderStatusChanged;
            };
        }

        // بازتایید real-time از سمت کارمند دیگه: فقط پایگاه محلی و UI به‌روز می‌شن -
        // هرگز LoadXxx/RebuildCards نمی‌زنیم چون در حال گرفتن ویجت کلیک‌شده‌ایم
        private void Realtime_OrderStatusChanged(int? serverId, string invoiceNumber, string status)
        {
            // The local database write runs on the thread pool and any failure is ignored, so the
            // visible status is updated even if the write fails.
            _ = System.Threading.Tasks.Task.Run(() => { try { App.Db.UpdateOrderStatus(serverId, invoiceNumber, status); } catch { } });
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The event may arrive after the view unloaded; cards are then left alone.
                if (!IsLoaded) return;
                // One order can appear both in a today tab and in the report as separate card
                // objects, so all three collections are searched and every match is updated. A
                // card matches by server id when one is given, or by a non-empty invoice number.
                foreach (var card in _unassignedCards.Concat(_assignedCards).Concat(_reportCards))
                {
                    var o = card.Order;
                    if ((serverId.HasValue && o.ServerId == serverId.Value) ||
                        (!string.IsNullOrEmpty(invoiceNumber) && o.InvoiceNumber == invoiceNumber))
                        card.SetStatus(status);
                }
            }));
        }

        private void Sync_OrdersUpdated(object sender, EventArgs e)
        {
            // Runs on the dispatcher so the timer and IsLoaded are used on the UI thread, whatever
            // thread raises the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded) return;
                // Stop then Start restarts the full 400 ms interval, so a countdown already
                // running cannot fire early.
                _refreshDebounce.Stop();
                _refreshDebounce.Start();
            }));
        }

        /// <summary>
        /// The window runs from midnight to the current moment, so orders created later today
        /// appear only on a later call. Only orders whose OrderType is "delivery" are kept.
        /// </summary>
        private List<Order> GetTodayDeliveryOrders()
        {
            return App.Db.GetOrdersInRange(DateTime.Today, DateTime.Now)
                .Where(o => o.OrderType == "delivery")
                .ToList();
        }

        // امضای ساختاری - فقط وقتی لازم داریم لیست رو دوباره بسازیم استفاده می‌شه
        private static string StructureSig(IEnumerable<Order> orders) =>
            string.Join(";",
                orders.OrderBy(o => o.Id)
                      .Select(o =>
                          $"{o.Id}:{o.CourierId}:{o.CourierName}:{o.CustomerName}:{o.CustomerAddress}:{o.PaymentMethod}:{o.InvoiceNumber}"));

        /// <summary>
        /// Cards whose order id has no entry keep their current status. No card is added or
        /// removed, so list widgets and their card selections stay intact.
        /// </summary>
        private static void ApplyStatuses(IEnumerable<DeliveryOrderCard> cards, IReadOnlyDictionary<int, string> statusByOrderId)
        {
            foreach (var card in cards)
            {
                if (statusByOrderId.TryGetValue(card.Order.Id, out string s))
                    card.SetStatus(s);
            }
        }

        // بازبینی سبک - یه کوئری فقط برای امروز (+ یکی برای وضعیت‌های لیست گزارش فقط وقتی لیست گزارش خالی نیست)
        private async System.Threading.Tasks.Task RefreshFromDbAsync()
        {
            // Also covers the debounce tick and the Loaded handler's second call if the view was
            // unloaded in the meantime.
            if (!IsLoaded) return;
            // The report flag and range are copied before the background query because the UI
            // thread may change them while it runs; for example, Apply can replace _reportCards
            // and the range mid-query.
            int version = ++_refreshVersion;
            bool needReport = _reportCards.Count > 0;
            var reportFrom = _reportFrom;
            var reportTo = _reportTo;

            var today = new List<Order>();
            var reportStatuses = new Dictionary<int, string>();
            try
            {
                // Both reads run off the UI thread. The lambda replaces the locals, and they are
                // read only after the await completes.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    today = GetTodayDeliveryOrders();
                    if (needReport) reportStatuses = App.Db.GetOrderStatuses(reportFrom, reportTo);
                });
            }
            catch
            {
                // A failed read leaves every list as it is; the next sync notification or load
                // tries again.
                return;
            }

            // تماس‌ها ممکنه نشست/پنجره رو بسازن/از بینه ببرن - قبل از هر تغییر UI چک کن
            if (version != _refreshVersion || !IsLoaded) return;

            var unassigned = today.Where(o => !o.CourierId.HasValue).ToList();
            var assigned = today.Where(o => o.CourierId.HasValue).ToList();
            // Maps each of today's order ids to its status, for patching cards when a list's
            // structure is unchanged.
            var statusByOrderId = today.ToDictionary(o => o.Id, o => o.Status);

            // Signatures cover id, courier, customer, address, payment and invoice, but not
            // status, and are sorted by id. A status-only change therefore takes the cheap
            // ApplyStatuses path, and a reordered query result does not count as a change. A
            // rebuild reuses the list already fetched instead of querying again.
            if (StructureSig(unassigned) != _unassignedSig) LoadUnassigned(today);
            else ApplyStatuses(_unassignedCards, statusByOrderId);

            if (StructureSig(assigned) != _assignedSig) LoadAssignedTabs(today);
            else ApplyStatuses(_assignedCards, statusByOrderId);

            // Report cards are only patched here, never rebuilt. When the report was empty, the
            // dictionary is empty and nothing changes.
            ApplyStatuses(_reportCards, reportStatuses);
        }

        private void LoadCouriers()
        {
            // Read only on first load; couriers added later reach the pickers and row combos only
            // when the view is constructed again.
            _couriers = App.Db.GetCouriers(false);
        }

        private async System.Threading.Tasks.Task AssignCourierBothAsync(Order order, int? courierId, string courierName)
        {
            // The in-memory order is updated first, so a card bound to it reflects the new courier
            // before the lists reload. The local database is written next, and the server is
            // called only for orders that have a server id.
            order.CourierId = courierId;
            order.CourierName = courierName;
            App.Db.AssignCourier(order.Id, courierId, courierName);
            if (order.ServerId is int sid)
            {
                // A server failure is reported but not rolled back: the local assignment stays,
                // and the message says the next sync retries.
                try { await App.Api.AssignCourierAsync(sid, courierId); }
                catch (Exception ex) { System.Windows.MessageBox.Show("تغییر محلی ثبت شد ولی ارسالش به سرور ناموفق بود: " + ApiClient.FriendlyErrorMessage(ex) + "\nسینک بعدی دوباره امتحان می‌کنه.", "خطا", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
            }
        }

        // ======================= تب: تخصیص نشده =======================
        private void LoadUnassigned(List<Order> todayDelivery = null)
        {
            // When called from a refresh, the list already fetched is reused; otherwise today's
            // orders are queried again. Newest orders come first.
            var unassigned = (todayDelivery ?? GetTodayDeliveryOrders())
                .Where(o => !o.CourierId.HasValue)
                .OrderByDescending(o => o.CreatedAt)
                .ToList();

            // Recording the signature here keeps the next refresh from rebuilding a list that
            // already matches.
            _unassignedSig = StructureSig(unassigned);
            // A new collection drops the selections of the previous cards, so the select-all box
            // is reset to match.
            _unassignedCards = new System.Collections.ObjectModel.ObservableCollection<DeliveryOrderCard>(
                unassigned.Select(o => new DeliveryOrderCard(o) { ShowRemoveButton = false }));
            UnassignedList.ItemsSource = _unassignedCards;
            UnassignedCountText.Text = $"{_unassignedCards.Count} سفارش";
            SelectAllUnassignedCheck.IsChecked = false;

            // Keeps the picked courier across rebuilds by id. It falls back to the first courier
            // if that courier is no longer listed, and to no selection when the list is empty.
            var previouslySelected = UnassignedCourierPicker.SelectedItem as Courier;
            UnassignedCourierPicker.ItemsSource = _couriers;
            UnassignedCourierPicker.SelectedItem = _couriers.FirstOrDefault(c => c.Id == previouslySelected?.Id) ?? _couriers.FirstOrDefault();
        }

        private void SelectAllUnassigned_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Applies the box state to every unassigned card; an indeterminate state counts as
            // unchecked.
            bool v = SelectAllUnassignedCheck.IsChecked == true;
            foreach (var c in _unassignedCards) c.IsSelected = v;
        }

        private async void AssignSelected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The selection is snapshotted because the loop below awaits, and a refresh may
            // replace _unassignedCards in the meantime.
            var selected = _unassignedCards.Where(c => c.IsSelected).ToList();
            if (selected.Count == 0) { System.Windows.MessageBox.Show("حداقل یه سفارش رو انتخاب کنید.", "توجه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
            if (UnassignedCourierPicker.SelectedItem is not Courier courier) { System.Windows.MessageBox.Show("یه پیک انتخاب کنید.", "توجه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }

            UnassignedStatusText.Visibility = System.Windows.Visibility.Visible;
            UnassignedStatusText.Text = $"در حال تخصیص {selected.Count} سفارش...";
            // Orders are assigned one at a time. A server failure on one shows a warning, and the
            // loop carries on with the next.
            foreach (var card in selected)
                await AssignCourierBothAsync(card.Order, courier.Id, courier.Name);

            UnassignedStatusText.Visibility = System.Windows.Visibility.Collapsed;
            // Both lists are rebuilt from the database after all assignments, which also updates
            // their signatures.
            LoadUnassigned();
            LoadAssignedTabs();
        }

        // ======================= تب: تخصیص شده - یه زبانه به‌ازای هر پیک =======================
        private void LoadAssignedTabs(List<Order> todayDelivery = null)
        {
            // The selected tab's header is read before the tabs are cleared, so the same courier's
            // tab can be reselected afterwards.
            var prevSelectedHeader = (AssignedCourierTabs.SelectedItem as System.Windows.Controls.TabItem)?.Header as string;
            var assigned = (todayDelivery ?? GetTodayDeliveryOrders()).Where(o => o.CourierId.HasValue).ToList();
            _assignedSig = StructureSig(assigned);
            // Grouped by both courier id and name, so one id stored under two names gives two
            // tabs; a blank name shows as a question mark. Tabs are sorted by name.
            var groups = assigned.GroupBy(o => new { Id = o.CourierId, Name = string.IsNullOrWhiteSpace(o.CourierName) ? "؟" : o.CourierName })
                                 .OrderBy(g => g.Key.Name)
                                 .ToList();

            AssignedCourierTabs.Items.Clear();
            _assignedCards.Clear();
            foreach (var group in groups)
            {
                // Each tab owns its card collection. The select-all box and remove button below
                // capture it, so they act only on that tab's orders.
                var cards = new System.Collections.ObjectModel.ObservableCollection<DeliveryOrderCard>(
                    group.OrderByDescending(o => o.CreatedAt).Select(o => new DeliveryOrderCard(o)));
                _assignedCards.AddRange(cards);

                var allCheck = new CheckBox { Content = "انتخاب همه", VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var countText = new System.Windows.Controls.TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(18, 0, 0, 0), Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"), Text = $"{cards.Count} سفارش" };
                var removeSelectedBtn = new System.Windows.Controls.Button { Content = "حذف تخصیص از انتخاب‌شده‌ها", Padding = new System.Windows.Thickness(12, 6, 12, 6), Margin = new System.Windows.Thickness(16, 0, 0, 0) };

                allCheck.Checked += (_, _) => { foreach (var c in cards) c.IsSelected = true; };
                allCheck.Unchecked += (_, _) => { foreach (var c in cards) c.IsSelected = false; };
                // Unassigns the tab's selected orders one by one, then rebuilds both lists, which
                // replaces this tab and its handlers.
                removeSelectedBtn.Click += async (_, _) =>
                {
                    var sel = cards.Where(c => c.IsSelected).ToList();
                    if (sel.Count == 0) { System.Windows.MessageBox.Show("حداقل یه سفارش رو انتخاب کنید.", "توجه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
                    foreach (var card in sel) await AssignCourierBothAsync(card.Order, null, null);
                    LoadUnassigned();
                    LoadAssignedTabs();
                };

                var tabTop = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 10) };
                tabTop.Children.Add(allCheck);
                tabTop.Children.Add(countText);
                tabTop.Children.Add(removeSelectedBtn);

                // Each tab gets its own header row, because one element cannot sit in two visual
                // trees.
                var tabHeaderRow = BuildTableHeaderRow();
                var tabItemsControl = new System.Windows.Controls.ItemsControl
                {
                    ItemsSource = cards,
                    ItemTemplate = (System.Windows.DataTemplate)FindResource("OrderRowTemplate"),
                    ItemsPanel = new System.Windows.Controls.ItemsPanelTemplate(new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel)))
                };
                var tabScroll = new System.Windows.Controls.ScrollViewer { Content = tabItemsControl, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };

                var tableStack = new System.Windows.Controls.DockPanel();
                System.Windows.Controls.DockPanel.SetDock(tabHeaderRow, System.Windows.Controls.Dock.Top);
                tableStack.Children.Add(tabHeaderRow);
                tableStack.Children.Add(tabScroll);

                // The zoom bar targets the DockPanel holding both header and rows, so the two
                // scale together.
                tabTop.Children.Add(new ZoomBar { ZoomKey = "delivery", Target = tableStack, Margin = new System.Windows.Thickness(24, 0, 0, 0) });

                var tabContent = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(14) };
                System.Windows.Controls.DockPanel.SetDock(tabTop, System.Windows.Controls.Dock.Top);
                tabContent.Children.Add(tabTop);
                tabContent.Children.Add(tableStack);

                var tab = new System.Windows.Controls.TabItem { Header = group.Key.Name, Content = tabContent };
                AssignedCourierTabs.Items.Add(tab);
                // Matched by header text; when two groups share a name, the later one ends up
                // selected.
                if (group.Key.Name == prevSelectedHeader) AssignedCourierTabs.SelectedItem = tab;
            }

            // Falls back to the first tab when the previous courier has no tab any more or nothing
            // was selected.
            if (AssignedCourierTabs.Items.Count > 0 && AssignedCourierTabs.SelectedItem == null)
                AssignedCourierTabs.SelectedIndex = 0;
        }

        // ======================= هدر سراسری جدول + ردیف هر سفارش - دقیقاً هم‌تراز =======================
        private System.Windows.Controls.Border BuildTableHeaderRow()
        {
            // Nine columns in a fixed order. The address column is star-sized but clamped to 130
            // to 240 pixels; all others have fixed widths.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(36) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(100) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(120) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinWidth = 130, MaxWidth = 240 });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(135) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(90) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(125) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(170) }); // پیک
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(110) }); // عملیات
            var headerStyle = (System.Windows.Style)FindResource("HeaderCellStyle");
            void Hdr(int col, string text, System.Windows.Thickness? margin = null)
            { var t = new System.Windows.Controls.TextBlock { Text = text, Style = headerStyle }; if (margin.HasValue) t.Margin = margin.Value; System.Windows.Controls.Grid.SetColumn(t, col); grid.Children.Add(t); }
            // Columns 0 and 8 get no header text.
            Hdr(1, "شماره فاکتور");
            Hdr(2, "نام مشتری", new System.Windows.Thickness(6, 0, 6, 0));
            Hdr(3, "آدرس", new System.Windows.Thickness(6, 0, 6, 0));
            Hdr(4, "زمان");
            Hdr(5, "پرداخت");
            Hdr(6, "وضعیت");
            Hdr(7, "نام پیک", new System.Windows.Thickness(6, 0, 6, 0));
            return new System.Windows.Controls.Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(249, 250, 251)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235)), BorderThickness = new System.Windows.Thickness(0, 0, 0, 2), Padding = new System.Windows.Thickness(10, 6, 10, 6), Margin = new System.Windows.Thickness(0, 0, 0, 2), Child = grid };
        }

        // ======================= تب: گزارش در بازه دلخواه =======================
        private void InitReportDefaults()
        {
            // Id 0 is a sentinel for no courier filter; LoadReportForRange skips filtering for it.
            var couriersWithAll = new List<Courier> { new Courier { Id = 0, Name = "همه پیک‌ها" } };
            couriersWithAll.AddRange(_couriers);
            ReportCourierPicker.ItemsSource = couriersWithAll;
            ReportCourierPicker.SelectedIndex = 0;

            ReportFromDate.SelectedDate = DateTime.Today;
            ReportToDate.SelectedDate = DateTime.Today;

            // Each list index equals its hour, which ReportApply_Click relies on when it turns
            // SelectedIndex into hours.
            var hours = Enumerable.Range(0, 24).Select(h => h.ToString("00") + ":00").ToList();
            ReportFromHour.ItemsSource = hours;
            ReportFromHour.SelectedIndex = 0;
            ReportToHour.ItemsSource = hours;
            ReportToHour.SelectedIndex = 23;

            // The initial report covers all of today, 00:00:00 to 23:59:59, the same range Apply
            // gives for the default pickers of 00:00 and 23:00.
            var from = DateTime.Today;
            var to = DateTime.Today.AddDays(1).AddSeconds(-1);
            LoadReportForRange(from, to);
        }

        private async void ReportApply_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Missing dates fall back to today, and missing hours fall back to the full day.
            var fromDate = ReportFromDate.SelectedDate ?? DateTime.Today;
            var toDate = ReportToDate.SelectedDate ?? DateTime.Today;
            int fromHour = ReportFromHour.SelectedIndex < 0 ? 0 : ReportFromHour.SelectedIndex;
            int toHour = ReportToHour.SelectedIndex < 0 ? 23 : ReportToHour.SelectedIndex;

            // The end hour is inclusive: from 8 to 17 on the same day gives 08:00:00 to 17:59:59.
            // The same hour on both sides is a valid one-hour window.
            var from = fromDate.Date.AddHours(fromHour);
            var to = toDate.Date.AddHours(toHour).AddMinutes(59).AddSeconds(59);
            // For example, from 10 to 9 on one day gives 10:00:00 and 09:59:59, which is rejected.
            if (to < from) { System.Windows.MessageBox.Show("بازه‌ی «تا» نمی‌تونه قبل از «از» باشه.", "توجه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }

            // This also sets _reportFrom and _reportTo, which the check after the sync compares
            // against.
            LoadReportForRange(from, to); // سریع از کش محلی - همیشه نمایش داده می‌شه
            ReportStatusText.Visibility = System.Windows.Visibility.Visible;
            ReportStatusText.Text = "در حال دریافت از سرور...";

            bool ok = await App.Sync.SyncOrderRangeAsync(from, to);
            ReportStatusText.Visibility = System.Windows.Visibility.Collapsed;
            if (!ok)
            {
                System.Windows.MessageBox.Show("دریافت از سرور ناموفق بود - فقط داده‌ی موجود توی اپ نمایش داده می‌شه.\n" + App.Sync.LastError, "آفلاین", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Reloads only if no other report load changed the range while the sync was running,
            // so a late result cannot overwrite a newer report.
            if (_reportFrom == from && _reportTo == to) LoadReportForRange(from, to);
        }

        private void LoadReportForRange(DateTime from, DateTime to)
        {
            _reportFrom = from;
            _reportTo = to;
            // The courier filter is taken from the picker at load time.
            var selectedCourier = ReportCourierPicker.SelectedItem as Courier;
            var orders = App.Db.GetOrdersInRange(from, to).Where(o => o.OrderType == "delivery");
            if (selectedCourier != null && selectedCourier.Id != 0)
                orders = orders.Where(o => o.CourierId == selectedCourier.Id);

            var list = orders.OrderByDescending(o => o.CreatedAt).ToList();
            _reportCards = list.Select(o => new DeliveryOrderCard(o) { ShowSelectCheckbox = false }).ToList();
            ReportList.ItemsSource = _reportCards;

            // The cash total includes card reader payments. Credit and card transfer have their
            // own totals, and the grand total sums every order whatever its method. Amounts are
            // formatted with group separators and no decimals.
            CashTotalText.Text = list.Where(o => o.PaymentMethod == "cash" || o.PaymentMethod == "card_reader").Sum(o => o.TotalAmount).ToString("#,0");
            CreditTotalText.Text = list.Where(o => o.PaymentMethod == "credit").Sum(o => o.TotalAmount).ToString("#,0");
            CardTransferTotalText.Text = list.Where(o => o.PaymentMethod == "card_transfer").Sum(o => o.TotalAmount).ToString("#,0");
            GrandTotalReportText.Text = list.Sum(o => o.TotalAmount).ToString("#,0");
        }

        private string ReportRangeLabel()
        {
            // The label is built from the range of the last loaded report, not from the pickers'
            // current values.
            return PersianDate.Format(_reportFrom, false) + " تا " + PersianDate.Format(_reportTo, true);
        }

        private void PrintCourierReport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Prints the orders of the last loaded report, while the courier name is read from the
            // picker as it stands now.
            if (_reportCards.Count == 0) { System.Windows.MessageBox.Show("سفارشی برای چاپ در این بازه وجود نداره.", "توجه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
            var courierName = (ReportCourierPicker.SelectedItem as Courier)?.Name ?? "همه پیک‌ها";
            // ShowDialog blocks until the window closes, so the reloads below see its changes.
            new CourierOrdersWindow(courierName, ReportRangeLabel(), _reportCards.Select(c => c.Order).ToList()) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
            // The window can remove courier assignments, so the lists are reloaded as after a row's courier change.
            LoadUnassigned();
            LoadAssignedTabs();
            LoadReportForRange(_reportFrom, _reportTo);
        }

        private void RowCourierCombo_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Fills the combo each time it loads, using the cached couriers plus a sentinel with
            // Id 0 for no courier.
            if (sender is not ComboBox combo || combo.DataContext is not DeliveryOrderCard card) return;
            var couriersWithNone = new List<Courier> { new Courier { Id = 0, Name = "بدون پیک" } };
            couriersWithNone.AddRange(_couriers);
            // A courier missing from the cached list (inactive, or added since) is listed under the
            // order's own courier name, so the combo shows it instead of falling back to none.
            if (card.Order.CourierId is int courierId && couriersWithNone.All(c => c.Id != courierId))
                couriersWithNone.Add(new Courier { Id = courierId, Name = card.Order.CourierName ?? "" });
            combo.ItemTemplate = (System.Windows.DataTemplate)FindResource("NameDisplayTemplate");
            combo.ItemsSource = couriersWithNone;
            // Setting SelectedItem raises SelectionChanged. That handler returns early because the
            // selected id already equals the order's courier, so loading a row never reassigns it.
            combo.SelectedItem = couriersWithNone.FirstOrDefault(c => c.Id == (card.Order.CourierId ?? 0)) ?? couriersWithNone[0];
        }

        private async void RowCourierCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo || combo.DataContext is not DeliveryOrderCard card) return;
            if (combo.SelectedItem is not Courier selected) return;
            // Sentinel 0 becomes null, meaning unassigned. The equality check stops redundant
            // writes, including the one the selection made in RowCourierCombo_Loaded would
            // otherwise cause.
            int? newCourierId = selected.Id == 0 ? null : selected.Id;
            if (newCourierId == card.Order.CourierId) return;

            // The name is cleared when unassigning. Both today lists are rebuilt afterwards. The
            // report is reloaded only when the row belongs to it, because report cards are
            // separate objects from the today cards.
            await AssignCourierBothAsync(card.Order, newCourierId, newCourierId.HasValue ? selected.Name : null);
            LoadUnassigned();
            LoadAssignedTabs();
            if (_reportCards.Contains(card)) LoadReportForRange(_reportFrom, _reportTo);
        }

        private async void RemoveAssignmentRow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The clicked element's DataContext is the row's card; other senders are ignored.
            if ((sender as System.Windows.FrameworkElement)?.DataContext is not DeliveryOrderCard card) return;
            await AssignCourierBothAsync(card.Order, null, null);
            LoadUnassigned();
            LoadAssignedTabs();
            // As in the combo handler, the report is reloaded only when the row is one of its
            // cards.
            if (_reportCards.Contains(card)) LoadReportForRange(_reportFrom, _reportTo);
        }
    }
}
