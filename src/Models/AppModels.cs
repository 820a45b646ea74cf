/*
 * Holds the data models for orders and local app settings, serialized with System.Text.Json using
 * snake_case keys from the attributes. Order stores codes such as order type, payment method and
 * status as plain strings, and turns them into Persian display labels through computed properties
 * marked JsonIgnore, so the labels never reach the JSON. Only the two location coordinates raise
 * PropertyChanged. Every other Order property is a plain auto-property, so bound UI will not
 * refresh when those values change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace CalnoLor.Native.Models
{
    public class Order : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The null-conditional call makes a change with no subscribers do nothing.
        /// </summary>
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public int      Id              { get; set; }
        [JsonPropertyName("server_id")]
        public int?     ServerId        { get; set; }
        /// <summary>
        /// Any code outside the three listed, including a different case such as "Delivery", falls
        /// to "؟".
        /// </summary>
        [JsonIgnore]    public string   OrderTypeLabel  => OrderType switch { "dine-in" => "سالن", "takeaway" => "بیرون‌بر", "delivery" => "پیک", _ => "؟" };
        /// <summary>
        /// Like OrderTypeLabel, this matches the exact strings only, so an unknown or misspelled
        /// method shows "؟".
        /// </summary>
        [JsonIgnore]    public string   PaymentMethodLabel => PaymentMethod switch { "cash" => "نقدی", "card_reader" => "کارت‌خوان", "card_transfer" => "کارت‌به‌کارت", "online" => "آنلاین", "credit" => "نسیه", _ => "؟" };
        [JsonIgnore]    public string   SyncStatusLabel => SyncedToServer ? "سینک شده" : "سینک نشده";
        [JsonIgnore]    public bool     IsCancelled   => Status == "cancelled";
        [JsonPropertyName("salon_status")]
        public string?  SalonStatus     { get; set; }
        [JsonPropertyName("customer_id")]
        public int?     CustomerId      { get; set; }
        [JsonPropertyName("customer_name")]
        public string?  CustomerName    { get; set; }
        [JsonPropertyName("customer_address")]
        public string?  CustomerAddress { get; set; }
        [JsonPropertyName("customer_mobile")]
        public string?  CustomerMobile  { get; set; }
        /// <summary>
        /// JsonIgnore keeps this value in memory only, so it is lost on any round trip through
        /// JSON.
        /// </summary>
        [JsonIgnore]    public string?  CustomerSubCode { get; set; }
        [JsonPropertyName("courier_id")]
        public int?     CourierId       { get; set; }
        [JsonPropertyName("courier_name")]
        public string?  CourierName     { get; set; }
        [JsonPropertyName("table_number")]
        public string?  TableNumber     { get; set; }       // عدد، اختیاری، فقط برای سالن
        [JsonPropertyName("waiter_name")]
        public string?  WaiterName      { get; set; }
        public string?  Notes           { get; set; }
        [JsonPropertyName("discount_amount")]
        public decimal  DiscountAmount  { get; set; }
        [JsonPropertyName("discount_value")]
        public decimal  DiscountValue   { get; set; }
        [JsonPropertyName("delivery_fare")]
        public decimal  DeliveryFare    { get; set; }
        [JsonPropertyName("tax_amount")]
        public decimal  TaxAmount       { get; set; }
        [JsonPropertyName("tax_rate")]
        public decimal  TaxRate         { get; set; }
        // ─ Debt / Credit ─
        [JsonPropertyName("debt_paid")]
        public decimal  DebtPaid        { get; set; }
        [JsonPropertyName("credit_used")]
        public decimal  CreditUsed      { get; set; }
        [JsonPropertyName("total_amount")]
        public decimal  TotalAmount     { get; set; }
        // ─ Location ─
        [JsonPropertyName("user_lat")]
        public double?  UserLat  { get => _userLat; set { _userLat = value; RaiseLocationChanged(); } }
        [JsonPropertyName("user_lng")]
        public double?  UserLng  { get => _userLng; set { _userLng = value; RaiseLocationChanged(); } }
        private double? _userLat, _userLng;
        /// <summary>
        /// Raises events for both coordinates and for the two properties derived from them, so
        /// setting only one coordinate still refreshes everything that reads the pair.
        /// </summary>
        private void RaiseLocationChanged() { Raise(nameof(UserLat)); Raise(nameof(UserLng)); Raise(nameof(HasLocation)); Raise(nameof(LocationButtonLabel)); }
        /// <summary>
        /// Both coordinates are required. If only UserLat is set, this is false and the button
        /// label stays on the "ثبت" text.
        /// </summary>
        [JsonIgnore]    public bool     HasLocation => UserLat.HasValue && UserLng.HasValue;
        [JsonIgnore]    public bool     IsDelivery  => OrderType == "delivery";
        [JsonIgnore]    public string   LocationButtonLabel => HasLocation ? "📍 اصلاح" : "📍 ثبت";
        [JsonPropertyName("is_edited")]
        public bool     IsEdited        { get; set; }
        public bool     SyncedToServer  { get; set; }
        [JsonPropertyName("edited_at")]
        public DateTime? EditedAt       { get; set; }
        // ─ جدید: شماره فاکتور + آیتم‌ها ─
        [JsonPropertyName("invoice_number")]
        public string   InvoiceNumber   { get; set; } = "";
        [JsonPropertyName("order_type")]
        public string   OrderType       { get; set; } = "dine-in";  // dine-in | takeaway | delivery
        [JsonPropertyName("payment_method")]
        public string   PaymentMethod   { get; set; } = "cash";
        [JsonPropertyName("payment_status")]
        public string   PaymentStatus   { get; set; } = "paid";
        /// <summary>
        /// IsCancelled compares against "cancelled" exactly and case-sensitively.
        /// </summary>
        public string   Status          { get; set; } = "open"; // open | closed | cancelled
        [JsonPropertyName("discount_type")]
        public string   DiscountType    { get; set; } = "none";
        [JsonPropertyName("local_guid")]
        public string   LocalGuid       { get; set; } = Guid.NewGuid().ToString("N");
        [JsonPropertyName("created_at")]
        public DateTime CreatedAt       { get; set; } = DateTime.Now;
        /// <summary>
        /// Starts as an empty list so new orders can add items at once. A JSON null for Items would
        /// still leave it null.
        /// </summary>
        public List<OrderItem> Items    { get; set; } = new();
    }

    // ── تنظیمات local (ذخیره در SQLite به عنوان JSON) ──
    public class AppSettings
    {
        [JsonPropertyName("site_name")]
        public string SiteName          { get; set; } = "";
        [JsonPropertyName("site_phone")]
        public string SitePhone         { get; set; } = "";
        [JsonPropertyName("site_address")]
        public string SiteAddress       { get; set; } = "";
        [JsonPropertyName("logo_url")]
        public string? LogoFileName     { get; set; }
        [JsonPropertyName("print_delivery_barcode")]
        public bool PrintDeliveryBarcode { get; set; } = false;
        [JsonPropertyName("print_delivery_qr")]
        public bool PrintDeliveryQr      { get; set; }
        [JsonPropertyName("tax_rate_default")]
        public decimal TaxRateDefault    { get; set; } = 0m;
        [JsonPropertyName("plan_mode")]
        public string PlanMode           { get; set; } = "";
        [JsonPropertyName("account_status")]
        public string AccountStatus      { get; set; } = "";
        [JsonPropertyName("subscription_type")]
        public string? SubscriptionType  { get; set; }
        [JsonPropertyName("subscription_expires_at")]
        public DateTime? SubscriptionExpiresAt { get; set; }
    }
}
