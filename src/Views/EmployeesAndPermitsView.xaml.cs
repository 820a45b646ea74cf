/*
 * Builds three tabs: employees, couriers and access grants, each filled with a view created
 * through SafeViewLoader.Create.
 */
using CalnoLor.Native.Views.Accounting;
using System.Windows.Controls;

namespace CalnoLor.Native.Views
{
    /// <summary>تجمیع کارمندان، پیک‌ها و مجوزهای دسترسی در یک جا.</summary>
    public partial class EmployeesAndPermitsView : UserControl
    {
        public EmployeesAndPermitsView()
        {
            InitializeComponent();
            EmployeesTab.Content = SafeViewLoader.Create<EmployeesListView>();
            CouriersTab.Content = SafeViewLoader.Create<AccountingCouriersView>();
            AccessGrantsTab.Content = SafeViewLoader.Create<AccessGrantsListView>();
        }
    }
}
