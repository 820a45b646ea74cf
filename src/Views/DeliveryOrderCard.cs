/*
 * Wraps one Order for binding in a delivery card. It turns the order's free-form status into a
 * display label and colour, and its payment method into one of three buckets with a colour.
 * PropertyChanged is raised only by the IsSelected setter and by SetStatus. StatusText and
 * StatusBrush are recomputed on every read, so a Status change made directly on the Order raises
 * no notification.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Views
{
    /// <summary>
    /// مدل نمایشی کارتِ یک سفارشِ تحویلی: وضعیت، پیکِ تخصیص‌یافته، روشِ پرداخت،
    /// و امکانِ انتخاب و برداشتنِ کارت.
    /// </summary>
    public class DeliveryOrderCard : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public Order Order { get; }

        public bool ShowSelectCheckbox { get; set; } = true;

        public bool ShowRemoveButton { get; set; } = true;

        public DeliveryOrderCard(Order order)
        {
            Order = order;
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>
        /// Status is trimmed and lowercased first, so " Delivered " matches "delivered"; null or
        /// blank counts as pending, and an unrecognised value is shown as its raw, untrimmed text.
        /// </summary>
        public string StatusText => (Order.Status ?? "").Trim().ToLowerInvariant() switch
        {
            "pending" or "open" or "" => "در انتظار",
            "preparing" => "در حال آماده‌سازی",
            "ready" => "آماده تحویل",
            "assigned" => "تخصیص یافته",
            "picked_up" or "on_the_way" or "out_for_delivery" => "در مسیر",
            "delivered" => "تحویل شد",
            "cancelled" or "canceled" => "لغو شده",
            "returned" => "مرجوع شد",
            "closed" => "بسته شده",
            _ => Order.Status ?? ""
        };

        /// <summary>
        /// This uses the same normalisation as StatusText; pending, open and closed have no case
        /// here and fall through to gray.
        /// </summary>
        public Brush StatusBrush => (Order.Status ?? "").Trim().ToLowerInvariant() switch
        {
            "delivered" => BrushGreen,
            "ready" => BrushBlue,
            "preparing" or "picked_up" or "assigned" or "on_the_way" or "out_for_delivery" => BrushAmber,
            "cancelled" or "canceled" => BrushRed,
            "returned" => BrushDarkRed,
            _ => BrushGray
        };

        /// <summary>
        /// These brushes are shared by every card and built once, when the type is initialised.
        /// </summary>
        private static readonly Brush BrushGreen = Frozen(22, 163, 74);
        private static readonly Brush BrushBlue = Frozen(1, 120, 249);
        private static readonly Brush BrushAmber = Frozen(217, 119, 6);
        private static readonly Brush BrushRed = Frozen(220, 38, 38);
        private static readonly Brush BrushDarkRed = Frozen(159, 18, 57);
        private static readonly Brush BrushGray = Frozen(100, 116, 139);

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush is immutable, which lets one instance be shared by all cards and read
            // from any thread.
            brush.Freeze();
            return brush;
        }

        /// <summary>تغییر وضعیت را هم روی خودِ مدل و هم نمایش را به‌روز می‌کند.</summary>
        public void SetStatus(string status)
        {
            // The comparison is ordinal with no trimming, so "Ready" replacing "ready" still
            // counts as a change; an equal value raises nothing.
            if (string.Equals(Order.Status, status, StringComparison.Ordinal)) return;
            Order.Status = status;
            // Both computed properties derive from Status, so both must be announced or the label
            // and colour would drift apart.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusBrush)));
        }

        /// <summary>نام پیکِ تخصیص‌یافته — اگر خالی باشد متنِ پیش‌فرضِ «بدون پیک» نمایش داده می‌شود.</summary>
        public string CourierLabel =>
            string.IsNullOrWhiteSpace(Order.CourierName) ? "بدون پیک" : Order.CourierName;

        // ۳ دسته‌ی روشِ پرداخت: cash / card_reader (کارت‌خوان) / نامشخص.
        public string PaymentBucket => Order.PaymentMethod switch
        {
            "cash" => "نقد",
            "card_reader" => "کارت‌خوان",
            _ => "نامشخص",
        };

        /// <summary>
        /// Unlike the status switches, this match is exact and case-sensitive, so "Cash" or null
        /// falls to gray.
        /// </summary>
        public Brush PaymentBucketBrush => Order.PaymentMethod switch
        {
            "cash" => BrushGreen,
            "card_reader" => BrushBlue,
            _ => BrushGray,
        };
    }
}
