/*
 * Hosts four supplier tabs: invoice registration, the supplier list, the invoice list and reports.
 * Each tab's view is built through SafeViewLoader.Create when this view is constructed, not when
 * its tab is opened.
 */
using System.Windows.Controls;
using CalnoLor.Native.Views.Accounting;

namespace CalnoLor.Native.Views;

public partial class SuppliersView : UserControl
{
    public SuppliersView()
    {
        InitializeComponent();
        RegisterTab.Content     = SafeViewLoader.Create<InvoiceRegistrationView>();
        SuppliersListTab.Content= SafeViewLoader.Create<SuppliersListView>();
        InvoicesTab.Content     = SafeViewLoader.Create<InvoicesListView>();
        ReportsTab.Content      = SafeViewLoader.Create<SupplierReportsView>();
    }
}
