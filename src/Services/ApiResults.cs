/*
 * Plain classes that the back office web service's JSON answers are read into, plus the saved
 * sign-in fields. Properties marked with JsonPropertyName take their snake_case key from that
 * attribute. List properties start as empty lists, so a key absent from the JSON leaves an empty
 * list rather than null. Value-type properties such as ints, decimals and DateTime keep their
 * defaults when their key is missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalnoLor.Native.Services
{
    // Shapes of the back office web service's answers and of the sign-in state, as ApiClient,
    // SyncService, CredentialStore, RoleAccess and the views read them.

    public enum UserRole
    {
        /// <summary>
        /// Declaration order gives Manager 0, Cashier 1 and HeadCourier 2, so reordering changes
        /// any stored or compared numeric value.
        /// </summary>
        Manager,
        Cashier,
        HeadCourier
    }

    public class SavedCredentials
    {
        /// <summary>
        /// Both strings start empty rather than null, so readers need no null check unless null is
        /// assigned later.
        /// </summary>
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public bool RememberMe { get; set; }
    }

    public class LoginResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        /// <summary>
        /// SiteId reads 0 when the answer carries no site, because int has no null.
        /// </summary>
        public int SiteId { get; set; }
        /// <summary>
        /// Role arrives as free text, not as the UserRole enum, so anything mapping it to a role
        /// has to parse it.
        /// </summary>
        public string? Role { get; set; }
    }

    public class FullSyncResult
    {
        public List<Models.Category> Categories { get; set; } = new();
        public List<Models.Product> Products { get; set; } = new();
        public List<Models.Customer> Customers { get; set; } = new();
        public List<Models.Courier> Couriers { get; set; } = new();
        public Models.AppSettings? Settings { get; set; }
        [JsonPropertyName("open_orders")] public List<Models.Order> OpenOrders { get; set; } = new();
        /// <summary>
        /// ServerTime stays DateTime.MinValue when server_time is absent.
        /// </summary>
        [JsonPropertyName("server_time")] public DateTime ServerTime { get; set; }
    }

    public class CreateOrderResult
    {
        /// <summary>
        /// The id is nullable, so an answer without server_id reads as null rather than as 0.
        /// </summary>
        [JsonPropertyName("server_id")] public int? ServerId { get; set; }
        [JsonPropertyName("invoice_number")] public string? InvoiceNumber { get; set; }
    }

    /// <summary>
    /// EditOrderResult has no properties, so reading an answer into it takes nothing from the body.
    /// </summary>
    public class EditOrderResult { }

    /// <summary>
    /// OkResult has no properties either, so only the call's success carries meaning.
    /// </summary>
    public class OkResult { }

    public class CreateCustomerResult
    {
        /// <summary>
        /// CustomerId reads 0 when customer_id is missing.
        /// </summary>
        [JsonPropertyName("customer_id")] public int CustomerId { get; set; }
        public string? Status { get; set; }
        public string? Subcode { get; set; }
    }

    public class SettleDebtsResult
    {
        [JsonPropertyName("settled_order_ids")] public List<int> SettledOrderIds { get; set; } = new();
        [JsonPropertyName("updated_orders")] public int UpdatedOrders { get; set; }
        [JsonPropertyName("total_settled")] public decimal TotalSettled { get; set; }
    }

    public class CustomerCreditOrdersResult
    {
        /// <summary>
        /// Data and Orders are separate lists filled from their own keys; nothing here links or
        /// checks them against each other.
        /// </summary>
        public List<Models.CustomerCreditOrder> Data { get; set; } = new();
        public List<Models.Order> Orders { get; set; } = new();
        [JsonPropertyName("total_debt")] public decimal TotalDebt { get; set; }
    }

    public class DebtorCustomersResult
    {
        public List<Models.DebtorCustomer> Data { get; set; } = new();
        [JsonPropertyName("total_all_debts")] public decimal TotalAllDebts { get; set; }
    }

    public class WebPageLinkResult
    {
        public string? Url { get; set; }
        /// <summary>
        /// ExpiresIn reads 0 when expires_in is absent.
        /// </summary>
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    }

    public class OrderLocationLinkResult
    {
        public string? Url { get; set; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        /// <summary>
        /// Lat and Lng are nullable, so an answer without coordinates reads as null rather than as
        /// 0,0.
        /// </summary>
        public double? Lat { get; set; }
        public double? Lng { get; set; }
    }

    public class OrderLocationResult
    {
        public double? Lat { get; set; }
        public double? Lng { get; set; }
    }

    public class SmsSettingsResult
    {
        /// <summary>
        /// The C# names drop the sms_ prefix that the JSON keys carry.
        /// </summary>
        [JsonPropertyName("sms_subscription_enabled")] public bool SubscriptionEnabled { get; set; }
        [JsonPropertyName("sms_order_enabled")] public bool OrderEnabled { get; set; }
        [JsonPropertyName("remaining_count")] public int RemainingCount { get; set; }
    }

    public class OrdersListResult
    {
        public List<Models.Order> Orders { get; set; } = new();
    }

    public class CustomerDetailsResponse
    {
        /// <summary>
        /// Data is nullable and starts null, unlike the list wrappers, so a missing data key gives
        /// null.
        /// </summary>
        public Models.CustomerDetailsResult? Data { get; set; }
    }

    public class CustomerAddressesResult
    {
        public List<Models.CustomerAddress> Data { get; set; } = new();
    }

    public class IdResult
    {
        public int Id { get; set; }
    }

    public class AddCreditResult
    {
        [JsonPropertyName("total_credit")] public decimal TotalCredit { get; set; }
    }

    public class CouriersListResult
    {
        public List<Models.Courier> Data { get; set; } = new();
    }

    public class EmployeesResult
    {
        public List<Models.Employee> Data { get; set; } = new();
    }

    public class AccessGrantsResult
    {
        public List<Models.AccessGrant> Data { get; set; } = new();
    }

    public class SuppliersResult
    {
        public List<Models.Supplier> Data { get; set; } = new();
    }

    public class SupplierInvoicesResult
    {
        public List<Models.SupplierInvoice> Data { get; set; } = new();
    }

    public class InvoiceIdResult
    {
        [JsonPropertyName("invoice_id")] public int InvoiceId { get; set; }
    }

    public class TaxRateResult
    {
        [JsonPropertyName("tax_rate")] public decimal TaxRate { get; set; }
    }

    /// <summary>
    /// A 409 from the product endpoints: the server holds a newer version of the product. Message
    /// is the response body.
    /// </summary>
    public class ProductConflictException : Exception
    {
        /// <summary>
        /// The whole response body becomes Exception.Message.
        /// </summary>
        public ProductConflictException(string body) : base(body) { }
    }
}
