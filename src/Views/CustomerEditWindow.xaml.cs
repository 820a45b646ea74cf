/*
 * Creates a new customer or edits an existing one, depending on whether a Customer is passed to
 * the constructor. In edit mode, details and addresses are fetched from App.Api once the window
 * has loaded. Debt settlement, credit and address add/edit/delete each call the API and then
 * either patch the bound address list or reload the details. Save checks the name and phone
 * numbers, creates or updates the customer on the server, mirrors the result into App.Db, requests
 * a background sync and closes the dialog. Failures are reported in StatusText rather than thrown,
 * and _editingAddressId decides whether the address form adds or edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    public partial class CustomerEditWindow : Window
    {
        /// <summary>
        /// Bound as the list's ItemsSource, so inserts, replacements and removals made here show up
        /// in the list without reloading from the server.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<CustomerAddress> _addresses = new();
        /// <summary>
        /// Null means create mode; every handler that works on an existing customer returns early
        /// when it is null.
        /// </summary>
        private readonly int? _existingId;
        /// <summary>
        /// Null means the address form adds a new address; EditAddress_Click sets it to an id and
        /// ResetAddressForm clears it.
        /// </summary>
        private int? _editingAddressId;

        /// <summary>
        /// Set only by the create path of Save_Click, so after editing an existing customer these
        /// keep their default values.
        /// </summary>
        public int? CreatedCustomerId { get; private set; }
        public string CreatedName { get; private set; }
        public string CreatedMobile { get; private set; }
        public string CreatedSubCode { get; private set; }
        public string CreatedAddress { get; private set; }
        public decimal CreatedFare { get; private set; }

        public CustomerEditWindow(Customer existing, string prefillMobile = null, string prefillLandline = null)
        {
            InitializeComponent();
            _existingId = existing?.Id;
            AddressesList.ItemsSource = _addresses;

            if (existing != null)
            {
                TitleText.Text = "ویرایش مشتری";
                NewAddressPanel.Visibility = Visibility.Collapsed;
                TitlePanel.Visibility = Visibility.Collapsed;
                ExistingCustomerPanel.Visibility = Visibility.Visible;
                NameBox.Text = existing.Name;
                MobileBox.Text = existing.Mobile ?? "";
                // Loading runs in the Loaded event because a constructor cannot await;
                // LoadDetailsAsync catches its own errors, so this async lambda does not throw.
                Loaded += async (_, _) => await LoadDetailsAsync();
            }
            else
            {
                // Prefill applies only in create mode, and blank or whitespace-only values are
                // ignored.
                if (!string.IsNullOrWhiteSpace(prefillMobile)) MobileBox.Text = prefillMobile;
                if (!string.IsNullOrWhiteSpace(prefillLandline)) UphoneBox.Text = prefillLandline;
            }
        }

        private async System.Threading.Tasks.Task LoadDetailsAsync()
        {
            if (_existingId == null) return;
            try
            {
                var d = await App.Api.GetCustomerDetailsAsync(_existingId.Value);
                UphoneBox.Text = d.Uphone ?? "";
                // The server's mobile fills the box only when it is still empty, so a value
                // already set from the passed customer is kept.
                if (string.IsNullOrEmpty(MobileBox.Text)) MobileBox.Text = d.Mobile ?? "";
                SubcodeText.Text = "کد اشتراک: " + (d.Subcode ?? "-");
                // Zero or negative debt shows the no-debt text; otherwise the amount is formatted
                // N0, with no decimals, next to the unpaid invoice count.
                DebtText.Text = d.RealDebt > 0 ? $"بدهی: {d.RealDebt:N0} تومان ({d.UnpaidCount} فاکتور نسیه)" : "بدون بدهی";
                CreditText.Text = d.CreditBalance > 0 ? $"بستانکاری: {d.CreditBalance:N0} تومان" : "";
                var list = await App.Api.GetCustomerAddressesAsync(_existingId.Value);
                // Clearing before refilling lets this method run again after a settlement or
                // credit change without duplicating rows. If the address call fails, the detail
                // texts above are already updated but the old list stays.
                _addresses.Clear();
                foreach (var a in list) _addresses.Add(a);
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا در بارگذاری اطلاعات مشتری: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private async void SettleDebts_Click(object sender, RoutedEventArgs e)
        {
            if (_existingId == null) return;
            // Nothing is sent unless the user confirms; all unpaid credit invoices are then
            // settled as cash in one server call.
            if (MessageBox.Show("همه‌ی فاکتورهای نسیه‌ی این مشتری به صورت نقدی تسویه بشه؟", "تسویه بدهی", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var r = await App.Api.SettleCustomerDebtsAsync(_existingId.Value, "cash");
                StatusText.Foreground = Brushes.Green;
                StatusText.Text = $"{r.UpdatedOrders} فاکتور به مبلغ {r.TotalSettled:N0} تومان تسویه شد.";
                // Reloading refreshes the debt and credit texts, which are only computed in
                // LoadDetailsAsync.
                await LoadDetailsAsync();
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private async void AddCredit_Click(object sender, RoutedEventArgs e)
        {
            if (_existingId == null) return;
            var input = new SimpleInputWindow("افزودن بستانکاری", "مبلغ (تومان)") { Owner = this };
            if (input.ShowDialog() != true) return;
            // Input is parsed with the current culture after trimming; text that does not parse,
            // zero and negative amounts are rejected before any server call.
            if (!decimal.TryParse(input.Value.Trim(), out decimal amount) || amount <= 0)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "مبلغ معتبر نیست.";
                return;
            }
            try
            {
                var newBal = await App.Api.AddCustomerCreditAsync(_existingId.Value, amount, null, null);
                StatusText.Foreground = Brushes.Green;
                StatusText.Text = $"بستانکاری ثبت شد. موجودی جدید: {newBal:N0} تومان";
                await LoadDetailsAsync();
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private void EditAddress_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag must hold the int address id; any other sender is ignored.
            if (!((sender as FrameworkElement)?.Tag is int addressId)) return;
            var addr = _addresses.FirstOrDefault(a => a.Id == addressId);
            if (addr == null) return;
            _editingAddressId = addressId;
            NewAddressBox.Text = addr.Address;
            NewAddressPlaqueBox.Text = addr.Plaque ?? "";
            // The fare is shown without decimals, for example 12500.6 becomes "12501".
            NewAddressFareBox.Text = addr.Fare.ToString("0");
            AddressFormTitle.Text = "ویرایش آدرس";
            SaveAddressButton.Content = "ذخیره ویرایش";
            CancelEditAddressButton.Visibility = Visibility.Visible;
            StatusText.Text = "";
        }

        private void CancelEditAddress_Click(object sender, RoutedEventArgs e) => ResetAddressForm();

        private void ResetAddressForm()
        {
            _editingAddressId = null;
            NewAddressBox.Text = "";
            NewAddressPlaqueBox.Text = "";
            NewAddressFareBox.Text = "0";
            AddressFormTitle.Text = "افزودن آدرس جدید";
            SaveAddressButton.Content = "+ افزودن آدرس";
            CancelEditAddressButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// One handler serves both modes: it updates the address when _editingAddressId is set and
        /// adds a new one otherwise.
        /// </summary>
        private async void AddAddress_Click(object sender, RoutedEventArgs e)
        {
            if (_existingId == null) return;
            var addr = NewAddressBox.Text.Trim();
            var plaque = NewAddressPlaqueBox.Text.Trim();
            // A fare that does not parse leaves fare at 0, so invalid text is saved as a zero
            // fare.
            decimal.TryParse(NewAddressFareBox.Text.Trim(), out decimal fare);
            if (string.IsNullOrEmpty(addr))
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "متن آدرس رو وارد کنید.";
                return;
            }

            try
            {
                if (_editingAddressId != null)
                {
                    var editId = _editingAddressId.Value;
                    await App.Api.UpdateCustomerAddressAsync(
                        _existingId.Value, editId, addr,
                        string.IsNullOrEmpty(plaque) ? null : plaque, fare, null, null);
                    // The collection is copied to a List only to use FindIndex; when the row is no
                    // longer present, only the server is updated.
                    var idx = _addresses.ToList().FindIndex(a => a.Id == editId);
                    if (idx >= 0)
                    {
                        var existing = _addresses[idx];
                        // The stored address is trimmed and compared ordinally; when the text
                        // changed, Lat and Lng are cleared because they belonged to the old
                        // address, while edits to plaque or fare keep them.
                        var addressChanged = !string.Equals(existing.Address?.Trim(), addr, StringComparison.Ordinal);
                        // Replacing the whole element at its index is what updates the bound row.
                        _addresses[idx] = new CustomerAddress
                        {
                            Id = editId,
                            Address = addr,
                            Plaque = string.IsNullOrEmpty(plaque) ? null : plaque,
                            Fare = fare,
                            Lat = addressChanged ? null : existing.Lat,
                            Lng = addressChanged ? null : existing.Lng,
                        };
                    }
                    StatusText.Foreground = Brushes.Green;
                    StatusText.Text = "آدرس بروزرسانی شد.";
                }
                else
                {
                    var newId = await App.Api.AddCustomerAddressAsync(
                        _existingId.Value, addr, string.IsNullOrEmpty(plaque) ? null : plaque, fare);
                    // New addresses are inserted at the top, using the id returned by the server,
                    // without refetching the list.
                    _addresses.Insert(0, new CustomerAddress
                    {
                        Id = newId,
                        Address = addr,
                        Plaque = string.IsNullOrEmpty(plaque) ? null : plaque,
                        Fare = fare
                    });
                    StatusText.Foreground = Brushes.Green;
                    StatusText.Text = "آدرس اضافه شد.";
                }
                // The form is reset only after success, so a failed request leaves the input in
                // place for another try.
                ResetAddressForm();
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private async void DeleteAddress_Click(object sender, RoutedEventArgs e)
        {
            if (_existingId == null) return;
            if (!((sender as FrameworkElement)?.Tag is int addressId)) return;
            if (MessageBox.Show("این آدرس حذف بشه؟", "حذف آدرس", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The row is removed locally only after the server delete succeeds.
                await App.Api.DeleteCustomerAddressAsync(_existingId.Value, addressId);
                var found = _addresses.FirstOrDefault(a => a.Id == addressId);
                if (found != null) _addresses.Remove(found);
                // If the deleted address was open in the form, resetting stops a later save from
                // targeting its id.
                if (_editingAddressId == addressId) ResetAddressForm();
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = NameBox.Text.Trim();
            var mobile = MobileBox.Text.Trim();
            var uphone = UphoneBox.Text.Trim();

            // A name is required together with at least one of mobile or landline.
            if (string.IsNullOrEmpty(name) || (string.IsNullOrEmpty(mobile) && string.IsNullOrEmpty(uphone)))
            {
                StatusText.Foreground = Brushes.OrangeRed; StatusText.Text = "نام و حداقل یکی از شماره‌ها الزامی است."; return;
            }
            // A mobile must be exactly 11 digits beginning with 09; the landline has no format
            // check.
            if (!string.IsNullOrEmpty(mobile) && !Regex.IsMatch(mobile, "^09[0-9]{9}$"))
            {
                StatusText.Foreground = Brushes.OrangeRed; StatusText.Text = "شماره موبایل معتبر نیست (مثال: 09123456789)"; return;
            }

            if (_existingId == null)
            {
                // The chosen title is added only for new customers. With a title "T", the name
                // "Ali" becomes "T Ali", while "T Ali" or "T" alone stays unchanged.
                var chosenTitle = (TitleCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
                if (chosenTitle.Length > 0 && !name.StartsWith(chosenTitle + " ", StringComparison.Ordinal) && name != chosenTitle)
                    name = chosenTitle + " " + name;
            }

            // Disabling the button prevents a second submission; it is re-enabled only on failure,
            // since success closes the window.
            SaveButton.IsEnabled = false;
            StatusText.Foreground = Brushes.Gray; StatusText.Text = "در حال ذخیره...";
            try
            {
                if (_existingId == null)
                {
                    var addr = AddressBox.Text.Trim();
                    decimal.TryParse(FareBox.Text.Trim(), out decimal fare);
                    var r = await App.Api.CreateCustomerAsync(
                        name,
                        string.IsNullOrEmpty(mobile) ? null : mobile,
                        string.IsNullOrEmpty(uphone) ? null : uphone,
                        string.IsNullOrEmpty(addr) ? null : addr,
                        string.IsNullOrEmpty(PlaqueBox.Text.Trim()) ? null : PlaqueBox.Text.Trim(),
                        fare);
                    // A status of "exists" means the server matched an existing customer by phone.
                    // The Created* properties below still return that customer's id and subcode.
                    if (r.Status == "exists")
                        MessageBox.Show("این شماره قبلاً برای کد اشتراک " + r.Subcode + " ثبت شده - آدرس (در صورت وارد کردن) به همون مشتری اضافه شد.",
                            "مشتری از قبل موجود است", MessageBoxButton.OK, MessageBoxImage.Information);
                    CreatedCustomerId = r.CustomerId; CreatedName = name; CreatedMobile = string.IsNullOrEmpty(mobile) ? null : mobile;
                    CreatedSubCode = r.Subcode; CreatedAddress = string.IsNullOrEmpty(addr) ? null : addr; CreatedFare = fare;
                    // Only newly created customers are written to App.Db here; an existing match
                    // is not upserted from this form's values.
                    if (r.Status != "exists")
                        App.Db.UpsertCustomers(new[] { new Customer { Id = r.CustomerId, Name = name, Mobile = string.IsNullOrEmpty(mobile) ? null : mobile, Uphone = string.IsNullOrEmpty(uphone) ? null : uphone, Address = string.IsNullOrEmpty(addr) ? null : addr, SubCode = r.Subcode, UpdatedAt = DateTime.Now } });
                }
                else
                {
                    await App.Api.UpdateCustomerAsync(
                        _existingId.Value, name,
                        string.IsNullOrEmpty(mobile) ? null : mobile,
                        string.IsNullOrEmpty(uphone) ? null : uphone);
                    // The local copy is updated only if App.Db already holds this customer.
                    var existing = App.Db.GetCustomers().FirstOrDefault(c => c.Id == _existingId.Value);
                    if (existing != null)
                    {
                        existing.Name = name;
                        existing.Mobile = string.IsNullOrEmpty(mobile) ? null : mobile;
                        existing.Uphone = string.IsNullOrEmpty(uphone) ? null : uphone;
                        existing.UpdatedAt = DateTime.Now;
                        App.Db.UpsertCustomers(new[] { existing });
                    }
                }
                App.Sync.RequestBackgroundSync();
                // Setting DialogResult to true closes the modal window and reports success to the
                // caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "خطا: " + ApiClient.FriendlyErrorMessage(ex);
                SaveButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Works only when the owner is MainWindow, and passes the current box text, even if it has
        /// not been saved; this window stays open.
        /// </summary>
        private void PlaceOrder_Click(object sender, RoutedEventArgs e)
        {
            if (Owner is MainWindow main)
                main.OpenPosForCustomer(NameBox.Text.Trim(), MobileBox.Text.Trim());
        }
    }
}
