using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    public partial class MainWindow : Window
    {
        // Each view is built once, on its tab's first visit, and kept: the views expect to be shown again, not rebuilt.
        private readonly Dictionary<string, UIElement> _views = new();
        private bool _selecting;
        private int _syncRunning;
        private DateTime? _lastSync;

        public MainWindow()
        {
            InitializeComponent();

            foreach (TabItem tab in MainTabs.Items)
                if (RoleAccess.IsTabLocked((string)tab.Tag)) tab.Visibility = Visibility.Collapsed;
            if (RoleAccess.IsTabLocked(PlanAccess.TabCourierRadar)) CourierRadarButton.Visibility = Visibility.Collapsed;
            RoleText.Text = "نقش: " + RoleAccess.Label(RoleAccess.CurrentRole);

            // The role's own first tab, else the plan's, else the first open one (settings is open for every plan and role).
            var first = new[] { RoleAccess.DefaultTabOverride, PlanAccess.DefaultTab }
                .Concat(MainTabs.Items.Cast<TabItem>().Select(t => (string)t.Tag))
                .First(k => k != null && !RoleAccess.IsTabLocked(k) && !PlanAccess.IsTabLocked(k));
            ShowTab(MainTabs.Items.Cast<TabItem>().First(t => (string)t.Tag == first));

            // These events fire on background threads; the status line is updated on the UI thread.
            App.Sync.SyncStarted += (_, _) => OnUi(() => _syncRunning++);
            App.Sync.SyncFinished += (_, _) => OnUi(() => _syncRunning = Math.Max(0, _syncRunning - 1));
            App.Sync.SyncCompleted += (_, e) => OnUi(() => { if (e.Success) _lastSync = DateTime.Now; });
            App.Realtime.StatusChanged += () => OnUi(() => { });
            App.CallWatcher.StatusChanged += () => OnUi(() => { });
            App.Realtime.OrderDataChanged += App.Sync.RequestQuickSync;
            UpdateStatus();
        }

        /// <summary>Shows the given view: a ReportsView brings back the kept reports tab; a PosView opened to
        /// edit an order takes the pos tab without replacing the kept new-order PosView and its cart.</summary>
        public void NavigateTo(UserControl view)
        {
            if (view is ReportsView) { ShowTab(ReportsTab); return; }
            var tab = view is PosView ? PosTab : (TabItem)MainTabs.SelectedItem;
            if (ShowTab(tab)) tab.Content = view;
        }

        public async void OpenPosForCustomer(string name, string mobile)
        {
            if (ShowTab(PosTab))
                await ((PosView)_views[PlanAccess.TabPos]).PrefillCustomerForOrderAsync(name, mobile);
        }

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selectors inside the views (combo boxes, grids, inner tabs) bubble their SelectionChanged up to here.
            if (e.OriginalSource != MainTabs || _selecting) return;
            if (MainTabs.SelectedItem is TabItem tab) FillTab(tab);
        }

        /// <summary>Selects the tab and fills it; false when the role or the plan locks it.</summary>
        private bool ShowTab(TabItem tab)
        {
            if (RoleAccess.IsTabLocked((string)tab.Tag)) return false;
            _selecting = true;
            MainTabs.SelectedItem = tab;
            _selecting = false;
            return FillTab(tab);
        }

        /// <summary>PlanAccess re-reads the plan on every call, so the locks are checked at each switch.</summary>
        private bool FillTab(TabItem tab)
        {
            var key = (string)tab.Tag;
            if (RoleAccess.IsTabLocked(key) || PlanAccess.IsTabLocked(key))
            {
                tab.Content = new TextBlock
                {
                    Text = PlanAccess.LockedFeatureMessage,
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(24)
                };
                return false;
            }
            if (!_views.TryGetValue(key, out var view))
                _views[key] = view = CreateView(key);
            tab.Content = view;
            return true;
        }

        private static UIElement CreateView(string key) => key switch
        {
            // PosView's constructor takes an optional order, so it cannot go through SafeViewLoader.
            PlanAccess.TabPos => new PosView(),
            PlanAccess.TabReports => new TabControl
            {
                Items =
                {
                    new TabItem { Header = "گزارش فروش", Content = SafeViewLoader.Create<SalesReportView>() },
                    new TabItem { Header = "گزارش محصولات", Content = SafeViewLoader.Create<ReportsView>() },
                    new TabItem { Header = "گزارش مشتری", Content = SafeViewLoader.Create<CustomerReportView>() },
                    new TabItem { Header = "بدهکاران", Content = SafeViewLoader.Create<CreditReportView>() }
                }
            },
            PlanAccess.TabDeliveryReports => SafeViewLoader.Create<DeliveryReportsView>(),
            PlanAccess.TabCustomers => SafeViewLoader.Create<CustomersView>(),
            PlanAccess.TabProducts => SafeViewLoader.Create<ProductsView>(),
            PlanAccess.TabCouriers => SafeViewLoader.Create<CouriersView>(),
            PlanAccess.TabAccounting => SafeViewLoader.Create<AccountingView>(),
            _ => SafeViewLoader.Create<SettingsView>()
        };

        private async void CourierRadar_Click(object sender, RoutedEventArgs e)
        {
            if (RoleAccess.IsTabLocked(PlanAccess.TabCourierRadar) || PlanAccess.IsTabLocked(PlanAccess.TabCourierRadar))
            {
                MessageBox.Show(PlanAccess.LockedFeatureMessage, "دسترسی محدود", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            CourierRadarButton.IsEnabled = false;
            try
            {
                var result = await App.Api.CreateCourierRadarLinkAsync();
                if (string.IsNullOrWhiteSpace(result?.Url) || !Uri.TryCreate(result.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                    throw new InvalidOperationException("آدرس صفحه‌ی رادار پیک از سرور نامعتبر بود.");
                BrowserLauncher.OpenAppWindow(uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                MessageBox.Show("باز کردن رادار پیک ناموفق بود:\n" + ApiClient.FriendlyErrorMessage(ex), "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                CourierRadarButton.IsEnabled = true;
            }
        }

        private void OnUi(Action change) => Dispatcher.BeginInvoke(new Action(() => { change(); UpdateStatus(); }));

        private void UpdateStatus()
        {
            string sync = _syncRunning > 0 ? "در حال سینک..."
                : App.Sync.IsOnline ? "آنلاین" + (_lastSync is DateTime t ? " - آخرین سینک " + t.ToString("HH:mm") : "")
                : "آفلاین" + (string.IsNullOrEmpty(App.Sync.LastError) ? "" : ": " + App.Sync.LastError);
            StatusText.Text = sync + "   |   سالن: " + StateLabel(App.Realtime.SevdaStatus)
                + "   |   فایل تماس‌ها: " + StateLabel(App.CallWatcher.Status);
        }

        private static string StateLabel(WsConnectionState state) => state switch
        {
            WsConnectionState.Connected => "متصل",
            WsConnectionState.Connecting => "در حال اتصال...",
            _ => "قطع"
        };
    }
}
