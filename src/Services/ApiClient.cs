/*
 * Wraps one HttpClient in typed calls to a JSON REST service for orders, customers, couriers,
 * staff, access grants, suppliers, inventory and settings. LoginAsync or SetTokens stores the
 * tokens and puts the access token in the shared Authorization header, so every later request
 * carries it. Most calls go through the Get, Post, Put and Patch helpers. On a 401 these refresh
 * the access token once with the stored refresh token and resend; the delete and raw-JSON calls
 * repeat that pattern inline. Responses are read as strings and deserialized case-insensitively. A
 * failing status ends as an exception unless the method catches it and returns false or a failed
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalnoLor.Native.Services;

/// <summary>
/// One instance holds the session: the HttpClient, both tokens and the last role the server
/// reported. All instance methods share that state, so a refresh triggered by one call changes the
/// header used by every later call.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Created once in the constructor and reused for every request. Its BaseAddress and default
    /// Authorization header are the only per-client configuration.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Mirrors the Bearer header and is set only through SetTokens.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// Kept across refreshes, because TryRefreshAsync sends it and then stores it again unchanged.
    /// While it is null, no caller attempts a refresh, so a 401 goes straight to the error
    /// handling.
    /// </summary>
    private string? _refreshToken;
    /// <summary>
    /// Built once and shared by SendPatch and UpdateProductAsync.
    /// </summary>
    private static readonly HttpMethod PatchMethod = new HttpMethod("PATCH");

    public event Action<string, string, int>? TokensRefreshed;

    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added back, because relative URIs resolve
    /// against the last slash. A base of .../api/v1 becomes .../api/v1/, so "orders" resolves to
    /// .../api/v1/orders rather than replacing v1. The 60-second timeout surfaces as a
    /// TaskCanceledException, which FriendlyErrorMessage maps to its timeout text.
    /// </summary>
    public ApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60)
        };
    }

    /// <summary>
    /// Stores both tokens and sets the shared header together, so they stay in step. A null access
    /// token removes the header rather than sending an empty Bearer value. Called after login and
    /// after each successful refresh.
    /// </summary>
    public void SetTokens(string accessToken, string refreshToken)
    {
        _accessToken = accessToken;
        _refreshToken = refreshToken;
        _http.DefaultRequestHeaders.Authorization = accessToken != null
            ? new AuthenticationHeaderValue("Bearer", accessToken)
            : null;
    }

    /// <summary>
    /// Resolves one level above the API base, so a base ending in .../api/v1/ pings
    /// .../api/ping.php. Any non-2xx status gives false, and any exception, including the timeout,
    /// also gives false. Callers therefore only learn whether the server was reachable.
    /// </summary>
    public async Task<bool> PingAsync()
    {
        try
        {
            var response = await _http.GetAsync("../ping.php");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Set by LoginAsync. TryRefreshAsync updates it only when the refresh response includes a
    /// role; otherwise it keeps the earlier value.
    /// </summary>
    public string? LastKnownRole { get; private set; }

    /// <summary>
    /// Never throws. A non-2xx status yields the server's message through TryParseError. Any
    /// exception gives a failed result whose message is a fixed prefix plus the exception text;
    /// this includes a 2xx body missing access_token, refresh_token or site_id. Tokens and role are
    /// stored only after all three fields parse.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string username, string password)
    {
        try
        {
            // Sends the machine name and the value from DeviceIdentity.GetOrCreate alongside the
            // credentials. The property names are serialized exactly as written here.
            var loginPayload = new
            {
                username,
                password,
                device_name = Environment.MachineName,
                device_uuid = DeviceIdentity.GetOrCreate(App.AppDataFolder)
            };
            var response = await _http.PostAsync("auth/login", JsonContent(loginPayload));
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var err = TryParseError(body);
                return new LoginResult { Success = false, ErrorMessage = err };
            }

            var json = JsonDocument.Parse(body).RootElement;
            var accessToken = json.GetProperty("access_token").GetString()!;
            var refreshToken = json.GetProperty("refresh_token").GetString()!;
            var siteId = json.GetProperty("site_id").GetInt32();
            // A body without a role is treated as manager. A role property whose value is JSON
            // null gives a null role instead.
            var role = json.TryGetProperty("role", out var roleEl) ? roleEl.GetString() : "manager";

            // Tokens are stored before the result is built, so the shared header already carries
            // the new access token when the caller sees success.
            SetTokens(accessToken, refreshToken);
            LastKnownRole = role;

            return new LoginResult
            {
                Success = true,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                SiteId = siteId,
                Role = role
            };
        }
        catch (Exception ex)
        {
            return new LoginResult { Success = false, ErrorMessage = $"خطای اتصال: {ex.Message}" };
        }
    }

    /// <summary>
    /// رفرش access-token با refresh-token ذخیره شده و ست کردن توکن جدید.
    /// </summary>
    public async Task<bool> TryRefreshAsync(string refreshToken)
    {
        // Posts directly through _http rather than the auto-refresh helpers, so a 401 from the
        // refresh endpoint returns false instead of triggering another refresh. Any exception,
        // including a body without access_token, also returns false, and the stored tokens stay
        // unchanged.
        try
        {
            var payload = new { refresh_token = refreshToken };
            var response = await _http.PostAsync("auth/refresh", JsonContent(payload));
            if (!response.IsSuccessStatusCode) return false;

            var body = await response.Content.ReadAsStringAsync();
            var json = JsonDocument.Parse(body).RootElement;
            var newAccess = json.GetProperty("access_token").GetString()!;
            if (json.TryGetProperty("role", out var roleEl)) LastKnownRole = roleEl.GetString();

            // The refresh token passed in is stored again as is; only the access token changes.
            SetTokens(newAccess, refreshToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ======== SYNC ========

    public async Task<FullSyncResult?> FullSyncAsync()
    {
        return await GetWithAutoRefresh<FullSyncResult>("sync/full");
    }

    public async Task<FullSyncResult?> DeltaSyncAsync(DateTime since)
    {
        // The "o" format keeps the DateTime's kind: a UTC value ends in Z, a local one carries its
        // offset, and an unspecified one has neither. Unlike the order queries, no UTC conversion
        // happens here. EscapeDataString turns + into %2B and : into %3A, so an offset's plus sign
        // is not read as a space.
        return await GetWithAutoRefresh<FullSyncResult>($"sync/delta?since={Uri.EscapeDataString(since.ToString("o"))}");
    }

    public async Task<List<Models.Order>?> GetOrdersByDateRangeAsync(DateTime from, DateTime to, DateTime? updatedSince = null)
    {
        // Both bounds are converted to UTC before formatting, so they end in Z; ToUniversalTime
        // treats a DateTime of unspecified kind as local. updated_since is appended only when
        // given, in the same form.
        var url = $"orders?from={Uri.EscapeDataString(from.ToUniversalTime().ToString("o"))}&to={Uri.EscapeDataString(to.ToUniversalTime().ToString("o"))}";
        if (updatedSince.HasValue) url += $"&updated_since={Uri.EscapeDataString(updatedSince.Value.ToUniversalTime().ToString("o"))}";
        var result = await GetWithAutoRefresh<OrdersListResult>(url);
        return result!.Orders;
    }

    // ======== ORDER CRUD ========

    public async Task<CreateOrderResult?> CreateOrderAsync(Models.Order order)
    {
        // Builds the create body field by field under snake_case names, and null fields are sent
        // as JSON null. created_at uses "o" without a UTC conversion, so its kind decides whether
        // it ends in Z, an offset or nothing. Each item is reduced to product id, name, quantity
        // and total.
        var payload = new
        {
            local_guid = order.LocalGuid,
            order_type = order.OrderType,
            payment_method = order.PaymentMethod,
            payment_status = order.PaymentStatus,
            customer_id = order.CustomerId,
            customer_name = order.CustomerName,
            customer_address = order.CustomerAddress,
            customer_mobile = order.CustomerMobile,
            courier_id = order.CourierId,
            table_number = order.TableNumber,
            waiter_name = order.WaiterName,
            notes = order.Notes,
            discount_amount = order.DiscountAmount,
            discount_type = order.DiscountType,
            discount_value = order.DiscountValue,
            delivery_fare = order.DeliveryFare,
            tax_amount = order.TaxAmount,
            tax_rate = order.TaxRate,
            debt_paid = order.DebtPaid,
            credit_used = order.CreditUsed,
            total_amount = order.TotalAmount,
            user_lat = order.UserLat,
            user_lng = order.UserLng,
            created_at = order.CreatedAt.ToString("o"),
            items = order.Items.ConvertAll(i => new
            {
                product_id = i.ProductId,
                name = i.Name,
                quantity = i.Quantity,
                total = i.Total,
            })
        };

        // A 2xx response is deserialized into CreateOrderResult. Any other status, after at most
        // one refresh-and-retry on 401, throws HttpRequestException.
        return await PostWithAutoRefresh<CreateOrderResult>("orders", payload);
    }

    public async Task<EditOrderResult?> EditOrderAsync(int serverId, Models.Order order, bool sendLocation = false)
    {
        // A dictionary lets the location keys be added conditionally. Unlike create, the edit body
        // carries no local_guid, payment_status, customer_name, courier_id, debt_paid,
        // credit_used, total_amount or created_at.
        var payload = new Dictionary<string, object?>
        {
            ["order_type"] = order.OrderType,
            ["payment_method"] = order.PaymentMethod,
            ["customer_id"] = order.CustomerId,
            ["customer_mobile"] = order.CustomerMobile,
            ["customer_address"] = order.CustomerAddress,
            ["table_number"] = order.TableNumber,
            ["waiter_name"] = order.WaiterName,
            ["notes"] = order.Notes,
            ["discount_amount"] = order.DiscountAmount,
            ["discount_type"] = order.DiscountType,
            ["discount_value"] = order.DiscountValue,
            ["delivery_fare"] = order.DeliveryFare,
            ["tax_rate"] = order.TaxRate,
            ["tax_amount"] = order.TaxAmount,
            ["items"] = order.Items.ConvertAll(i => new
            {
                product_id = i.ProductId,
                name = i.Name,
                quantity = i.Quantity,
                total = i.Total,
            })
        };
        // With sendLocation false, the user_lat and user_lng keys are left out entirely rather
        // than sent as null.
        if (sendLocation)
        {
            payload["user_lat"] = order.UserLat;
            payload["user_lng"] = order.UserLng;
        }

        // Addressed by the order's server id, not its local GUID, and sent as PUT.
        return await PutWithAutoRefresh<EditOrderResult>($"orders/{serverId}/edit", payload);
    }

    /// <summary>
    /// Reports failure as false instead of throwing. An error status after the refresh attempt, a
    /// network error and a timeout all end in the catch. The response body is discarded. fields is
    /// serialized as given, so its property names must already match the server's.
    /// </summary>
    public async Task<bool> UpdateOrderAsync(int orderId, object fields)
    {
        try
        {
            await PatchWithAutoRefresh($"orders/{orderId}", fields);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ======== CUSTOMER CRUD ========

    public async Task<CreateCustomerResult?> CreateCustomerAsync(string? name, string mobile, string? uphone, string? address = null, string? plaque = null, decimal fare = 0, double? lat = null, double? lng = null)
    {
        // Defaults are sent too: a fare of 0 goes out as 0, and missing address, plaque, lat and
        // lng go out as JSON null.
        var payload = new { name, mobile, uphone, address, plaque, fare, lat, lng };
        return await PostWithAutoRefresh<CreateCustomerResult>("customers", payload);
    }

    public async Task UpdateCustomerAsync(int customerId, string? name, string mobile, string? uphone)
    {
        // Patches only the name and both phone numbers; a null name or uphone is sent as JSON
        // null.
        await PatchWithAutoRefresh($"customers/{customerId}", new { name, mobile, uphone });
    }

    public async Task<Models.CustomerDetailsResult?> GetCustomerDetailsAsync(int customerId)
    {
        var result = await GetWithAutoRefresh<CustomerDetailsResponse>($"customers/{customerId}");
        return result!.Data;
    }

    public async Task<List<Models.CustomerAddress>?> GetCustomerAddressesAsync(int customerId)
    {
        var result = await GetWithAutoRefresh<CustomerAddressesResult>($"customers/{customerId}/addresses");
        return result!.Data;
    }

    public async Task<int> AddCustomerAddressAsync(int customerId, string address, string plaque, decimal fare, double? lat = null, double? lng = null)
    {
        var payload = new { address, plaque, fare, lat, lng };
        var result = await PostWithAutoRefresh<IdResult>($"customers/{customerId}/addresses", payload);
        return result!.Id;
    }

    public async Task UpdateCustomerAddressAsync(int customerId, int addressId, string address, string plaque, decimal fare, double? lat, double? lng)
    {
        var payload = new { address, plaque, fare, lat, lng };
        await PatchWithAutoRefresh($"customers/{customerId}/addresses/{addressId}", payload);
    }

    public async Task DeleteCustomerAddressAsync(int customerId, int addressId)
    {
        // DELETE is not covered by the generic helpers, so the single refresh-and-retry on 401 is
        // repeated here. Failure throws HttpRequestException from EnsureSuccessStatusCode. The
        // employee, advance, supplier and invoice deletes instead throw a plain Exception carrying
        // the server's message.
        var response = await SendDelete($"customers/{customerId}/addresses/{addressId}");
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendDelete($"customers/{customerId}/addresses/{addressId}");
        }
        response.EnsureSuccessStatusCode();
    }

    public async Task SetCustomerPaymentMethodAsync(int customerId, string paymentMethod)
    {
        await PatchWithAutoRefresh($"customers/{customerId}/payment-method", new { payment_method = paymentMethod });
    }

    public async Task<SettleDebtsResult?> SettleCustomerDebtsAsync(int customerId, string paymentMethod, IEnumerable<int>? orderIds = null)
    {
        // The order_ids key is always present: null when no ids are given, otherwise an array.
        // ToArray enumerates the sequence once, before the request is sent.
        var body = new Dictionary<string, object?>
        {
            ["payment_method"] = paymentMethod,
            ["order_ids"] = orderIds != null ? System.Linq.Enumerable.ToArray(orderIds) : null,
        };
        return await PostWithAutoRefresh<SettleDebtsResult>($"customers/{customerId}/settle-debts", body);
    }

    public async Task<CustomerCreditOrdersResult?> GetCustomerCreditOrdersAsync(int customerId, bool onlyCredit = false, bool full = false)
    {
        // Only flags that are true become query parameters. Both true gives
        // credit-orders?only_credit=1&full=1; neither gives no query string.
        var url = $"customers/{customerId}/credit-orders";
        var parts = new System.Collections.Generic.List<string>();
        if (onlyCredit) parts.Add("only_credit=1");
        if (full) parts.Add("full=1");
        if (parts.Count > 0) url += "?" + string.Join("&", parts);
        return await GetWithAutoRefresh<CustomerCreditOrdersResult>(url);
    }

    public async Task<System.Collections.Generic.List<Models.Order>?> GetCustomerOrdersAsync(int customerId, DateTime from, DateTime to)
    {
        // Bounds are converted to UTC and escaped as in GetOrdersByDateRangeAsync, but no
        // updated_since filter is offered.
        var url = $"customers/{customerId}/orders?from={Uri.EscapeDataString(from.ToUniversalTime().ToString("o"))}&to={Uri.EscapeDataString(to.ToUniversalTime().ToString("o"))}";
        var result = await GetWithAutoRefresh<OrdersListResult>(url);
        return result!.Orders;
    }

    public async Task<DebtorCustomersResult?> GetDebtorCustomersAsync(string? search = null)
    {
        // Uses IsNullOrEmpty, so a search of only spaces is still sent, escaped as %20.
        // GetSuppliersAsync drops blank searches instead.
        var url = "customers/debtors" + (string.IsNullOrEmpty(search) ? "" : "?search=" + Uri.EscapeDataString(search));
        return await GetWithAutoRefresh<DebtorCustomersResult>(url);
    }

    public async Task<decimal> AddCustomerCreditAsync(int customerId, decimal amount, int? orderId = null, string? note = null)
    {
        // Returns the customer's total credit as the server reports it after the addition, not the
        // amount added.
        var result = await PostWithAutoRefresh<AddCreditResult>($"customers/{customerId}/credit", new { amount, order_id = orderId, note });
        return result!.TotalCredit;
    }

    public async Task AssignCourierAsync(int serverId, int? courierId)
    {
        // A null courierId is sent as courier_id: null rather than omitted. The OkResult is
        // discarded; only a failing status matters, and it throws.
        await PostWithAutoRefresh<OkResult>($"orders/{serverId}/assign-courier", new { courier_id = courierId });
    }

    public async Task<WebPageLinkResult?> CreateCourierRadarLinkAsync()
    {
        // Posts an empty JSON object, {}, because the helper always sends a body.
        return await PostWithAutoRefresh<WebPageLinkResult>("courier-radar/link", new { });
    }

    public async Task<OrderLocationLinkResult?> CreateOrderLocationLinkAsync(int serverOrderId)
    {
        return await PostWithAutoRefresh<OrderLocationLinkResult>($"orders/{serverOrderId}/location-link", new { });
    }

    public async Task<OrderLocationResult?> GetOrderLocationAsync(int serverOrderId)
    {
        return await GetWithAutoRefresh<OrderLocationResult>($"orders/{serverOrderId}/location");
    }

    public async Task<int> CreateCourierAsync(string name, string mobile)
    {
        var r = await PostWithAutoRefresh<IdResult>("couriers", new { name, mobile });
        return r!.Id;
    }

    public async Task UpdateCourierAsync(int courierId, string name, string mobile, bool? isActive = null)
    {
        // is_active is sent as null when not given, so the body always has all three keys.
        await PatchWithAutoRefresh($"couriers/{courierId}", new { name, mobile, is_active = isActive });
    }

    public async Task DeleteCourierAsync(int courierId)
    {
        // Same single refresh-and-retry as the other deletes; failure throws HttpRequestException.
        var response = await SendDelete($"couriers/{courierId}");
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendDelete($"couriers/{courierId}");
        }
        response.EnsureSuccessStatusCode();
    }

    public async Task<List<Models.Courier>?> GetCouriersLiveAsync()
    {
        var res = await GetWithAutoRefresh<CouriersListResult>("couriers");
        return res!.Data;
    }

    // ======== EMPLOYEES ========

    public async Task<List<Models.Employee>?> GetEmployeesAsync()
    {
        var res = await GetWithAutoRefresh<EmployeesResult>("employees");
        return res!.Data;
    }

    public async Task<int> CreateEmployeeAsync(Models.Employee e)
    {
        // hire_date is serialized in whatever form Employee.HireDate has, with no formatting
        // applied here.
        var res = await PostWithAutoRefresh<IdResult>("employees", new
        {
            name = e.Name,
            post = e.Post,
            mobile = e.Mobile,
            card_number = e.CardNumber,
            national_id = e.NationalId,
            base_salary = e.BaseSalary,
            hire_date = e.HireDate,
        });
        return res!.Id;
    }

    public async Task UpdateEmployeeAsync(int id, Models.Employee e, string password)
    {
        await PatchWithAutoRefresh($"employees/{id}", new
        {
            name = e.Name,
            post = e.Post,
            mobile = e.Mobile,
            card_number = e.CardNumber,
            national_id = e.NationalId,
            base_salary = e.BaseSalary,
            hire_date = e.HireDate,
            password,
        });
    }

    public async Task DeleteEmployeeAsync(int id, string password)
    {
        // Uses the DELETE overload with a JSON body to carry the password. A failing status,
        // including a 401 left after a failed refresh, is turned into a plain Exception with the
        // text from TryParseError.
        var response = await SendDelete($"employees/{id}", new { password });
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendDelete($"employees/{id}", new { password });
        }
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception(TryParseError(body));
        }
    }

    public async Task<Models.AdvancesPage?> GetAdvancesAsync(int? employeeId, int? deliveryPersonId, int offset = 0)
    {
        // employeeId wins when both ids are set. With employeeId 5 and offset 20 the URL is
        // advances?employee_id=5&offset=20. With both ids null, the interpolation leaves
        // delivery_person_id= empty.
        var person = employeeId != null ? $"employee_id={employeeId}" : $"delivery_person_id={deliveryPersonId}";
        return await GetWithAutoRefresh<Models.AdvancesPage>($"advances?{person}&offset={offset}");
    }

    public async Task<int> CreateAdvanceAsync(int? employeeId, int? deliveryPersonId, string title, string receiveDate, long amount)
    {
        // Both ids are sent, the unused one as null. receive_date goes out as the string the
        // caller passed.
        var r = await PostWithAutoRefresh<IdResult>("advances", new
        {
            employee_id = employeeId,
            delivery_person_id = deliveryPersonId,
            title,
            receive_date = receiveDate,
            amount,
        });
        return r!.Id;
    }

    public async Task UpdateAdvanceAsync(int id, string title, string receiveDate, long amount, string password)
    {
        // Sends only title, date, amount and password, so the person the advance belongs to is not
        // part of this update.
        await PatchWithAutoRefresh($"advances/{id}", new { title, receive_date = receiveDate, amount, password });
    }

    public async Task DeleteAdvanceAsync(int id, string password)
    {
        // Works like DeleteEmployeeAsync: the password goes in the DELETE body, and failures throw
        // with the server's message.
        var response = await SendDelete($"advances/{id}", new { password });
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendDelete($"advances/{id}", new { password });
        }
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception(TryParseError(body));
        }
    }

    public async Task<Models.PersonnelReport?> GetPersonnelReportAsync(int? employeeId, int? deliveryPersonId, string startDate, string endDate)
    {
        // Picks the person parameter the same way as GetAdvancesAsync. The date strings are
        // inserted without escaping, so they must already be safe in a query string.
        var person = employeeId != null ? $"employee_id={employeeId}" : $"delivery_person_id={deliveryPersonId}";
        return await GetWithAutoRefresh<Models.PersonnelReport>($"employees/report?{person}&start_date={startDate}&end_date={endDate}");
    }

    public async Task<Models.AdvancesSummary?> GetAdvancesSummaryAsync(string startDate, string endDate)
    {
        // Date strings are inserted unescaped, as in the personnel report.
        return await GetWithAutoRefresh<Models.AdvancesSummary>($"advances/summary?start_date={startDate}&end_date={endDate}");
    }

    // ======== ACCESS GRANTS ========

    public async Task<List<Models.AccessGrant>?> GetAccessGrantsAsync()
    {
        var res = await GetWithAutoRefresh<AccessGrantsResult>("access-grants");
        return res!.Data;
    }

    public async Task<int> CreateAccessGrantAsync(string name, string mobile, string post, string password, int sourceId, string sourceType)
    {
        // Create sends the password under password, while UpdateAccessGrantAsync sends it under
        // new_password.
        var r = await PostWithAutoRefresh<IdResult>("access-grants", new { name, mobile, post, password, source_id = sourceId, source_type = sourceType });
        return r!.Id;
    }

    /// <summary>
    /// The (object) cast gives the conditional's two different anonymous types a common type, so
    /// either body can go to the helper.
    /// </summary>
    public async Task UpdateAccessGrantAsync(int id, string name, string mobile, string post, string? newPassword, int? sourceId = null, string? sourceType = null)
    {
        // A null new password is sent as an empty string, never as null. The person's id and
        // source type go out, under create's names, only when a person was picked.
        await PatchWithAutoRefresh($"access-grants/{id}", sourceId == null
            ? new { name, mobile, post, new_password = newPassword ?? "" }
            : (object)new { name, mobile, post, new_password = newPassword ?? "", source_id = sourceId, source_type = sourceType });
    }

    public async Task DeleteAccessGrantAsync(int id)
    {
        // Same single refresh-and-retry as the other deletes; failure throws HttpRequestException.
        var response = await SendDelete($"access-grants/{id}");
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendDelete($"access-grants/{id}");
        }
        response.EnsureSuccessStatusCode();
    }

    // ======== SUPPLIERS ========

    public async Task<List<Models.Supplier>?> GetSuppliersAsync(string? search = null)
    {
        // Uses IsNullOrWhiteSpace, so a search of only spaces produces the same URL as no search.
        var url = "suppliers" + (string.IsNullOrWhiteSpace(search) ? "" : "?search=" + Uri.EscapeDataString(search));
        var res = await GetWithAutoRefresh<SuppliersResult>(url);
        return res!.Data;
    }

    public async Task<int> CreateSupplierAsync(string name, string? address, string? phone)
    {
        var r = await PostWithAutoRefresh<IdResult>("suppliers", new { name, address, phone });
        return r!.Id;
    }

    public async Task UpdateSupplierAsync(int id, string name, string? address, string? phone)
    {
        await PatchWithAutoRefresh($"suppliers/{id}", new { name, address, phone });
    }

    public async Task DeleteSupplierAsync(int id)
    {
        // Failure throws a plain Exception with the server's message, as the employee and advance
        // deletes do.
        var response = await SendDelete($"suppliers/{id}");
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendDelete($"suppliers/{id}");
        }
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception(TryParseError(body));
        }
    }

    // ======== SUPPLIER INVOICES ========

    public async Task<List<Models.SupplierInvoice>?> GetSupplierInvoicesByDateRangeAsync(DateTime from, DateTime to, int? supplierId = null)
    {
        // These bounds are neither converted to UTC nor sent in "o" format. from keeps only the
        // date (yyyy-MM-dd), while to keeps the time as well (yyyy-MM-dd HH:mm:ss), so to's time
        // of day counts and from's is dropped. The invariant culture gives Gregorian, ASCII-digit
        // output whatever the machine's culture. The space and colons in to are escaped as %20 and
        // %3A.
        var url = $"supplier-invoices?from={Uri.EscapeDataString(from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))}&to={Uri.EscapeDataString(to.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))}";
        if (supplierId != null) url += $"&supplier_id={supplierId}";
        var res = await GetWithAutoRefresh<SupplierInvoicesResult>(url);
        return res!.Data;
    }

    public async Task<Models.SupplierInvoiceDetails?> GetSupplierInvoiceDetailsAsync(int invoiceId)
    {
        return await GetWithAutoRefresh<Models.SupplierInvoiceDetails>($"supplier-invoices/{invoiceId}");
    }

    public async Task<int> CreateSupplierInvoiceAsync(object payload)
    {
        // The payload is serialized as given. The new id is read from InvoiceIdResult.InvoiceId
        // rather than the IdResult used elsewhere.
        var res = await PostWithAutoRefresh<InvoiceIdResult>("supplier-invoices", payload);
        return res!.InvoiceId;
    }

    public async Task UpdateSupplierInvoiceAsync(int id, object payload)
    {
        await PatchWithAutoRefresh($"supplier-invoices/{id}", payload);
    }

    public async Task DeleteSupplierInvoiceAsync(int id)
    {
        var response = await SendDelete($"supplier-invoices/{id}");
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendDelete($"supplier-invoices/{id}");
        }
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception(TryParseError(body));
        }
    }

    public async Task<Models.SupplierReportResult?> GetSupplierReportsAsync(int? supplierId, string? paymentType, string? from, string? to)
    {
        // Each filter is added only when set and not blank. String filters are escaped; the
        // numeric id needs no escaping. With only supplierId 7 set, the URL is
        // supplier-reports?supplier_id=7; with nothing set, it is plain supplier-reports.
        var parts = new System.Collections.Generic.List<string>();
        if (supplierId != null) parts.Add($"supplier_id={supplierId}");
        if (!string.IsNullOrWhiteSpace(paymentType)) parts.Add("payment_type=" + Uri.EscapeDataString(paymentType));
        if (!string.IsNullOrWhiteSpace(from)) parts.Add("from=" + Uri.EscapeDataString(from));
        if (!string.IsNullOrWhiteSpace(to)) parts.Add("to=" + Uri.EscapeDataString(to));
        var q = parts.Count > 0 ? "?" + string.Join("&", parts) : "";
        return await GetWithAutoRefresh<Models.SupplierReportResult>("supplier-reports" + q);
    }

    public async Task<decimal> GetTaxRateAsync()
    {
        var res = await GetWithAutoRefresh<TaxRateResult>("settings/tax");
        return res!.TaxRate;
    }

    public async Task<decimal> SaveTaxRateAsync(decimal taxRate)
    {
        // Returns the rate found in the server's response rather than the value that was sent.
        var res = await PutWithAutoRefresh<TaxRateResult>("settings/tax", new { tax_rate = taxRate });
        return res!.TaxRate;
    }

    // ===== SMS settings =====

    public async Task<SmsSettingsResult?> GetSmsSettingsAsync()
        => await GetWithAutoRefresh<SmsSettingsResult>("settings/sms");

    /// <summary>
    /// Both flags are always sent. The response is deserialized into the same SmsSettingsResult
    /// type as the GET.
    /// </summary>
    public async Task<SmsSettingsResult?> SaveSmsSettingsAsync(bool subscriptionEnabled, bool orderEnabled)
        => await PutWithAutoRefresh<SmsSettingsResult>("settings/sms", new
        {
            sms_subscription_enabled = subscriptionEnabled,
            sms_order_enabled = orderEnabled,
        });

    // ======== HTTP helpers ========

    private async Task<T?> GetWithAutoRefresh<T>(string relativeUrl)
    {
        // Only a 401 triggers a refresh, and only once. If the refresh fails or the retry also
        // fails, EnsureSuccessStatusCode throws HttpRequestException for that status. Matching is
        // case-insensitive, so a JSON key data fills a Data property, but with no naming policy,
        // keys with underscores need a matching name on the result type. A body of null yields
        // default(T).
        var response = await _http.GetAsync(relativeUrl);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            var refreshed = await TryRefreshAsync(_refreshToken);
            if (refreshed) response = await _http.GetAsync(relativeUrl);
        }
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<T>(body, opts);
    }

    private async Task<T?> PostWithAutoRefresh<T>(string relativeUrl, object payload)
    {
        // JsonContent is called again for the retry, so a fresh content is built rather than
        // resending the one already used. Otherwise the flow matches GetWithAutoRefresh.
        var response = await _http.PostAsync(relativeUrl, JsonContent(payload));
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            var refreshed = await TryRefreshAsync(_refreshToken);
            if (refreshed) response = await _http.PostAsync(relativeUrl, JsonContent(payload));
        }
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<T>(body, opts);
    }

    private async Task<T?> PutWithAutoRefresh<T>(string relativeUrl, object payload)
    {
        // PUT version of the same flow; the retry also serializes the payload anew.
        var response = await _http.PutAsync(relativeUrl, JsonContent(payload));
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            var refreshed = await TryRefreshAsync(_refreshToken);
            if (refreshed) response = await _http.PutAsync(relativeUrl, JsonContent(payload));
        }
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<T>(body, opts);
    }

    private async Task<string> PatchWithAutoRefresh(string relativeUrl, object payload)
    {
        // Returns the raw response body instead of deserializing it; the callers in this class
        // ignore the text. SendPatch builds a new request for the retry.
        var response = await SendPatch(relativeUrl, payload);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            var refreshed = await TryRefreshAsync(_refreshToken);
            if (refreshed) response = await SendPatch(relativeUrl, payload);
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Turns a transport / HTTP exception into a short Persian message (timeout vs generic).
    /// </summary>
    public static string FriendlyErrorMessage(Exception ex)
    {
        // TaskCanceledException derives from OperationCanceledException, so the first arm gives
        // the timeout text for both HttpClient's timeout and any cancellation.
        // HttpRequestException, which includes the one EnsureSuccessStatusCode throws, gets the
        // network-error prefix before its own message. Any other exception, such as the plain ones
        // from the delete methods, passes its message through unchanged.
        return ex switch
        {
            TaskCanceledException or OperationCanceledException =>
                "اتصال به سرور برقرار نشد یا بیش از حد طول کشید (Timeout) - اینترنت یا سرعت شبکه رو چک کنید.",
            HttpRequestException hre => "خطای شبکه: " + (hre.Message ?? "عدم دسترسی به سرور"),
            _ => ex.Message
        };
    }

    private Task<HttpResponseMessage> SendPatch(string relativeUrl, object payload)
    {
        // Builds a new HttpRequestMessage on every call, because HttpClient will not send the same
        // message twice. This is what lets the 401 retry simply call SendPatch again.
        var request = new HttpRequestMessage(PatchMethod, relativeUrl) { Content = JsonContent(payload) };
        return _http.SendAsync(request);
    }

    private Task<HttpResponseMessage> SendDelete(string relativeUrl)
    {
        return _http.SendAsync(new HttpRequestMessage(HttpMethod.Delete, relativeUrl));
    }

    private Task<HttpResponseMessage> SendDelete(string relativeUrl, object payload)
    {
        // DELETE with a JSON body, used to pass a password along with the delete.
        return _http.SendAsync(new HttpRequestMessage(HttpMethod.Delete, relativeUrl) { Content = JsonContent(payload) });
    }

    // ======== INVENTORY: Products & Categories ========

    public async Task<int> CreateProductAsync(string payloadJson)
    {
        // payloadJson is sent exactly as given, without re-serializing, so the caller decides its
        // shape. The new id is read from the response's id property; a 2xx body without it throws
        // KeyNotFoundException from GetProperty.
        var response = await SendRaw(HttpMethod.Post, "products", payloadJson);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendRaw(HttpMethod.Post, "products", payloadJson);
        }
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("id").GetInt32();
    }

    public async Task UpdateProductAsync(int productId, string payloadJson)
    {
        var response = await SendRaw(PatchMethod, $"products/{productId}", payloadJson);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendRaw(PatchMethod, $"products/{productId}", payloadJson);
        }
        // The 409 check comes after the retry and before EnsureSuccessStatusCode, which would
        // otherwise throw a generic HttpRequestException. ProductConflictException receives the
        // raw response body, not a parsed message.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var cb = await response.Content.ReadAsStringAsync();
            throw new ProductConflictException(cb);
        }
        response.EnsureSuccessStatusCode();
    }

    public async Task<int> CreateCategoryAsync(string name)
    {
        // The name is serialized here and then sent through SendRaw, following the same path as
        // products.
        var json = JsonSerializer.Serialize(new { name });
        var response = await SendRaw(HttpMethod.Post, "categories", json);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _refreshToken != null)
        {
            if (await TryRefreshAsync(_refreshToken))
                response = await SendRaw(HttpMethod.Post, "categories", json);
        }
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("id").GetInt32();
    }

    private Task<HttpResponseMessage> SendRaw(HttpMethod method, string relativeUrl, string json)
    {
        // Like SendPatch, this builds a new request per call so the 401 retry can resend.
        var request = new HttpRequestMessage(method, relativeUrl) { Content = RawJsonContent(json) };
        return _http.SendAsync(request);
    }

    private static StringContent RawJsonContent(string json) =>
        new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Uses default JsonSerializer options, so property names go out as declared, nulls are written
    /// and no naming policy applies. That is why the anonymous types in this class spell their
    /// snake_case names directly.
    /// </summary>
    private static StringContent JsonContent(object obj) =>
        new(JsonSerializer.Serialize(obj), Encoding.UTF8, "application/json");

    /// <summary>
    /// There are three outcomes. A top-level string message property returns its value. An absent
    /// or JSON-null message returns a fixed unknown-error text. Any other body returns a second
    /// fixed text: an empty body, non-JSON text, a non-object root or a non-string message all
    /// throw inside the try and land in the catch.
    /// </summary>
    private static string TryParseError(string json)
    {
        try
        {
            var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("message", out var msg) ? msg.GetString() ?? "خطای ناشناخته" : "خطای ناشناخته";
        }
        catch { return "خطای ناشناخته در پاسخ سرور"; }
    }
}
