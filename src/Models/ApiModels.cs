/*
 * Defines the shapes of the JSON data exchanged with a server API through System.Text.Json, mostly
 * as plain property bags whose snake_case wire names are mapped with JsonPropertyName. They cover
 * staff and their advances and salary reports, suppliers with their purchase invoices, items and
 * payments, and products, customers, addresses and couriers. Several read-only properties turn
 * stored fields into display text or prices, and most are marked JsonIgnore so they stay out of
 * the JSON. InvoiceLineItem and OrderItem raise PropertyChanged so bound UI cells refresh.
 * InvoiceLineItem also converts to and from SupplierInvoiceItem, which moves rows between the
 * editable grid and the API.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace CalnoLor.Native.Models
{
    /// <summary>
    /// ToString returns Name, so a list or combo box bound directly to employees shows the name.
    /// </summary>
    public class Employee
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Post { get; set; } = "";
        public string Mobile { get; set; } = "";
        [JsonPropertyName("card_number")] public string CardNumber { get; set; } = "";
        [JsonPropertyName("national_id")] public string NationalId { get; set; } = "";
        [JsonPropertyName("hire_date")] public string HireDate { get; set; } = "";
        /// <summary>
        /// The salary is a long, so it holds whole amounts only, unlike the decimal amounts on
        /// advances.
        /// </summary>
        [JsonPropertyName("base_salary")] public long BaseSalary { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Employee.Post is a free string, and nothing here checks it against this list.
    /// </summary>
    public static class EmployeePosts
    {
        /// <summary>
        /// The readonly modifier only stops the field from being reassigned; any caller can still
        /// overwrite an element of the shared array.
        /// </summary>
        public static readonly string[] All =
        {
            "سرپیک",
            "صندوقدار",
            "گارسون",
            "کارمند",
            "پیک"
        };
    }

    /// <summary>
    /// Both person ids are nullable, so a record can point at an employee or at a delivery person,
    /// and nothing here requires exactly one of them to be set.
    /// </summary>
    public class Advance
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public decimal Amount { get; set; }
        [JsonPropertyName("employee_id")] public int? EmployeeId { get; set; }
        [JsonPropertyName("delivery_person_id")] public int? DeliveryPersonId { get; set; }
        /// <summary>
        /// The date stays the raw string from the JSON and is never parsed here.
        /// </summary>
        [JsonPropertyName("receive_date")] public string ReceiveDate { get; set; } = "";
    }

    /// <summary>
    /// One page of advances; HasMore tells the caller whether another page exists.
    /// </summary>
    public class AdvancesPage
    {
        public List<Advance> Data { get; set; } = new();
        [JsonPropertyName("has_more")] public bool HasMore { get; set; }
    }

    public class AdvancesSummary
    {
        public int Count { get; set; }
        public decimal Total { get; set; }
    }

    public class PersonnelReportPerson
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Post { get; set; } = "";
        [JsonPropertyName("national_id")] public string? NationalId { get; set; }
        public string? Mobile { get; set; }
        [JsonPropertyName("base_salary")] public long BaseSalary { get; set; }
        [JsonPropertyName("hire_date")] public string? HireDate { get; set; }
    }

    /// <summary>
    /// TotalSalary, TotalAdvances and Remaining come ready-made from the server as longs. Nothing
    /// here recomputes them from the decimal amounts in Advances.
    /// </summary>
    public class PersonnelReport
    {
        public PersonnelReportPerson Employee { get; set; } = new();
        [JsonPropertyName("is_delivery")] public bool IsDelivery { get; set; }
        [JsonPropertyName("start_date")] public string StartDate { get; set; } = "";
        [JsonPropertyName("end_date")] public string EndDate { get; set; } = "";
        public List<Advance> Advances { get; set; } = new();
        [JsonPropertyName("total_salary")] public long TotalSalary { get; set; }
        [JsonPropertyName("total_advances")] public long TotalAdvances { get; set; }
        public long Remaining { get; set; }
    }

    public class AccessGrant
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Mobile { get; set; } = "";
        /// <summary>
        /// If the JSON omits source_type, the initializer's value is kept, because the deserializer
        /// only assigns properties that are present.
        /// </summary>
        [JsonPropertyName("source_type")] public string SourceType { get; set; } = "employee";
        [JsonPropertyName("source_id")] public int SourceId { get; set; }
        public string Post { get; set; } = "";
        /// <summary>
        /// Null when the JSON value is null or missing.
        /// </summary>
        [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    }

    public class Supplier
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Address { get; set; }
        public string? Phone { get; set; }
        [JsonPropertyName("created_at")]
        public DateTime? CreatedAt { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// TotalPrice is stored as received and is not checked against quantity times unit price.
    /// </summary>
    public class SupplierInvoiceItem
    {
        public int Id { get; set; }
        [JsonPropertyName("item_name")] public string ItemName { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal Weight { get; set; }
        public decimal Volume { get; set; }
        [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
        [JsonPropertyName("total_price")] public decimal TotalPrice { get; set; }
    }

    /// <summary>
    /// The check and card/transfer fields are nullable because only some payment types use them.
    /// </summary>
    public class SupplierPayment
    {
        public int Id { get; set; }
        [JsonPropertyName("payment_type")] public string PaymentType { get; set; } = "";
        public decimal Amount { get; set; }
        [JsonPropertyName("payment_date")] public string PaymentDate { get; set; } = "";
        [JsonPropertyName("check_number")] public string? CheckNumber { get; set; }
        [JsonPropertyName("check_owner")] public string? CheckOwner { get; set; }
        [JsonPropertyName("check_due_date")] public string? CheckDueDate { get; set; }
        [JsonPropertyName("card_number")] public string? CardNumber { get; set; }
        [JsonPropertyName("sender_name")] public string? SenderName { get; set; }
        [JsonPropertyName("receiver_name")] public string? ReceiverName { get; set; }
        public string? Notes { get; set; }
    }

    public class SupplierInvoice
    {
        public int Id { get; set; }
        [JsonPropertyName("supplier_id")] public int SupplierId { get; set; }
        [JsonPropertyName("supplier_name")] public string? SupplierName { get; set; }

        [JsonPropertyName("invoice_date")] public string InvoiceDate { get; set; } = "";
        [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
        /// <summary>
        /// Defaults to "unpaid" when the JSON has no payment_status.
        /// </summary>
        [JsonPropertyName("payment_status")] public string PaymentStatus { get; set; } = "unpaid";
        [JsonIgnore]
        public string PaymentStatusFa => PaymentStatus switch
        {
            "paid" => "تسویه\u200Cشده",
            "partial" => "پرداخت جزئی",
            _ => "پرداخت\u200Cنشده",
        };
        [JsonPropertyName("payment_type_main")] public string? PaymentTypeMain { get; set; }
        public string? Notes { get; set; }

        /// <summary>
        /// Items and Payments are neither read from nor written to the invoice JSON.
        /// SupplierInvoiceDetails carries them as siblings, so a caller has to copy them across.
        /// </summary>
        [JsonIgnore] public List<SupplierInvoiceItem> Items { get; set; } = new();
        [JsonIgnore] public List<SupplierPayment> Payments { get; set; } = new();
    }

    /// <summary>
    /// Matches a response that holds the invoice header next to its item and payment lists.
    /// </summary>
    public class SupplierInvoiceDetails
    {
        public SupplierInvoice Invoice { get; set; } = new();
        public List<SupplierInvoiceItem> Items { get; set; } = new();
        public List<SupplierPayment> Payments { get; set; } = new();
    }

    public class SupplierReportRow
    {
        public int Id { get; set; }
        [JsonPropertyName("supplier_name")] public string? SupplierName { get; set; }
        [JsonPropertyName("invoice_date")] public string InvoiceDate { get; set; } = "";
        [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
        /// <summary>
        /// This default is empty, unlike SupplierInvoice's "unpaid", but both fall to the same
        /// unpaid label.
        /// </summary>
        [JsonPropertyName("payment_status")] public string PaymentStatus { get; set; } = "";
        [JsonIgnore]
        public string PaymentStatusFa => PaymentStatus switch
        {
            "paid" => "تسویه\u200Cشده",
            "partial" => "پرداخت جزئی",
            _ => "پرداخت\u200Cنشده",
        };
        /// <summary>
        /// Nullable, so a missing paid amount stays distinct from zero.
        /// </summary>
        [JsonPropertyName("paid_amount")] public decimal? PaidAmount { get; set; }
    }

    /// <summary>
    /// The summary totals, including debt, are taken from the server as they are.
    /// </summary>
    public class SupplierReportSummary
    {
        [JsonPropertyName("total_invoices")] public int TotalInvoices { get; set; }
        [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
        [JsonPropertyName("total_paid")] public decimal TotalPaid { get; set; }
        [JsonPropertyName("total_debt")] public decimal TotalDebt { get; set; }
    }

    public class SupplierReportResult
    {
        public List<SupplierReportRow> Data { get; set; } = new();
        public SupplierReportSummary Summary { get; set; } = new();
    }

    /// <summary>
    /// یک ردیف قابل ویرایش وابسته به UI برای پیش‌نمایش و ثبت فاکتور خرید.
    /// </summary>
    public class InvoiceLineItem : INotifyPropertyChanged
    {
        private string _itemName = "";
        /// <summary>
        /// A new row starts with quantity 1, so entering a unit price alone already gives a nonzero
        /// total.
        /// </summary>
        private decimal _quantity = 1;
        private decimal _weight;
        private decimal _volume;
        private decimal _unitPrice;

        public string ItemName { get => _itemName; set { _itemName = value; Raise(nameof(ItemName)); } }
        /// <summary>
        /// TotalPrice has no field or setter of its own. The Quantity and UnitPrice setters raise
        /// its change as well, or a bound total cell would keep the old value. Events are raised
        /// even when the new value equals the old one.
        /// </summary>
        public decimal Quantity { get => _quantity; set { _quantity = value; Raise(nameof(Quantity)); Raise(nameof(TotalPrice)); } }
        public decimal Weight { get => _weight; set { _weight = value; Raise(nameof(Weight)); } }
        public decimal Volume { get => _volume; set { _volume = value; Raise(nameof(Volume)); } }
        public decimal UnitPrice { get => _unitPrice; set { _unitPrice = value; Raise(nameof(UnitPrice)); Raise(nameof(TotalPrice)); } }
        /// <summary>
        /// Example: Quantity 3 and UnitPrice 25,000 give 75,000.
        /// </summary>
        public decimal TotalPrice => Quantity * UnitPrice;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Sends the computed TotalPrice and leaves Id at 0.
        /// </summary>
        public SupplierInvoiceItem ToApiItem() => new()
        {
            ItemName = ItemName,
            Quantity = Quantity,
            Weight = Weight,
            Volume = Volume,
            UnitPrice = UnitPrice,
            TotalPrice = TotalPrice
        };

        /// <summary>
        /// The server's TotalPrice is not copied. The row recomputes Quantity × UnitPrice, so a
        /// stored total that differs is replaced on the next ToApiItem, and Id is dropped.
        /// </summary>
        public static InvoiceLineItem FromApiItem(SupplierInvoiceItem it) => new()
        {
            ItemName = it.ItemName,
            Quantity = it.Quantity,
            Weight = it.Weight,
            Volume = it.Volume,
            UnitPrice = it.UnitPrice
        };
    }

    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
    }

    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Category { get; set; }
        [JsonPropertyName("category_id")] public int? CategoryId { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Defaults to "none", and with that value FinalPrice returns Price unchanged.
        /// </summary>
        [JsonPropertyName("discount_type")] public string DiscountType { get; set; } = "none";
        [JsonPropertyName("discount_value")] public decimal DiscountValue { get; set; }
        [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
        [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// "percent" and "fixed" get labels; every other value shows "-".
        /// </summary>
        [JsonIgnore]
        public string DiscountTypeLabel => DiscountType switch
        {
            "percent" => "درصدی",
            "fixed" => "مبلغ ثابت",
            _ => "-",
        };

        /// <summary>
        /// Percent discounts are rounded with Math.Round's default to-even midpoint rule. Price
        /// 120,000 at 15 gives 102,000, and 1,005 at 10 gives 904.5, which rounds to 904. A fixed
        /// discount is floored at zero, so 50,000 minus 60,000 gives 0. This property has no
        /// JsonIgnore, so serialization writes it out; having no setter, it is skipped when
        /// reading.
        /// </summary>
        public decimal FinalPrice => DiscountType switch
        {
            "percent" => Math.Round(Price * (1 - DiscountValue / 100m)),
            "fixed" => Math.Max(0, Price - DiscountValue),
            _ => Price
        };
    }

    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Uphone { get; set; }
        public string? Address { get; set; }
        public double? Lat { get; set; }
        public double? Lng { get; set; }
        [JsonPropertyName("credit_balance")] public decimal CreditBalance { get; set; }
        [JsonPropertyName("debt_balance")] public decimal DebtBalance { get; set; }
        /// <summary>کد اشتراک مشتری</summary>
        [JsonPropertyName("sub_code")] public string? SubCode { get; set; }
        [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Empty for a null or blank code, so the UI shows nothing instead of a bare prefix.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string SubCodeDisplay =>
            string.IsNullOrWhiteSpace(SubCode) ? "" : $"کد اشتراک: {SubCode}";
    }

    public class CustomerDetailsResult
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Uphone { get; set; }
        public string? Subcode { get; set; }
        [JsonPropertyName("default_payment_method")] public string? DefaultPaymentMethod { get; set; }
        [JsonPropertyName("real_debt")] public decimal RealDebt { get; set; }
        [JsonPropertyName("unpaid_count")] public int UnpaidCount { get; set; }
        [JsonPropertyName("credit_balance")] public decimal CreditBalance { get; set; }
    }

    /// <summary>
    /// The a_-prefixed wire names are mapped onto plain property names here.
    /// </summary>
    public class CustomerAddress
    {
        [JsonPropertyName("a_id")] public int Id { get; set; }
        [JsonPropertyName("a_address")] public string Address { get; set; } = "";
        [JsonPropertyName("a_no")] public string? Plaque { get; set; }
        [JsonPropertyName("full_address")] public string? FullAddress { get; set; }
        [JsonPropertyName("a_fare")] public decimal Fare { get; set; }
        [JsonPropertyName("a_maplat")] public double? Lat { get; set; }
        [JsonPropertyName("a_maplng")] public double? Lng { get; set; }

        /// <summary>
        /// Zero counts as no location. Lat 35.7 with Lng 0 gives false, as does a missing value on
        /// either axis.
        /// </summary>
        [JsonIgnore]
        public bool HasLocation =>
            Lat.HasValue && Lng.HasValue &&
            Math.Abs(Lat.Value) > 1e-9 && Math.Abs(Lng.Value) > 1e-9;

        /// <summary>
        /// Prefers the server's FullAddress. Otherwise it joins the trimmed address and plaque with
        /// a Persian comma, unless one part is empty or the address already ends with the plaque.
        /// Example: "Azadi St 12" with plaque "12" stays "Azadi St 12", while "Azadi St" with "5"
        /// becomes "Azadi St، 5".
        /// </summary>
        [JsonIgnore]
        public string DisplayAddress
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FullAddress))
                    return FullAddress!.Trim();
                var baseAddr = (Address ?? "").Trim();
                var plaque = (Plaque ?? "").Trim();
                if (plaque.Length == 0) return baseAddr;
                if (baseAddr.Length == 0) return plaque;
                if (baseAddr.EndsWith(plaque, StringComparison.Ordinal))
                    return baseAddr;
                return $"{baseAddr}، {plaque}";
            }
        }

        /// <summary>
        /// The plaque prefix appears only when a plaque is set. Fare uses the "#,0" format, so
        /// 25000 shows as 25,000 with the current culture's group separator. The location note is
        /// appended only when HasLocation is true.
        /// </summary>
        [JsonIgnore]
        public string SummaryLine =>
            $"{(string.IsNullOrWhiteSpace(Plaque) ? "" : $"پلاک {Plaque} - ")}کرایه {Fare:#,0} تومان{(HasLocation ? " - 📍 لوکیشن ثبت شده" : "")}";
    }

    public class DebtorCustomer
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Uphone { get; set; }
        public string? Subcode { get; set; }
        [JsonPropertyName("real_debt")] public decimal RealDebt { get; set; }
        [JsonPropertyName("unpaid_count")] public int UnpaidCount { get; set; }
        [JsonPropertyName("last_order_at")] public DateTime? LastOrderAt { get; set; }

        /// <summary>
        /// Address is not part of the JSON; the caller fills it separately.
        /// </summary>
        [JsonIgnore] public string? Address { get; set; }
        /// <summary>
        /// Uses Mobile unless it is blank, then Uphone, then an empty string, so the result is
        /// never null.
        /// </summary>
        [JsonIgnore] public string Phone => string.IsNullOrWhiteSpace(Mobile) ? (Uphone ?? "") : Mobile!;
    }

    public class CustomerCreditOrder
    {
        public int Id { get; set; }
        [JsonPropertyName("invoice_number")] public string InvoiceNumber { get; set; } = "";
        [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
        [JsonPropertyName("payment_status")] public string PaymentStatus { get; set; } = "";
        [JsonPropertyName("payment_method")] public string PaymentMethod { get; set; } = "";
        [JsonPropertyName("order_type")] public string OrderType { get; set; } = "";
        [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
        public string? Notes { get; set; }
    }

    public class Courier
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
        /// <summary>
        /// Unlike IsActive, this has no JsonPropertyName and is matched by its C# name under the
        /// serializer's options. It stays true when absent.
        /// </summary>
        public bool IsAvailable { get; set; } = true;
        [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Unlike InvoiceLineItem, Total is a stored value. Setting Quantity or UnitPrice neither
    /// recomputes it nor raises a change for it, so whoever edits those must also set Total.
    /// </summary>
    public class OrderItem : INotifyPropertyChanged
    {
        private int _quantity;
        private decimal _unitPrice;
        private decimal _total;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public int Id { get; set; }
        [JsonPropertyName("order_id")] public int OrderId { get; set; }
        [JsonPropertyName("product_id")] public int ProductId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Quantity is an int here, so fractional quantities cannot be held, unlike the decimal
        /// quantities on invoice rows.
        /// </summary>
        public int Quantity
        {
            get => _quantity;
            set { _quantity = value; Raise(nameof(Quantity)); }
        }
        [JsonPropertyName("unit_price")] public decimal UnitPrice
        {
            get => _unitPrice;
            set { _unitPrice = value; Raise(nameof(UnitPrice)); }
        }
        public decimal Total
        {
            get => _total;
            set { _total = value; Raise(nameof(Total)); }
        }
    }
}
