/*
 * Lets the user pick an employee or a courier and browse, add and edit that person's salary
 * advances. On load both people lists come from App.Api, and the type combo chooses which one
 * feeds PersonCombo; _isEmployee records that choice, so SelectedEmployeeId and SelectedCourierId
 * yield at most one id. Picking a person resets _offset and loads the first page into Grid.
 * MoreButton appends later pages, and a confirmed create or edit dialog reloads from offset zero.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting
{
    public partial class AdvanceRegistrationView : UserControl
    {
        private List<Employee> _employees = new List<Employee>();
        private List<Courier> _couriers = new List<Courier>();
        /// <summary>
        /// Start index of the next page to request: reset to 0 whenever the list is reloaded from
        /// scratch, and raised by 10 on each MoreButton click.
        /// </summary>
        private int _offset;
        private bool _isEmployee = true; // نوع فعلی انتخاب‌شده

        public AdvanceRegistrationView()
        {
            InitializeComponent();
            Loaded += async (_, _) => await LoadPeopleAsync();
        }

        private async System.Threading.Tasks.Task LoadPeopleAsync()
        {
            try
            {
                // ApplyPersonType runs only after both calls succeed; a failure in either leaves
                // the combo unbound and shows the error instead.
                _employees = await App.Api.GetEmployeesAsync();
                _couriers = await App.Api.GetCouriersLiveAsync();
                ApplyPersonType();
            }
            catch (Exception ex)
            {
                StatusText.Visibility = Visibility.Visible;
                StatusText.Text = "خطا در دریافت لیست: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private void PersonTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyPersonType();
        }

        private void ApplyPersonType()
        {
            // Returns while PersonCombo is still null, since there is nothing to rebind yet.
            if (PersonCombo == null) return;
            string tag = (PersonTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // Any tag other than "delivery_person", including a missing selection, counts as
            // employee.
            _isEmployee = tag != "delivery_person";
            // پاک کردن فهرست و دکمه‌ها هنگام جابجایی بین کارمند
            // و پیک تا مساعدهٔ اشتباه ثبت/ویرایش نشود.
            if (_isEmployee)
                PersonCombo.ItemsSource = _employees;
            else
                PersonCombo.ItemsSource = _couriers;
            // Clearing the selection can fire PersonCombo_SelectionChanged, whose load then
            // returns at once because no id is selected.
            PersonCombo.SelectedIndex = -1;
            Grid.ItemsSource = null;
            MoreButton.Visibility = Visibility.Collapsed;
            NewAdvanceButton.Visibility = Visibility.Collapsed;
        }

        private async void PersonCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _offset = 0;
            NewAdvanceButton.Visibility = PersonCombo.SelectedItem != null ? Visibility.Visible : Visibility.Collapsed;
            await LoadAdvancesAsync(true);
        }

        /// <summary>
        /// At most one of these ids is non-null, chosen by _isEmployee; both are null when nothing,
        /// or an item of the other type, is selected.
        /// </summary>
        private int? SelectedEmployeeId => _isEmployee ? (PersonCombo.SelectedItem as Employee)?.Id : null;
        private int? SelectedCourierId => !_isEmployee ? (PersonCombo.SelectedItem as Courier)?.Id : null;

        private async System.Threading.Tasks.Task LoadAdvancesAsync(bool replace)
        {
            int? empId = SelectedEmployeeId, courId = SelectedCourierId;
            if (empId == null && courId == null) return;
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "در حال دریافت...";
            try
            {
                var page = await App.Api.GetAdvancesAsync(empId, courId, _offset);
                // A late page for a person no longer selected is dropped; the new selection has
                // started its own load.
                if (empId != SelectedEmployeeId || courId != SelectedCourierId) return;
                if (replace)
                    Grid.ItemsSource = page.Data;
                else
                {
                    // Appends to a fresh copy of the rows already shown and rebinds it, so the
                    // grid gets a new source; an empty grid starts the copy empty.
                    var current = new List<Advance>(Grid.ItemsSource as IEnumerable<Advance> ?? new List<Advance>());
                    current.AddRange(page.Data);
                    Grid.ItemsSource = current;
                }
                MoreButton.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
                // The status line stays visible only when the grid has no rows, and then shows the
                // empty-list message set on the next line.
                StatusText.Visibility = Grid.ItemsSource is System.Collections.ICollection coll && coll.Count > 0
                    ? Visibility.Collapsed : Visibility.Visible;
                StatusText.Text = "مساعده‌ای ثبت نشده";
            }
            catch (Exception ex)
            {
                StatusText.Visibility = Visibility.Visible;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private async void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            // For example, a second click from 0 requests offset 20, and its rows are added below
            // those already shown.
            _offset += 10;
            await LoadAdvancesAsync(false);
        }

        private async void NewAdvanceButton_Click(object sender, RoutedEventArgs e)
        {
            int? empId = SelectedEmployeeId;
            int? courId = SelectedCourierId;
            if (empId == null && courId == null) return;
            string name = _isEmployee ? (PersonCombo.SelectedItem as Employee)?.Name : (PersonCombo.SelectedItem as Courier)?.Name;
            var dialog = new AdvanceCreateWindow(name ?? "", empId, courId) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                // After a save the list is reloaded from the first page, replacing every page
                // loaded so far.
                _offset = 0;
                await LoadAdvancesAsync(true);
            }
        }

        private async void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem is not Advance adv) return;
            var dialog = new AdvanceEditWindow(adv) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                _offset = 0;
                await LoadAdvancesAsync(true);
            }
        }
    }
}
