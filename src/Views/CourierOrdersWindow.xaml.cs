/*
 * Lists one courier's orders for a range label given by the caller. It shows one colored chip per
 * payment method and a grand total. Removing an assignment clears the courier on the order object,
 * in the local database, and on the server if the order has a server id. The row is then removed
 * from the observable collection and Refresh rebuilds the summary. Print sends the current rows to
 * the report printer chosen in print settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Views
{
    // جزئیاتِ سفارش‌های یک پیک در یه بازهٔ زمانی، با امکانِ چاپ مستقیم
    public partial class CourierOrdersWindow: Window
    {
        private readonly string _courierName;
        private readonly string _rangeLabel;
        // ObservableCollection به‌جای List: با حذفِ تخصیص، ردیف خودش از جدول می‌ره
        // و نیازی به ست‌کردنِ دوبارهٔ ItemsSource نیست
        private readonly ObservableCollection<Order> _orders;

        public CourierOrdersWindow(string courierName,string rangeLabel,List<Order> orders)
        {
            InitializeComponent();
            _courierName=courierName;
            _rangeLabel=rangeLabel;
            // The caller's list is copied, so removing rows here never changes that list.
            _orders=new ObservableCollection<Order>(orders);
            OrdersGrid.ItemsSource=_orders;
            TitleText.Text=$"🛵 سفارش‌های پیک: {courierName}";
            Refresh();
        }

        private void Refresh()
        {
            SubtitleText.Text=$"بازه: {_rangeLabel}   —   {_orders.Count} فاکتور";

            // Refresh rebuilds the chips from scratch each time, so the old ones must be cleared
            // first or they would pile up after each removal.
            PaymentChipsPanel.Children.Clear();
            var colors=new[]{"#0178F9","#FE9601","#16a34a","#7c3aed","#0891b2"};
            // Orders are grouped by payment label and sorted by total, largest first. For example,
            // cash 100, cash 50 and card 200 give card (1 invoice, 200) before cash (2 invoices,
            // 150).
            var groups=_orders
                .GroupBy(o=>o.PaymentMethodLabel)
                .Select(g=>(Method:g.Key,Count:g.Count(),Total:g.Sum(o=>o.TotalAmount)))
                .OrderByDescending(x=>x.Total)
                .ToList();
            int i=0;
            foreach(var g in groups)
            {
                PaymentChipsPanel.Children.Add(new Border
                {
                    Background=(Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colors[i%colors.Length]),
                    CornerRadius=new CornerRadius(16),
                    Padding=new Thickness(14,7,14,7),
                    Margin=new Thickness(0,0,8,8),
                    Child=new StackPanel
                    {
                        Children=
                        {
                            new TextBlock{Text=g.Method,Foreground=Brushes.White,FontSize=11,HorizontalAlignment=HorizontalAlignment.Center},
                            new TextBlock{Text=$"{g.Total:#,0} ت  ·  {g.Count} فاکتور",Foreground=Brushes.White,FontSize=12,FontWeight=FontWeights.Bold,HorizontalAlignment=HorizontalAlignment.Center}
                        }
                    }
                });
                i++;
            }

            GrandTotalText.Text=$"جمع کل: {_orders.Sum(o=>o.TotalAmount):#,0} تومان";
        }

        private async void RemoveAssignment_Click(object sender,RoutedEventArgs e)
        {
            var order=(sender as FrameworkElement)?.DataContext as Order;
            if(order==null)return;
            if(MessageBox.Show($"تخصیصِ پیک «{_courierName}» از فاکتور {order.InvoiceNumber} حذف بشه؟",
                "تأیید",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;

            // The local change is made first and is not undone if the server call fails. Orders
            // without a ServerId are only changed locally.
            order.CourierId=null;
            order.CourierName=null;
            App.Db.AssignCourier(order.Id,null,null);
            if(order.ServerId!=null)
            {
                try{await App.Api.AssignCourierAsync(order.ServerId.Value,null);}
                catch(Exception ex)
                {
                    // The user is told the server update failed. Processing then continues, so the
                    // row is still removed below.
                    System.Windows.MessageBox.Show($"حذفِ محلی انجام شد ولی ارسالش به سرور ناموفق بود: {Services.ApiClient.FriendlyErrorMessage(ex)}\nسینک بعدی دوباره امتحان می‌کنه.",
                        "خطا",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Exclamation);
                }
            }
            // Removing the row from the observable collection updates the grid directly. Refresh
            // then recomputes the subtitle count, the chips and the total from the remaining
            // orders.
            _orders.Remove(order);
            Refresh();
        }

        private void Print_Click(object sender,RoutedEventArgs e)
        {
            try
            {
                var printerName=App.PrintSettings.Load().ReportPrinter;
                // ToList passes a snapshot of the rows as they are at the moment of printing.
                Services.CourierOrdersPrinter.Print(_courierName,_rangeLabel,_orders.ToList(),printerName);
            }
            catch(Exception ex)
            {
                // Any printing exception, including one thrown while loading settings, is shown
                // here and the window stays open.
                System.Windows.MessageBox.Show($"خطای چاپ: {ex.Message}\nپرینترِ گزارش رو توی تنظیمات انتخاب کن.",
                    "خطا",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Exclamation);
            }
        }

        private void Close_Click(object sender,RoutedEventArgs e)=>Close();
    }
}
