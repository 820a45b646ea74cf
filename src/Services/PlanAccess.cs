/*
 * Decides which tabs the current plan opens, reading plan_mode from the saved settings on every
 * access. The mode is trimmed and lower-cased. Premium opens every tab, while pro and free each
 * lock a fixed set. Any other value, including empty, is treated like free.
 */
using System.Collections.Generic;

namespace CalnoLor.Native.Services;

/// <summary>
/// قفل تب‌ها بر اساس plan_mode:
///  premium همه تب‌ها باز.
///  pro     گزارش‌ها، مشتری‌ها، محصولات و تنظیمات باز؛ بقیه قفل.
///  free    محصولات و تنظیمات باز؛ بقیه قفل.
/// تب پیش‌فرض هر پلن هیچ‌وقت قفل نیست.
/// </summary>
public static class PlanAccess
{
    public const string TabPos = "pos";
    public const string TabReports = "reports";
    public const string TabDeliveryReports = "delivery-reports";
    public const string TabCustomers = "customers";
    public const string TabProducts = "products";
    public const string TabCouriers = "couriers";
    public const string TabAccounting = "accounting";
    public const string TabSettings = "settings";
    public const string TabCourierRadar = "courier-radar";

    public const string LockedFeatureMessage = "شما مجاز به استفاده از این قابلیت نیستید، لطفا با پشتیبانی منوسافت تماس بگیرید.";

    private static readonly HashSet<string> ProLocked = new()
    {
        TabPos, TabDeliveryReports, TabCouriers, TabAccounting, TabCourierRadar
    };

    private static readonly HashSet<string> FreeLocked = new()
    {
        TabPos, TabReports, TabDeliveryReports, TabCustomers, TabCouriers, TabAccounting, TabCourierRadar
    };

    /// <summary>
    /// Each read calls LoadSettings. A single IsTabLocked call reads PlanMode up to three times:
    /// through IsPremium, DefaultTab and the switch.
    /// </summary>
    public static string PlanMode => (App.Db.LoadSettings().PlanMode ?? "").Trim().ToLowerInvariant();
    public static bool IsPremium => PlanMode == "premium";
    public static bool IsPro => PlanMode == "pro";
    public static bool IsFree => PlanMode == "free";

    public static string DefaultTab => PlanMode switch
    {
        "premium" => TabPos,
        "pro" => TabReports,
        "free" => TabProducts,
        _ => TabProducts
    };

    public static bool IsTabLocked(string tabKey)
    {
        if (IsPremium) return false;
        // The default tab is checked before the lock sets, so it stays open even if it is later
        // added to its plan's set.
        if (tabKey == DefaultTab) return false;
        return PlanMode switch
        {
            "pro" => ProLocked.Contains(tabKey),
            "free" => FreeLocked.Contains(tabKey),
            _ => FreeLocked.Contains(tabKey)
        };
    }

    /// <summary>
    /// With the current sets, pos is open only on premium, so only premium may edit invoices.
    /// </summary>
    public static bool CanEditInvoice => !IsTabLocked(TabPos);
    /// <summary>
    /// Only pro blocks location editing. Free, premium and unknown modes allow it.
    /// </summary>
    public static bool CanEditLocation => !IsPro;
}
