/*
 * Creates, edits or revokes one access grant through App.Api, and closes with DialogResult true
 * once the server call succeeds. When the window loads, it fetches employees, live couriers and
 * existing grants. For an edit, it then preselects the grant's source type and person. Picking a
 * source type rebuilds the person list, leaving out anyone already tied to another grant. Picking
 * a person fills the name, mobile and post boxes. Save checks the input, takes the source id and
 * type from the picked person, and calls create or update.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    public partial class AccessGrantEditWindow : Window
    {
        // The source type is picked first, then a real person from that list - not a free-typed
        // name - so the grant is tied to that person's id and source type. The post shown is the
        // person's own post (always "پیک" for a courier).
        private readonly int? _existingId;
        /// <summary>
        /// These lists start empty, so ApplySourceType can run before LoadPeopleAsync finishes and
        /// simply shows an empty person list.
        /// </summary>
        private System.Collections.Generic.List<Employee> _employees = new System.Collections.Generic.List<Employee>();
        private System.Collections.Generic.List<Courier> _couriers = new System.Collections.Generic.List<Courier>();
        private System.Collections.Generic.List<AccessGrant> _grants = new System.Collections.Generic.List<AccessGrant>();

        /// <summary>
        /// A null existing means a new grant. The head-courier lock below is applied at once,
        /// before the data load on Loaded.
        /// </summary>
        public AccessGrantEditWindow(AccessGrant? existing)
        {
            InitializeComponent();
            // A null _existingId stands for create everywhere else. It decides whether a password
            // is required and whether create or update is called, and IsConnected uses it to skip
            // the grant being edited.
            _existingId = existing?.Id;
            Loaded += async (_, _) => await LoadPeopleAsync(existing);

            // A head courier may only grant access to couriers, so the source-type dropdown is
            // limited to پیک and locked.
            if (RoleAccess.IsHeadCourier)
            {
                // Items other than پیک are only collapsed, not removed; together with disabling
                // the combo, this leaves پیک as the only choice.
                foreach (System.Windows.Controls.ComboBoxItem item in SourceTypeCombo.Items.Cast<System.Windows.Controls.ComboBoxItem>().ToList())
                    if (item.Tag as string != "پیک") item.Visibility = Visibility.Collapsed;
                SourceTypeCombo.IsEnabled = false;
            }
        }

        private async Task LoadPeopleAsync(AccessGrant? existing)
        {
            // Each fetch has its own try, so one failure does not block the others. A failed fetch
            // just leaves that person list empty.
            try { _employees = await App.Api.GetEmployeesAsync(); } catch { _employees = new System.Collections.Generic.List<Employee>(); }
            try { _couriers = await App.Api.GetCouriersLiveAsync(); } catch { _couriers = new System.Collections.Generic.List<Courier>(); }
            // Fetch the existing grants up-front so the person picker can hide anyone who already
            // holds a grant.
            try { _grants = await App.Api.GetAccessGrantsAsync(); } catch { _grants = new System.Collections.Generic.List<AccessGrant>(); }
            if (existing != null)
            {
                TitleText.Text = "ویرایش مجوز دسترسی";
                NameBox.Text = existing.Name;
                MobileBox.Text = existing.Mobile;
                PostBox.Text = existing.Post;
                PasswordLabel.Text = "رمز عبور جدید (خالی = بدون تغییر)";
                PasswordBox.IsEnabled = true;
                DeleteButton.Visibility = Visibility.Visible;

                // The type item is found by comparing the grant's Post with each item's Tag. If no
                // Tag matches, nothing is preselected and the boxes keep the grant's own values.
                var matchingType = SourceTypeCombo.Items.Cast<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == existing.Post);
                if (matchingType != null)
                {
                    SourceTypeCombo.SelectedItem = matchingType;
                    // Calling ApplySourceType here builds the person list before the person is
                    // selected below. It also clears the text boxes filled just above.
                    ApplySourceType();
                    // If the person is not in the fetched list, FirstOrDefault gives null and no
                    // person is selected.
                    SourcePersonCombo.SelectedItem = existing.SourceType == "delivery_person"
                        ? _couriers.FirstOrDefault(x => x.Id == existing.SourceId)
                        : _employees.FirstOrDefault(x => x.Id == existing.SourceId);
                }
            }
            else if (RoleAccess.IsHeadCourier)
            {
                // The only valid source for a head courier is پیک, so pre-select it.
                SourceTypeCombo.SelectedItem = SourceTypeCombo.Items.Cast<System.Windows.Controls.ComboBoxItem>().First(i => (string)i.Tag == "پیک");
            }
        }

        private void SourceTypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplySourceType();

        private void ApplySourceType()
        {
            NameBox.Clear();
            MobileBox.Clear();
            PostBox.Clear();
            SourcePersonCombo.SelectedItem = null;
            // On an edit, a new password can always be typed. On a create, the box stays disabled
            // until a person is picked.
            PasswordBox.IsEnabled = _existingId != null;   // brand-new grant: a password is mandatory below anyway

            if (SourceTypeCombo.SelectedItem is not System.Windows.Controls.ComboBoxItem typeItem)
            {
                // Nothing has been chosen yet, so the person picker shouldn't appear.
                SourcePersonLabel.Visibility = Visibility.Collapsed;
                SourcePersonCombo.Visibility = Visibility.Collapsed;
                SourcePersonCombo.ItemsSource = null;
                return;
            }
            string post = (string)typeItem.Tag;
            SourcePersonLabel.Visibility = Visibility.Visible;
            SourcePersonCombo.Visibility = Visibility.Visible;
            // Hide anyone who already holds another access grant.
            bool IsConnected(string sourceType, int sourceId) =>
                _grants.Any(g => g.SourceType == sourceType && g.SourceId == sourceId && g.Id != _existingId);
            // All couriers are offered for پیک. Employees are offered only when their Post equals
            // the chosen type's Tag.
            SourcePersonCombo.ItemsSource = post == "پیک"
                ? _couriers.Where(c => !IsConnected("delivery_person", c.Id)).Cast<object>().ToList()
                : _employees.Where(x => x.Post == post && !IsConnected("employee", x.Id)).Cast<object>().ToList();
        }

        private void SourcePersonCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            switch (SourcePersonCombo.SelectedItem)
            {
                case Employee emp:
                    NameBox.Text = emp.Name;
                    MobileBox.Text = emp.Mobile;
                    PostBox.Text = emp.Post;
                    PasswordBox.IsEnabled = true;
                    break;
                case Courier courier:
                    NameBox.Text = courier.Name;
                    MobileBox.Text = courier.Mobile ?? "";
                    PostBox.Text = "پیک";
                    PasswordBox.IsEnabled = true;
                    break;
                // A null selection, as set by ApplySourceType, lands here and empties the boxes.
                default:
                    NameBox.Clear();
                    MobileBox.Clear();
                    PostBox.Clear();
                    PasswordBox.IsEnabled = _existingId != null;
                    break;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            string mobile = MobileBox.Text.Trim();
            string post = PostBox.Text.Trim();
            int sourceId;
            string apiSourceType;

            // Only a create needs a person picked from the list. An edit can be saved with the
            // person left unpicked.
            if (_existingId == null && SourcePersonCombo.SelectedItem is not (Employee or Courier))
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "یه کارمند رو از لیست انتخاب کن.";
                return;
            }
            // The values were trimmed above, so whitespace-only input counts as empty.
            if (name == "" || mobile == "" || post == "")
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "نام، موبایل و سِمت الزامی است.";
                return;
            }
            // A password is required only on create. On edit, a blank password is passed as null
            // below, which leaves it unchanged.
            if (_existingId == null && string.IsNullOrEmpty(PasswordBox.Password))
            {
                StatusText.Foreground = Brushes.OrangeRed;
                StatusText.Text = "رمز عبور ورود الزامی است.";
                return;
            }

            switch (SourcePersonCombo.SelectedItem)
            {
                case Employee emp: sourceId = emp.Id; break;
                case Courier courier: sourceId = courier.Id; break;
                // On edit sourceId and apiSourceType are sent only when a person is picked, so the
                // 0 fallback only matters for create.
                default: sourceId = 0; break;
            }
            // The source type follows the picked person, whatever the post box says.
            apiSourceType = SourcePersonCombo.SelectedItem is Courier ? "delivery_person" : "employee";

            // Save is disabled during the await so it cannot be sent twice. It is re-enabled only
            // on failure, because success closes the dialog.
            SaveButton.IsEnabled = false;
            StatusText.Foreground = Brushes.Gray;
            StatusText.Text = "در حال ذخیره...";
            try
            {
                if (_existingId == null)
                    await App.Api.CreateAccessGrantAsync(name, mobile, post, PasswordBox.Password, sourceId, apiSourceType);
                else
                    await App.Api.UpdateAccessGrantAsync(_existingId.Value, name, mobile, post,
                        string.IsNullOrEmpty(PasswordBox.Password) ? null : PasswordBox.Password,
                        SourcePersonCombo.SelectedItem != null ? sourceId : null, apiSourceType);
                // Setting DialogResult to true closes the dialog and reports success to the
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

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Only an existing grant can be revoked; for a new one there is nothing to delete.
            if (_existingId == null) return;
            // Any answer other than Yes leaves the grant unchanged.
            if (MessageBox.Show($"مجوزِ «{NameBox.Text}» لغو بشه؟", "لغو مجوز", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Both buttons are disabled while the delete runs, so no save or second delete can
            // start at the same time.
            DeleteButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
            StatusText.Foreground = Brushes.Gray;
            StatusText.Text = "در حال لغو...";
            try
            {
                await App.Api.DeleteAccessGrantAsync(_existingId.Value);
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

        /// <summary>
        /// Reports false, so the caller can tell that nothing was saved.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
