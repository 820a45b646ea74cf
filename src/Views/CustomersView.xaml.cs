/*
 * Shows a customer grid that reloads on first display, after a pause in typing, on a
 * balance-filter change and after a confirmed edit dialog. Every one of these reloads goes through
 * LoadAsync, which queries the database on a worker thread and optionally narrows the rows by debt
 * or credit. Only the newest load writes Grid.ItemsSource. The three export buttons read back
 * whatever the grid currently shows and ask for a target file. RunExportAsync then writes that
 * file off the UI thread and reports the outcome in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CalnoLor.Native.Models;
using Microsoft.Win32;

namespace CalnoLor.Native.Views
{
    public partial class CustomersView : UserControl
    {
        /// <summary>
        /// Every keystroke restarts this timer, so a search runs only once typing has paused for
        /// the full 300 ms; typing one key every 200 ms never lets it tick.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        private int _loadNumber;

        public CustomersView()
        {
            InitializeComponent();

            _searchDebounce.Tick += async (_, _) =>
            {
                // Stopping first makes the timer one-shot; otherwise it would keep ticking every
                // 300 ms and reload again and again.
                _searchDebounce.Stop();
                await LoadAsync(SearchBox.Text);
            };

            Loaded += async (_, _) => await LoadAsync(null);
        }

        private async Task LoadAsync(string search)
        {
            // Each load takes a number; one overtaken by a later load leaves the grid to it.
            int load = ++_loadNumber;
            // The database query runs off the UI thread; everything after the await touches
            // controls and so stays on the dispatcher. A failed query is shown, not thrown into
            // the async void handlers that call this.
            List<Customer> customers;
            try { customers = await Task.Run(() => App.Db.GetCustomers(search)); }
            catch (Exception ex)
            {
                MessageBox.Show("خواندن مشتری‌ها ناموفق بود: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Index 1 keeps debtors, index 2 keeps customers with credit, and any other index
            // leaves the database rows unfiltered.
            if (BalanceFilterCombo.SelectedIndex == 1)
            {
                try
                {
                    CalnoLor.Native.Services.DebtorCustomersResult resp = await App.Api.GetDebtorCustomersAsync(search);
                    // ToDictionary throws on a repeated Id, and a null Data throws as well; either
                    // case lands in the catch below and falls back to the local balance.
                    var debtById = resp.Data.ToDictionary(d => d.Id, d => d.RealDebt);
                    // Customers the service did not list are dropped; for example, local rows A, B
                    // and C with service entries for A and C leave only A and C, each carrying the
                    // service's RealDebt.
                    customers = customers.Where(c => debtById.ContainsKey(c.Id)).ToList();
                    foreach (Customer c in customers) c.DebtBalance = debtById[c.Id];
                }
                catch
                {
                    // Any failure of the service call falls back to the locally stored
                    // DebtBalance, so the debtor filter still applies.
                    customers = customers.Where(c => c.DebtBalance > 0).ToList();
                }
            }
            else if (BalanceFilterCombo.SelectedIndex == 2)
            {
                customers = customers.Where(c => c.CreditBalance > 0).ToList();
            }

            if (load == _loadNumber) Grid.ItemsSource = customers;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private async void BalanceFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return; // رویداد ممکن است قبل از Loaded شلیک کند
            await LoadAsync(SearchBox.Text);
        }

        private async void NewCustomer_Click(object sender, RoutedEventArgs e)
        {
            var window = new CustomerEditWindow(null) { Owner = Window.GetWindow(this) };
            // Only a true dialog result reloads; false or null leaves the grid as it is.
            if (window.ShowDialog() == true)
                await LoadAsync(SearchBox.Text);
        }

        private async void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with nothing selected, or on an item that is not a Customer, does
            // nothing.
            if (!(Grid.SelectedItem is Customer customer)) return;

            var window = new CustomerEditWindow(customer) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true)
                await LoadAsync(SearchBox.Text);
        }

        /// <summary>
        /// Copies the grid's current, already filtered rows into a new list, so an export works on
        /// a fixed snapshot even if a later load replaces ItemsSource; a null source gives an empty
        /// list.
        /// </summary>
        private List<Customer> CurrentCustomers() =>
            (Grid.ItemsSource as IEnumerable<Customer>)?.ToList() ?? new List<Customer>();

        private async void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            List<Customer> customers = CurrentCustomers();
            if (!EnsureNotEmpty(customers)) return;

            var dlg = new SaveFileDialog
            {
                Title = "خروجی اکسل مشتری‌ها",
                Filter = "فایل اکسل (*.xlsx)|*.xlsx",
                FileName = $"مشتریان-{DateTime.Now:yyyy-MM-dd}.xlsx",
            };
            if (dlg.ShowDialog() != true) return;

            // The lambda runs on a worker thread, so it uses the list and file name captured here
            // and touches no controls.
            await RunExportAsync(() => CalnoLor.Native.Services.CustomerExportService.ExportToExcel(customers, dlg.FileName), dlg.FileName);
        }

        private async void ExportTxt_Click(object sender, RoutedEventArgs e)
        {
            List<Customer> customers = CurrentCustomers();
            if (!EnsureNotEmpty(customers)) return;

            var dlg = new SaveFileDialog
            {
                Title = "خروجی txt مشتری‌ها (همه‌ی داده‌ها)",
                Filter = "فایل متنی (*.txt)|*.txt",
                FileName = $"مشتریان-{DateTime.Now:yyyy-MM-dd}.txt",
            };
            if (dlg.ShowDialog() != true) return;

            await RunExportAsync(() => CalnoLor.Native.Services.CustomerExportService.ExportToTxt(customers, dlg.FileName), dlg.FileName);
        }

        private async void ExportMobiles_Click(object sender, RoutedEventArgs e)
        {
            List<Customer> customers = CurrentCustomers();
            if (!EnsureNotEmpty(customers)) return;

            var dlg = new SaveFileDialog
            {
                Title = "خروجی شماره موبایل‌ها",
                Filter = "فایل متنی (*.txt)|*.txt",
                FileName = $"موبایل-مشتریان-{DateTime.Now:yyyy-MM-dd}.txt",
            };
            if (dlg.ShowDialog() != true) return;

            await RunExportAsync(() => CalnoLor.Native.Services.CustomerExportService.ExportMobilesToTxt(customers, dlg.FileName), dlg.FileName);
        }

        private bool EnsureNotEmpty(List<Customer> customers)
        {
            if (customers.Count > 0) return true;
            MessageBox.Show("لیستِ فعلی خالیه، چیزی برای خروجی گرفتن نیست.", "خروجی",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        private async Task RunExportAsync(Action exportAction, string filePath)
        {
            try
            {
                // An exception thrown by the export on the worker thread resurfaces at this await,
                // so the success message appears only after the write finished without error.
                await Task.Run(exportAction);
                MessageBox.Show($"خروجی با موفقیت ذخیره شد:\n{filePath}", "خروجی", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطا در ساخت خروجی: {ex.Message}", "خروجی", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
