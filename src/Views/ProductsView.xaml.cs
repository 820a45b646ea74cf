/*
 * Hosts the product tabs and reloads the discounted or discount-management tab each time the tab
 * control itself switches to it, so those tabs show current data.
 */
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using System.Windows.Controls;

namespace CalnoLor.Native.Views
{
    public partial class ProductsView : UserControl
    {
        public ProductsView()
        {
            InitializeComponent();
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selectors inside the tabs (grids, lists) bubble their SelectionChanged up to here.
            if (e.OriginalSource != Tabs || Tabs.SelectedItem is not TabItem tab) return;
            // Other tabs are not reloaded on selection.
            if (tab.Content == DiscountedTab) DiscountedTab.Reload();
            else if (tab.Content == DiscountManagementTab) DiscountManagementTab.Reload();
        }
    }
}
