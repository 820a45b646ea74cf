using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Services;
using CalnoLor.Native.Views.Accounting;

namespace CalnoLor.Native.Views
{
    public partial class AccountingView : UserControl
    {
        // Cache each sub-screen's instance and reattach it via the inner ContentControl, instead of
        // rebuilding it (and re-fetching its API data) from scratch every time the user switches
        // between Personnel / Suppliers / Income-Expense screens. Keyed by the sub-view's Type.
        private readonly Dictionary<Type, UIElement> _cache = new Dictionary<Type, UIElement>();

        public AccountingView()
        {
            InitializeComponent();
            // Runs before the first ShowView so the hidden items are already collapsed when the
            // shell appears.
            ApplyRoleRestrictions();
            // A head courier lands on the couriers screen because the employees list item is
            // hidden for that role.
            if (RoleAccess.IsHeadCourier)
                ShowView<AccountingCouriersView>();
            else
                ShowView<EmployeesListView>();
        }

        // Hides the menu items a head courier (پیک سرکار) shouldn't see.
        private void ApplyRoleRestrictions()
        {
            // Other roles keep the full menu; only the head-courier flag changes anything here.
            if (!RoleAccess.IsHeadCourier) return;
            EmployeesMenuItem.Visibility = Visibility.Collapsed;
            PersonnelSeparator.Visibility = Visibility.Collapsed;
            AdvanceMenuItem.Visibility = Visibility.Collapsed;
            EmployeeReportMenuItem.Visibility = Visibility.Collapsed;
            SuppliersMenu.Visibility = Visibility.Collapsed;
            // Collapsed items also lose their click handlers in practice, so these views stay
            // reachable only through the items left visible.
            IncomeExpenseMenu.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// One instance per view type for the lifetime of this shell, so a sub-view keeps its state
        /// between visits and is never rebuilt.
        /// </summary>
        private void ShowView<T>() where T : UserControl, new()
        {
            // SafeViewLoader.Create turns a sub-view that fails at construction time into a
            // placeholder instead of taking down this whole shell view.
            if (!_cache.TryGetValue(typeof(T), out var view))
            {
                view = SafeViewLoader.Create<T>();
                // A placeholder returned for a failed view is cached too, so that view is not
                // retried until the shell is recreated.
                _cache[typeof(T)] = view;
            }
            AccountingContent.Content = view;
        }

        private void EmployeesList_Click(object sender, RoutedEventArgs e) => ShowView<EmployeesListView>();
        private void AccountingCouriers_Click(object sender, RoutedEventArgs e) => ShowView<AccountingCouriersView>();
        /// <summary>
        /// Access grants stay visible to a head courier, whose edit window then limits grants to
        /// couriers.
        /// </summary>
        private void AccessGrants_Click(object sender, RoutedEventArgs e) => ShowView<AccessGrantsListView>();
        private void Advance_Click(object sender, RoutedEventArgs e) => ShowView<AdvanceRegistrationView>();
        private void EmployeeReport_Click(object sender, RoutedEventArgs e) => ShowView<EmployeeReportView>();
        private void SupplierInvoiceRegister_Click(object sender, RoutedEventArgs e) => ShowView<InvoiceRegistrationView>();
        private void SuppliersList_Click(object sender, RoutedEventArgs e) => ShowView<SuppliersListView>();
        private void SupplierInvoices_Click(object sender, RoutedEventArgs e) => ShowView<InvoicesListView>();
        private void SupplierReports_Click(object sender, RoutedEventArgs e) => ShowView<SupplierReportsView>();
        private void IncomeExpense_Click(object sender, RoutedEventArgs e) => ShowView<IncomeExpenseReportView>();
    }
}
