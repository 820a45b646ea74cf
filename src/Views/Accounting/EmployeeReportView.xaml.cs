/*
 * Builds a date-range report for one employee or courier, with totals for salary, advances and the
 * remaining amount, plus the list of advances. The person lists load as in the advance screen, and
 * the type combo decides which list PersonCombo shows. ShowReport_Click checks the selection and
 * the range, requests the report from App.Api and fills ResultPanel. That panel is hidden again
 * whenever the person type changes or a new request starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views.Accounting
{
    public partial class EmployeeReportView : UserControl
    {
        private List<Employee> _employees = new List<Employee>();
        private List<Courier> _couriers = new List<Courier>();
        private bool _isEmployee = true; // نوع فعلی انتخاب‌شده

        public EmployeeReportView()
        {
            InitializeComponent();
            var now = DateTime.Now;
            // The default range runs from the first day of the current month to now.
            FromDate.SelectedDate = new DateTime(now.Year, now.Month, 1);
            ToDate.SelectedDate = now;
            Loaded += async (_, _) => await LoadPeopleAsync();
        }

        private async System.Threading.Tasks.Task LoadPeopleAsync()
        {
            try
            {
                _employees = await App.Api.GetEmployeesAsync();
                _couriers = await App.Api.GetCouriersLiveAsync();
                ApplyPersonType();
            }
            catch (Exception ex)
            {
                StatusText.Text = "خطا در دریافت لیست: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private void PersonTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyPersonType();
        }

        private void ApplyPersonType()
        {
            if (PersonCombo == null) return;
            string tag = (PersonTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            _isEmployee = tag != "delivery_person";
            if (_isEmployee)
                PersonCombo.ItemsSource = _employees;
            else
                PersonCombo.ItemsSource = _couriers;
            PersonCombo.SelectedIndex = -1;
            ResultPanel.Visibility = Visibility.Collapsed; // پاک کردن گزارش قبلی
        }

        private async void ShowReport_Click(object sender, RoutedEventArgs e)
        {
            // Only the id matching _isEmployee is taken, so at most one is sent.
            int? empId = _isEmployee ? (PersonCombo.SelectedItem as Employee)?.Id : null;
            int? courId = !_isEmployee ? (PersonCombo.SelectedItem as Courier)?.Id : null;
            if (empId == null && courId == null)
            {
                StatusText.Text = "یک کارمند یا پیک انتخاب کنید.";
                return;
            }
            // Both dates are required; From may equal To but not come after it.
            if (FromDate.SelectedDate == null || ToDate.SelectedDate == null || FromDate.SelectedDate > ToDate.SelectedDate)
            {
                StatusText.Text = "بازه‌ی تاریخ نامعتبر است.";
                return;
            }

            // Validation messages above keep the current colour; only a real request resets it to
            // gray.
            StatusText.Foreground = Brushes.Gray;
            StatusText.Text = "در حال دریافت گزارش...";
            ResultPanel.Visibility = Visibility.Collapsed;
            try
            {
                // Dates are sent as yyyy-MM-dd in the invariant culture, so the Gregorian calendar
                // and Latin digits are used whatever the UI culture.
                var report = await App.Api.GetPersonnelReportAsync(empId, courId,
                    FromDate.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ToDate.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

                PersonNameText.Text = $"{report.Employee.Name} ({report.Employee.Post})";
                // For a courier, salary and remaining are shown as a dash. The #,0 format groups
                // thousands and rounds away decimals, so 1234567.6 becomes 1,234,568 with a comma
                // separator.
                TotalSalaryText.Text = report.IsDelivery ? "—" : $"{report.TotalSalary:#,0} تومان";
                TotalAdvancesText.Text = $"{report.TotalAdvances:#,0} تومان";
                RemainingText.Text = report.IsDelivery ? "—" : $"{report.Remaining:#,0} تومان";
                AdvancesGrid.ItemsSource = report.Advances;
                ResultPanel.Visibility = Visibility.Visible;
                StatusText.Text = "";
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }
    }
}
