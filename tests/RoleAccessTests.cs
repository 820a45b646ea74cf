/*
 * Sets RoleAccess.CurrentRole to each role in turn, and checks which tabs stay unlocked and which
 * tab the main window starts on. The role is static, so it is set back to Manager afterwards.
 */
using System.Linq;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class RoleAccessTests
{
    private static readonly string[] AllTabs =
    {
        PlanAccess.TabPos, PlanAccess.TabReports, PlanAccess.TabDeliveryReports, PlanAccess.TabCustomers,
        PlanAccess.TabProducts, PlanAccess.TabCouriers, PlanAccess.TabAccounting, PlanAccess.TabSettings,
        PlanAccess.TabCourierRadar
    };

    // The main window hides the tabs the role locks and starts on the role's own tab when it has one.
    [Fact]
    public void EachRoleOpensItsTabsAndStartsOnItsOwn()
    {
        // The open lists follow AllTabs order because the check filters AllTabs. A null first tab
        // means the role has no override.
        var cases = new (UserRole Role, string[] Open, string? First)[]
        {
            (UserRole.Manager, AllTabs, null),
            (UserRole.Cashier, new[] { "pos", "reports", "delivery-reports", "customers", "products", "settings", "courier-radar" }, "pos"),
            (UserRole.HeadCourier, new[] { "delivery-reports", "accounting", "settings", "courier-radar" }, "delivery-reports"),
        };
        try
        {
            foreach (var (role, open, first) in cases)
            {
                RoleAccess.CurrentRole = role;
                Assert.Equal(open, AllTabs.Where(k => !RoleAccess.IsTabLocked(k)));
                Assert.Equal(first, RoleAccess.DefaultTabOverride);
            }
        }
        finally
        {
            // Manager unlocks every tab, so restoring it keeps later tests from running under a
            // narrower role.
            RoleAccess.CurrentRole = UserRole.Manager;
        }
    }
}
