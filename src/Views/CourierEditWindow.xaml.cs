/*
 * One window serves both creating a courier (when null is passed) and editing an existing one. In
 * edit mode the fields are filled, the title is changed, and the delete button is shown. Save
 * requires a name and a mobile in the 09 pattern. It then calls either create or update on the API
 * and runs a full sync before closing with DialogResult true. Delete confirms with the user,
 * deletes on the server and also syncs. Any exception keeps the window open, shows the message and
 * re-enables the buttons.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    public partial class CourierEditWindow: Window
    {
        private readonly int? _existingId;

        public CourierEditWindow(Courier existing)
        {
            InitializeComponent();
            // A null _existingId means create mode. That single value decides which API call Save
            // makes and whether Delete does anything.
            _existingId=existing?.Id;
            if(existing!=null)
            {
                TitleText.Text="ویرایش پیک";
                NameBox.Text=existing.Name;
                MobileBox.Text=existing.Mobile??"";
                ActiveCheck.IsChecked=existing.IsActive;
                // The delete button appears only in edit mode, because a new courier has nothing
                // to delete.
                DeleteButton.Visibility=Visibility.Visible;
            }
        }

        private async void Save_Click(object sender,RoutedEventArgs e)
        {
            var name=NameBox.Text.Trim();
            var mobile=MobileBox.Text.Trim();
            if(string.IsNullOrEmpty(name)||string.IsNullOrEmpty(mobile))
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text="نام و موبایل الزامی است.";
                return;
            }
            // The mobile must be exactly 11 characters: "09" followed by nine ASCII digits.
            // "09123456789" passes, while "9123456789" or anything with Persian digits fails.
            if(!Regex.IsMatch(mobile,"^09[0-9]{9}$"))
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text="شماره موبایل معتبر نیست (مثال: 09123456789)";
                return;
            }

            SaveButton.IsEnabled=false;
            StatusText.Foreground=System.Windows.Media.Brushes.Gray;
            StatusText.Text="در حال ذخیره...";
            try
            {
                if(_existingId==null)
                    await App.Api.CreateCourierAsync(name,mobile);
                else
                    await App.Api.UpdateCourierAsync(_existingId.Value,name,mobile,ActiveCheck.IsChecked==true);
                // The sync runs after the server write and before the dialog closes. If the sync
                // throws, the error is shown and the window stays open, even though the server
                // write already went through.
                await App.Sync.RunFullSyncAsync();
                DialogResult=true;
            }
            catch(Exception ex)
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text="خطا: "+ApiClient.FriendlyErrorMessage(ex);
                SaveButton.IsEnabled=true;
            }
        }

        private async void Delete_Click(object sender,RoutedEventArgs e)
        {
            // This guard only matters in create mode, where the button is hidden anyway.
            if(_existingId==null)return;
            if(MessageBox.Show($"پیک «{NameBox.Text}» حذف بشه؟","حذف پیک",MessageBoxButton.YesNo,
                MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
            DeleteButton.IsEnabled=false;
            SaveButton.IsEnabled=false;
            StatusText.Foreground=System.Windows.Media.Brushes.Gray;
            StatusText.Text="در حال حذف...";
            try
            {
                await App.Api.DeleteCourierAsync(_existingId.Value);
                // The sync brings local data in line with the deletion before the caller regains
                // control.
                await App.Sync.RunFullSyncAsync();
                DialogResult=true;
            }
            catch(Exception ex)
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text="خطا: "+ApiClient.FriendlyErrorMessage(ex);
                DeleteButton.IsEnabled=true;
                SaveButton.IsEnabled=true;
            }
        }

        private void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;
    }
}
