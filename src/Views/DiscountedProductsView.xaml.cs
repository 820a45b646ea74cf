/*
 * Shows the products whose DiscountType is not "none" and lets the user search them, edit one by
 * double-clicking, cancel one row's discount, or cancel all of them. Reload queries App.Db and
 * rebinds through ApplyFilter. Every action that changes data ends with a sync request and a
 * Reload, except editing, which reloads only when the dialog confirms.
 */
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalnoLor.Native.Views
{
    /// <summary>نمای محصولاتِ دارای تخفیف + امکان لغو گروهی.</summary>
    public partial class DiscountedProductsView : UserControl
    {
        private List<Product> _discounted = new();

        public DiscountedProductsView()
        {
            InitializeComponent();
            Loaded += (_, _) => Reload();
        }

        public void Reload()
        {
            _discounted = App.Db.GetProducts(false)
                .Where(p => p.DiscountType != "none")
                .ToList();
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var q = SearchBox.Text?.Trim() ?? "";
            // Whitespace-only search text binds the whole cached list. Any other text binds a
            // case-sensitive Contains match on the product name.
            Grid.ItemsSource = string.IsNullOrEmpty(q)
                ? _discounted
                : _discounted.Where(p => p.Name.Contains(q)).ToList();
            // The count is the total number of discounted products, not the number of matching
            // rows. For example, with 12 discounted and 3 matching the search, the grid shows 3
            // rows and the text says 12.
            CountText.Text = $"{_discounted.Count} محصول دارای تخفیف";
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no Product selected, such as on an empty area, does nothing.
            if (Grid.SelectedItem is not Product p) return;
            var win = new ProductEditWindow(p) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true) Reload();
        }

        /// <summary>لغوِ تخفیفِ یک محصولِ خاص (از طریقِ دکمه‌ی داخلِ هر ردیف).</summary>
        private void CancelOne_Click(object sender, RoutedEventArgs e)
        {
            // The row's button takes its DataContext from that row, which is the Product bound to
            // it.
            if (sender is not FrameworkElement fe || fe.DataContext is not Product p) return;
            // A single cancel goes through CancelDiscount by Id, while cancelling all goes through
            // ApplyDiscount with "none".
            DiscountBulkService.CancelDiscount(p.Id);
            App.Sync.RequestBackgroundSync();
            Reload();
        }

        private void CancelAllDiscounts_Click(object sender, RoutedEventArgs e)
        {
            if (_discounted.Count == 0) return;
            var ok = MessageBox.Show($"تخفیفِ همه‌ی {_discounted.Count} محصول لغو بشه؟",
                "لغو تخفیف همه", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            if (!ok) return;

            // Walks the whole cached list, including rows hidden by the search. The list is
            // replaced only by the Reload that runs after the loop.
            foreach (var p in _discounted)
                DiscountBulkService.ApplyDiscount(p, "none", 0);
            App.Sync.RequestBackgroundSync();
            Reload();
        }
    }
}
