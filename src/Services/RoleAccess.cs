using System;
using System.Collections.Generic;

namespace CalnoLor.Native.Services
{
    /// <summary>
    /// کنترل دسترسی بر اساس نقش کاربر فعال.
    /// سیستم در ابتدا برای استفاده مدیر طراحی شده و دسترسی کامل تا آن زمان فعال است.
    /// </summary>
    public static class RoleAccess
    {
        /// <summary>
        /// Starts as Manager, so every tab is open until some other role is set.
        /// </summary>
        public static UserRole CurrentRole { get; set; } = UserRole.Manager;

        public static bool IsManager => CurrentRole == UserRole.Manager;
        public static bool IsCashier => CurrentRole == UserRole.Cashier;
        public static bool IsHeadCourier => CurrentRole == UserRole.HeadCourier;

        /// <summary>
        /// Tab keys are compared with exact, case-sensitive matching.
        /// </summary>
        private static readonly HashSet<string> CashierAllowed = new HashSet<string>
        {
            "pos", "reports", "delivery-reports", "customers", "products", "settings", "courier-radar"
        };

        private static readonly HashSet<string> HeadCourierAllowed = new HashSet<string>
        {
            "delivery-reports", "settings", "courier-radar", "accounting"
        };

        /// <summary>آیا این تب برای نقش فعلی قفل است؟</summary>
        public static bool IsTabLocked(string tabKey) => CurrentRole switch
        {
            UserRole.Cashier => !CashierAllowed.Contains(tabKey),
            UserRole.HeadCourier => !HeadCourierAllowed.Contains(tabKey),
            _ => false,
        };

        /// <summary>صفحه آغازین مخصوص این نقش؛ در صورت نداشتن، null.</summary>
        public static string DefaultTabOverride => CurrentRole switch
        {
            UserRole.Cashier => "pos",
            UserRole.HeadCourier => "delivery-reports",
            _ => null,
        };

        /// <summary>
        /// Roles without a label show their enum name.
        /// </summary>
        public static string Label(UserRole role) => role switch
        {
            UserRole.Manager => "مدیر",
            UserRole.Cashier => "صندوقدار",
            UserRole.HeadCourier => "سرپیک",
            _ => role.ToString(),
        };
    }
}
