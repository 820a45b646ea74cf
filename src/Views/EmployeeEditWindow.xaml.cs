/*
 * Dialog for creating or editing an employee through App.Api. The constructor either fills the
 * fields from an existing Employee or sets defaults. On save, TryBuildEmployee validates the
 * fields and builds the object sent to the API, and a successful save or delete closes the dialog
 * with DialogResult true. Editing and deleting both require the account password, which is passed
 * along with the update and delete calls.
 */
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CalnoLor.Native.Views
{
    /// <summary>
    /// پنجرهٔ افزودن/ویرایش کارمند.
    /// </summary>
    public partial class EmployeeEditWindow : Window
    {
        /// <summary>
        /// Null means create mode. Only the Id is kept from the employee passed in, and it is sent
        /// separately from the built object.
        /// </summary>
        private readonly int? _existingId;

        public EmployeeEditWindow(Employee? existing)
        {
            InitializeComponent();
            PostCombo.ItemsSource = EmployeePosts.All;
            _existingId = existing?.Id;

            if (existing != null)
            {
                TitleText.Text = "ویرایش کارمند";
                NameBox.Text = existing.Name;
                // Selection matches against the EmployeePosts.All entries. A stored post that is
                // not in that list leaves nothing selected, and saving then reports the
                // required-field error.
                PostCombo.SelectedItem = existing.Post;
                MobileBox.Text = existing.Mobile;
                CardBox.Text = existing.CardNumber;
                NationalIdBox.Text = existing.NationalId;
                SalaryBox.Text = existing.BaseSalary.ToString();
                // HireDate is stored as a string; if it fails to parse, the picker stays empty and
                // saving is blocked until a date is picked.
                if (DateTime.TryParse(existing.HireDate, out var hd))
                    HireDatePicker.SelectedDate = hd;

                // The password field and the delete button appear only in edit mode.
                PasswordPanel.Visibility = Visibility.Visible;
                DeleteButton.Visibility = Visibility.Visible;
            }
            else
            {
                PostCombo.SelectedIndex = 0;
                HireDatePicker.SelectedDate = DateTime.Now;
            }
        }

        /// <summary>
        /// Always produces a fresh Employee, with no Id set, and fills it only after every check
        /// passes. On failure it returns false with a message.
        /// </summary>
        private bool TryBuildEmployee(out Employee employee, out string error)
        {
            employee = new Employee();
            error = "";
            var name = NameBox.Text.Trim();
            var post = PostCombo.SelectedItem as string ?? "";
            var mobile = MobileBox.Text.Trim();
            var card = CardBox.Text.Trim();
            var nationalId = NationalIdBox.Text.Trim();
            // Commas are removed before parsing, so "12,500,000" becomes 12500000. A decimal value
            // such as "1.5" fails the long parse.
            var salaryText = SalaryBox.Text.Trim().Replace(",", "");

            if (name == "" || post == "" || mobile == "" || card == "" || nationalId == "" || salaryText == "" || !HireDatePicker.SelectedDate.HasValue)
            {
                error = "همه‌ی فیلدها الزامی است.";
                return false;
            }

            if (!long.TryParse(salaryText, out var salary))
            {
                error = "حقوق پایه باید عدد باشد.";
                return false;
            }

            employee.Name = name;
            employee.Post = post;
            employee.Mobile = mobile;
            employee.CardNumber = card;
            employee.NationalId = nationalId;
            employee.BaseSalary = salary;
            // Written in yyyy-MM-dd form with the invariant culture, so the stored digits do not
            // depend on the machine's regional settings.
            employee.HireDate = HireDatePicker.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildEmployee(out var dto, out var error))
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = error;
                return;
            }
            // The password check runs only after the fields are valid, and only in edit mode.
            if (_existingId != null && string.IsNullOrEmpty(PasswordBox.Password))
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "برای ویرایش، رمز عبور حساب را وارد کنید.";
                return;
            }

            // The button is disabled during the await so a second click cannot send the request
            // again. It is enabled again only on failure, because success closes the window.
            SaveButton.IsEnabled = false;
            StatusText.Foreground = Brushes.Gray;
            StatusText.Text = "در حال ذخیره...";

            try
            {
                if (_existingId == null)
                    await App.Api.CreateEmployeeAsync(dto);
                else
                    await App.Api.UpdateEmployeeAsync(_existingId.Value, dto, PasswordBox.Password);

                // Setting DialogResult closes a window opened with ShowDialog and returns true to
                // the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
                SaveButton.IsEnabled = true;
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_existingId == null) return;
            if (string.IsNullOrEmpty(PasswordBox.Password))
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "برای حذف، رمز عبور حساب را وارد کنید.";
                return;
            }
            // Confirmation is asked only after the password is present, so cancelling here sends
            // nothing.
            if (MessageBox.Show($"کارمند «{NameBox.Text}» حذف بشه؟", "حذف کارمند",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Both buttons are locked so that save and delete cannot overlap while the request is
            // running.
            DeleteButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
            StatusText.Foreground = Brushes.Gray;
            StatusText.Text = "در حال حذف...";

            try
            {
                await App.Api.DeleteEmployeeAsync(_existingId.Value, PasswordBox.Password);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
                DeleteButton.IsEnabled = true;
                SaveButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with a false result; nothing is sent.
            DialogResult = false;
        }
    }
}
