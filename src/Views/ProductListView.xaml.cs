/*
 * Shows active products from App.Db in a grid, narrowed by a case-sensitive substring match of the
 * trimmed search text against each name. _all keeps the unfiltered list, and each filter pass
 * works on it without querying again. Adding or double-clicking opens ProductEditWindow modally,
 * and the list is refetched only when that dialog returns true.
 */
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace CalnoLor.Native.Views
{
    public partial class ProductListView : UserControl
    {
        private List<Product> _all = new List<Product>();

        public ProductListView()
        {
            InitializeComponent();
            Reload();
        }

        private void Reload()
        {
            _all = App.Db.GetProducts(activeOnly: true);
            // The current search text is reapplied so a reload after an edit keeps the user's
            // filter.
            Grid.ItemsSource = (SearchBox.Text?.Trim() is { Length: > 0 } q)
                ? _all.Where(p => p.Name.Contains(q)).ToList()
                : _all;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var q = SearchBox.Text?.Trim() ?? "";
            // Empty or whitespace-only text shows the full cached list.
            Grid.ItemsSource = string.IsNullOrEmpty(q) ? _all : _all.Where(p => p.Name.Contains(q)).ToList();
        }

        private void AddProduct_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Built with null instead of an existing Product, unlike the double-click path.
            var w = new ProductEditWindow(null)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            if (w.ShowDialog() == true) Reload();
        }

        private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click with no Product row selected does nothing.
            if (Grid.SelectedItem is not Product p) return;

            var w = new ProductEditWindow(p)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            if (w.ShowDialog() == true) Reload();
        }
    }
}
