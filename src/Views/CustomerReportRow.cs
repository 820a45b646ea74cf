using System;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Views
{
    /// <summary>
    /// یک ردیف گزارش = یک فاکتور کامل (شماره فاکتور، تاریخ/زمان، نوع تحویل،
    /// مبلغ کل فاکتور، وضعیت پرداخت).
    /// </summary>
    public class CustomerReportRow
    {
        public int Index { get; set; }
        /// <summary>
        /// Must be set before any other property is read; each of them reads straight from Order.
        /// </summary>
        public Order Order { get; set; } = null!;
        public string InvoiceNumber => Order.InvoiceNumber;
        public DateTime CreatedAt => Order.CreatedAt;
        public string OrderTypeLabel => Order.OrderTypeLabel;
        public decimal TotalAmount => Order.TotalAmount;
        /// <summary>
        /// Only a "paid" status, matched without regard to case, shows the real payment method;
        /// otherwise an unpaid "credit" order is shown as on-credit and unpaid, and anything else
        /// as just unpaid.
        /// </summary>
        public string PaymentLabel =>
            string.Equals(Order.PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase)
                ? Order.PaymentMethodLabel
                : (Order.PaymentMethod == "credit" ? "نسیه (پرداخت‌نشده)" : "پرداخت‌نشده");
    }
}
