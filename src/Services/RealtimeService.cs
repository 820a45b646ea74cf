using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalnoLor.Native.Services;

/// <summary>
/// مدیریت کانال وب سوکت اختصاصی «سِوْدا» (سالن) با تأیید دو طرفه:
/// سفارش‌های در انتظار از این کانال اعلام می‌شوند و تأیید سفارش (salon_order_approved)
/// از همین کانال ارسال و دریافت می‌شود.
/// </summary>
public class RealtimeService
{
    private WsChannel? _sevda;
    /// <summary>
    /// Both "cancelled" and "canceled" are listed so either spelling from the server is recognised.
    /// </summary>
    private static readonly HashSet<string> KnownOrderStatuses = new(["pending", "open", "preparing", "ready", "assigned", "picked_up", "on_the_way", "out_for_delivery", "delivered", "cancelled", "canceled", "returned", "closed"]);

    public WsConnectionState SevdaStatus { get; private set; } = WsConnectionState.Disconnected;

    public event Action? StatusChanged;

    /// <summary>هر پیامی از کانال سالن → به‌روزرسانی لیست حسابداری و پیک.</summary>
    public event Action? OrderDataChanged;

    /// <summary>اعلان سفارش جدید از کانال سالن (salon_status: pending).</summary>
    public event Action<JsonElement>? NewOrderNotification;

    /// <summary>سرور سالن، سفارش را تأیید کرد — فقط پس از این مجاز به تغییر وضعیت پیک است.</summary>
    public event Action<int>? SalonOrderConfirmed;

    /// <summary>سفارش تحویل شد (شماره فاکتور، نام پیک).</summary>
    public event Action<string, string>? OrderDelivered;

    /// <summary>وضعیت سفارش در سرور تغییر کرده (شناسه، شماره فاکتور، وضعیت).</summary>
    public event Action<int?, string, string>? OrderStatusChanged;

    public void Start(int siteId)
    {
        // Stop runs first, so calling Start again for another site never leaves two sockets open.
        Stop();

        // The URL factory captures siteId, so reconnects always reuse the same site.
        _sevda = new WsChannel("سِوْدا", () => $"wss://realtime.example/sevda/?site_id={siteId}");
        // The status handler runs on the channel's background thread, so UI subscribers must
        // marshal to the UI thread.
        _sevda.StatusChanged += s => { SevdaStatus = s; StatusChanged?.Invoke(); };
        _sevda.MessageReceived += HandleSalonMessage;
        _sevda.Start();
    }

    public void Stop()
    {
        _sevda?.Dispose();
        _sevda = null;
        SevdaStatus = WsConnectionState.Disconnected;
    }

    /// <summary>تأیید سفارش به سرور سالن از طریق سِوْدا — سرور با status: confirmed به همه پاسخ می‌دهد.</summary>
    public Task<bool> BroadcastSalonConfirmedAsync(int orderId)
    {
        // This returns false when the channel is stopped or not connected, so the caller must not
        // assume the confirm was sent.
        return _sevda?.SendAsync(new
        {
            type = "salon_order_approved",
            status = "confirmed",
            id = orderId
        }) ?? Task.FromResult(false);
    }

    private void HandleSalonMessage(JsonElement data)
    {
        // This fires for every message before parsing, even ones that fail or are not recognised.
        OrderDataChanged?.Invoke();

        try
        {
            string? type = data.TryGetProperty("type", out var tp) ? tp.GetString() : null;

            // The checks run in order and the first match wins: new order, then salon_status, then
            // approval, then generic status.
            if (type == "new_delivery_order" && data.TryGetProperty("order", out var orderEl))
            {
                NewOrderNotification?.Invoke(orderEl);
                return;
            }

            if (data.TryGetProperty("salon_status", out var salon))
            {
                string? s = salon.GetString();
                if (s == "pending")
                {
                    NewOrderNotification?.Invoke(data);
                    return;
                }

                if (s == "confirmed")
                {
                    // The id is read from "id" first and then "order_id".
                    int? id = TryGetInt(data, "id", "order_id");
                    if (id.HasValue) SalonOrderConfirmed?.Invoke(id.Value);
                    return;
                }
            }

            if (type == "salon_order_approved")
            {
                int? id = TryGetInt(data, "id", "order_id");
                if (id.HasValue) SalonOrderConfirmed?.Invoke(id.Value);
                return;
            }

            if (data.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String)
            {
                string s = st.GetString() ?? "";
                string invoice = data.TryGetProperty("invoice_number", out var inv) && inv.ValueKind == JsonValueKind.String ? inv.GetString() ?? "" : "";
                string courierName = data.TryGetProperty("courier_name", out var cn) && cn.ValueKind == JsonValueKind.String ? cn.GetString() ?? "" : "";
                int? id = TryGetInt(data, "id", "order_id");
                // An unknown status or a message with neither id nor invoice is dropped, so
                // subscribers always get a way to find the order.
                if (KnownOrderStatuses.Contains(s.Trim().ToLowerInvariant()) && (id.HasValue || invoice.Length > 0))
                {
                    OrderStatusChanged?.Invoke(id, invoice, s);
                }

                // The delivery event needs the explicit type, so a plain status of "delivered"
                // only raises OrderStatusChanged.
                if (type == "order_status_changed" && s == "delivered")
                {
                    OrderDelivered?.Invoke(invoice, courierName);
                }
            }
        }
        catch
        {
            // پیام‌های از-فرمت بک‌اند هرگز نباید نخ دریافت را بشکنند.
        }
    }

    private static int? TryGetInt(JsonElement obj, params string[] names)
    {
        foreach (string n in names)
        {
            if (obj.TryGetProperty(n, out var p))
            {
                // The id is accepted as a JSON number or a numeric string, such as 42 or "42".
                if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int i))
                {
                    return i;
                }

                if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out int s))
                {
                    return s;
                }
            }
        }

        return null;
    }
}
