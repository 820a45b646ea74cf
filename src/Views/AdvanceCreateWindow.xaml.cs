/*
 * Records a new advance or loan for either an employee or a courier. The two nullable ids are
 * passed to the API unchanged. Save validates the title, date and amount, then sends the date as
 * an invariant yyyy-MM-dd string. On success DialogResult is set to true, which closes the modal.
 * On failure the error is shown and Save is enabled again so the user can retry. Before the amount
 * is parsed, Persian and Arabic-Indic digits are turned into ASCII digits and commas are removed.
 */
using System;
using System.Globalization;
using System.Windows;

namespace CalnoLor.Native.Views
{
    // مودال ثبتِ مساعده/قرضِ جدید.
    public partial class AdvanceCreateWindow: Window
    {
        private readonly int? _employeeId;
        private readonly int? _courierId;

        public AdvanceCreateWindow(string personName,int? employeeId,int? courierId)
        {
            InitializeComponent();
            _employeeId=employeeId;
            _courierId=courierId;
            PersonText.Text="برای: "+personName;
            DatePicker.SelectedDate=DateTime.Now;
            // Focus is set once the window has loaded, so typing can start in the title box right
            // away.
            Loaded+=(_,_)=>TitleBox.Focus();
        }

        private async void Save_Click(object sender,RoutedEventArgs e)
        {
            var title=TitleBox.Text.Trim();
            // One message covers every failure: an empty title, no date, a non-numeric amount, or
            // an amount of zero or less. For example, "۱۲,۵۰۰" normalizes to "12,500", loses the
            // comma to become "12500", and parses to 12500.
            if(title==""||DatePicker.SelectedDate==null
                ||!long.TryParse(NormalizeDigits(AmountBox.Text.Trim()).Replace(",",""),out var amount)||amount<=0)
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text="بابت، تاریخ و مبلغِ معتبر را وارد کنید.";
                return;
            }

            // Save stays disabled while the request is in flight, so a second click cannot create
            // a duplicate advance.
            SaveButton.IsEnabled=false;
            StatusText.Foreground=System.Windows.Media.Brushes.Gray;
            StatusText.Text="در حال ثبت...";
            try
            {
                await App.Api.CreateAdvanceAsync(_employeeId,_courierId,title,
                    DatePicker.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),amount);
                DialogResult=true;
            }
            catch(Exception ex)
            {
                StatusText.Foreground=System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text=$"خطا: {Services.ApiClient.FriendlyErrorMessage(ex)}";
                // The window stays open with its inputs intact, so the user can correct them or
                // retry.
                SaveButton.IsEnabled=true;
            }
        }

        private void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;

        /// <summary>
        /// Only U+06F0–U+06F9 and U+0660–U+0669 are mapped. Each is offset from its own zero, so
        /// '۷' (U+06F7) becomes '7'. All other characters pass through unchanged.
        /// </summary>
        private static string NormalizeDigits(string text)
        {
            var chars=text.ToCharArray();
            for(int i=0;i<chars.Length;i++)
            {
                char c=chars[i];
                if(c>='\u06F0'&&c<='\u06F9')
                    chars[i]=(char)('0'+(c-'\u06F0'));
                else if(c>='\u0660'&&c<='\u0669')
                    chars[i]=(char)('0'+(c-'\u0660'));
            }
            return new string(chars);
        }
    }
}
