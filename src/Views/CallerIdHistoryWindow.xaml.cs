using System.Windows;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views
{
    // لیستِ شماره‌های قبلی.
    public partial class CallerIdHistoryWindow: Window
    {
        // اگه کاربر یه شماره انتخاب کنه (نه فقط ببنده)، اینجا می‌مونه
        public string SelectedNumber{get;private set;}

        public CallerIdHistoryWindow()
        {
            InitializeComponent();
            // Binds straight to the shared store, so any number added there while the window is
            // open shows up in the list.
            List.ItemsSource=CallerIdStore.Seen;
        }

        /// <summary>
        /// Each row's button inherits its CallerIdEntry as DataContext from the item template.
        /// </summary>
        private void Use_Click(object sender,RoutedEventArgs e)
        {
            var entry=(sender as FrameworkElement)?.DataContext as CallerIdEntry;
            if(entry==null)return;
            SelectedNumber=entry.Number;
            // Setting DialogResult already closes a window shown with ShowDialog.
            DialogResult=true;
            Close();
        }
    }
}
