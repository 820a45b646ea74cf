/*
 * Edits or deletes an existing advance identified by its id. The title, amount and date are
 * prefilled from the given Advance. Both saving and deleting need a non-empty account password,
 * which is sent along with the request. Save runs Validate before calling UpdateAdvanceAsync.
 * Delete asks for confirmation before calling DeleteAdvanceAsync. While either request runs, both
 * buttons are disabled. Success closes the modal with DialogResult true, and failure shows the
 * error and re-enables both buttons.
 */
using System;
using System.Globalization;
using System.Windows;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    // مودالِ ویرایشِ مساعده/قرض: عنوان، مبلغ، تاریخ بدونِ زمان، و رمزِ عبورِ
    // خودِ حساب برای تأییدِ ذخیره/حذف.
    public partial class AdvanceEditWindow: Window
    {
        private readonly int _id;

        public AdvanceEditWindow(Advance existing)
        {
            InitializeComponent();
            _id=existing.Id;
            TitleBox.Text=existing.Title;
            // The "0" format shows the amount with no decimal places and no group separators, so
            // Validate can parse it back unchanged.
            AmountBox.Text=existing.Amount.ToString("0");
            // If the stored date cannot be parsed in the current culture, the picker stays empty.
            // Validate will then block saving until a date is chosen.
            if(DateTime.TryParse(existing.ReceiveDate,out var dt))
                DatePicker.SelectedDate=dt;
        }

        private async void Save_Click(object sender,RoutedEventArgs e)
        {
            if(!Validate(out var title,out var amount,out var error))
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text=error;
                return;
            }
            SaveButton.IsEnabled=false;
            // Both buttons are disabled together, so an update and a delete for the same id cannot
            // run at the same time.
            DeleteButton.IsEnabled=false;
            StatusText.Foreground=System.Windows.Media.Brushes.Gray;
            StatusText.Text="در حال ذخیره...";
            try
            {
                await App.Api.UpdateAdvanceAsync(_id,title,
                    DatePicker.SelectedDate!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),amount,PasswordBox.Password);
                DialogResult=true;
            }
            catch(Exception ex)
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text="خطا: "+ApiClient.FriendlyErrorMessage(ex);
                SaveButton.IsEnabled=true;
                DeleteButton.IsEnabled=true;
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, with only that failure's message
        /// returned. All three outputs are assigned on every path. For example, "1,000" parses to
        /// 1000, while "0" or "abc" fails the amount check. Unlike the create window, no digit
        /// normalization happens here.
        /// </summary>
        private bool Validate(out string title,out long amount,out string error)
        {
            title=TitleBox.Text.Trim();
            error="";
            amount=0;
            if(title==""||DatePicker.SelectedDate==null)
            {
                error="بابت و تاریخ الزامی است.";
                return false;
            }
            if(!long.TryParse(AmountBox.Text.Trim().Replace(",",""),out amount)||amount<=0)
            {
                error="مبلغ نامعتبر است.";
                return false;
            }
            // Only emptiness is checked here. The password itself is passed on to the update call.
            if(string.IsNullOrEmpty(PasswordBox.Password))
            {
                error="رمز عبور حساب الزامی است.";
                return false;
            }
            return true;
        }

        private async void Delete_Click(object sender,RoutedEventArgs e)
        {
            // The password is checked before the confirmation box, so the user is never asked to
            // confirm a delete that cannot be sent.
            if(string.IsNullOrEmpty(PasswordBox.Password))
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text="برای حذف، رمز عبور حساب را وارد کنید.";
                return;
            }
            // Any answer other than Yes returns with nothing changed and the buttons still
            // enabled.
            if(MessageBox.Show("این مساعده حذف بشه؟","حذف مساعده",
                MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;

            SaveButton.IsEnabled=false;
            DeleteButton.IsEnabled=false;
            StatusText.Foreground=System.Windows.Media.Brushes.Gray;
            StatusText.Text="در حال حذف...";
            try
            {
                await App.Api.DeleteAdvanceAsync(_id,PasswordBox.Password);
                DialogResult=true;
            }
            catch(Exception ex)
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text="خطا: "+ApiClient.FriendlyErrorMessage(ex);
                SaveButton.IsEnabled=true;
                DeleteButton.IsEnabled=true;
            }
        }

        private void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;
    }
}
