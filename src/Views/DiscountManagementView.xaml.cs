/*
 * Lets the user choose products, either by ticking rows in a name-filtered grid or by ticking
 * whole categories, and then sets or clears a discount on every product that choice resolves to.
 * Reload pulls products and categories from App.Db and wraps each one in a ProductSelectItem or
 * CategorySelectItem, whose IsSelected raises PropertyChanged so the bound checkboxes and the
 * wrappers stay in step. Apply_Click and RemoveSelected_Click both turn the current selection into
 * products through ResolveTargetProducts and pass each one to DiscountBulkService.ApplyDiscount.
 * After that they request a background sync and call Reload, which rebuilds the wrappers and so
 * clears every tick.
 */
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalnoLor.Native.Views
{
    /// <summary>آیتمِ داخلیِ لیستِ محصولات — علتِ وجودش فقط ردیابیِ تیکِ هر محصوله.</summary>
    public class ProductSelectItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the tick state; the setter raises PropertyChanged on every assignment, including
        /// when the value does not change.
        /// </summary>
        private bool _isSelected;

        /// <summary>
        /// Declared non-null with null!; Reload always assigns it in the object initializer when it
        /// creates the wrapper.
        /// </summary>
        public Product Product { get; set; } = null!;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>آیتمِ داخلیِ لیستِ دسته‌بندی‌ها.</summary>
    public class CategorySelectItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public Category Category { get; set; } = null!;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>
        /// Reads through Category, so it depends on Category having been assigned, as Reload does.
        /// </summary>
        public string Name => Category.Name;

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>مدیریتِ تخفیفِ گروهی — رابطِ کاربریِ نسخه‌ی ویندوزی.</summary>
    public partial class DiscountManagementView : UserControl
    {
        /// <summary>
        /// _allProducts feeds category mode, while _productItems carries the product ticks. Both
        /// are replaced on each Reload.
        /// </summary>
        private List<Product> _allProducts = new();
        private List<ProductSelectItem> _productItems = new();
        private List<CategorySelectItem> _categoryItems = new();

        public DiscountManagementView()
        {
            InitializeComponent();
            // Loading happens on Loaded, not in the constructor. Each time Loaded fires, the lists
            // are rebuilt and all selections are cleared.
            Loaded += (_, _) => Reload();
        }

        public void Reload()
        {
            _allProducts = App.Db.GetProducts(false);
            _productItems = _allProducts.Select(p => new ProductSelectItem { Product = p }).ToList();
            _categoryItems = App.Db.GetCategories().Select(c => new CategorySelectItem { Category = c }).ToList();

            // Binds the grid through the filter so that any search text already typed is applied
            // to the freshly loaded items.
            ApplyProductFilter();
            CategoriesList.ItemsSource = _categoryItems;
        }

        // ---------- مدیریتِ نمایشِ بخشِ «محصولات» در برابرِ «دسته‌بندی‌ها» ----------

        private void TargetMode_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can run while the XAML is still loading, before both radio fields are
            // assigned, so it does nothing until both exist.
            if (ByProductsRadio == null || ByCategoriesRadio == null) return;
            var byProducts = ByProductsRadio.IsChecked == true;
            ProductsGrid.Visibility = byProducts ? Visibility.Visible : Visibility.Collapsed;
            SearchBox.Visibility = byProducts ? Visibility.Visible : Visibility.Collapsed;
            CategoriesList.Visibility = byProducts ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ApplyProductFilter()
        {
            // Text that is blank or only whitespace binds the full list itself. Any other text
            // binds a filtered copy that holds the same wrapper objects, so ticks survive changes
            // to the search. The match uses case-sensitive string.Contains.
            var q = SearchBox.Text?.Trim() ?? "";
            ProductsGrid.ItemsSource = string.IsNullOrEmpty(q)
                ? _productItems
                : _productItems.Where(i => i.Product.Name.Contains(q)).ToList();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyProductFilter();

        /// <summary>فهرستِ همه‌ی محصولاتی که تخفیف باید روشون اعمال/حذف بشه — بسته به حالتِ انتخاب‌شده توی دو رادیوی بالا.</summary>
        private List<Product> ResolveTargetProducts()
        {
            // Reads _productItems rather than the grid's items, so ticked products hidden by the
            // current search are still included.
            if (ByProductsRadio.IsChecked == true)
                return _productItems.Where(i => i.IsSelected).Select(i => i.Product).ToList();

            // Category mode ignores product ticks. Products with no CategoryId never match, and
            // when no category is ticked the result is an empty list.
            var selectedCategoryIds = _categoryItems.Where(c => c.IsSelected).Select(c => c.Category.Id).ToHashSet();
            if (selectedCategoryIds.Count == 0) return new();
            return _allProducts.Where(p => p.CategoryId.HasValue && selectedCategoryIds.Contains(p.CategoryId.Value)).ToList();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var targets = ResolveTargetProducts();
            if (targets.Count == 0)
            {
                ShowStatus("اول باید حداقل یه محصول یا دسته‌بندی انتخاب کنی.", false);
                return;
            }

            // The value is parsed with the current culture; zero, negative and unparseable input
            // all stop here.
            if (!decimal.TryParse(ValueBox.Text.Trim(), out var value) || value <= 0)
            {
                ShowStatus("مقدارِ تخفیف رو درست وارد کن.", false);
                return;
            }

            // Any state other than the percent radio being checked counts as a fixed discount. A
            // percent value of exactly 100 passes, because only values above 100 are rejected.
            var discountType = PercentRadio.IsChecked == true ? "percent" : "fixed";
            if (discountType == "percent" && value > 100)
            {
                ShowStatus("تخفیفِ درصدی نمی‌تونه بیشتر از ۱۰۰ باشه.", false);
                return;
            }

            // The confirmation shows a percent value with a percent sign and a fixed value with
            // thousands grouping, so 15000 is shown as 15,000.
            var ok = MessageBox.Show(
                $"تخفیفِ {(discountType == "percent" ? value + "٪" : value.ToString("#,0") + " تومان")} روی {targets.Count} محصول اعمال بشه؟",
                "اعمال تخفیف", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (!ok) return;

            foreach (var p in targets)
                DiscountBulkService.ApplyDiscount(p, discountType, value);

            // The sync is requested once, after all writes are done. Reload then reads the new
            // values back from App.Db.
            App.Sync.RequestBackgroundSync();
            ShowStatus($"تخفیف روی {targets.Count} محصول اعمال شد.", true);
            Reload();
        }

        private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            var targets = ResolveTargetProducts();
            if (targets.Count == 0)
            {
                ShowStatus("اول باید حداقل یه محصول یا دسته‌بندی انتخاب کنی.", false);
                return;
            }

            var ok = MessageBox.Show($"تخفیفِ {targets.Count} محصولِ انتخاب‌شده لغو بشه؟",
                "لغو تخفیف", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            if (!ok) return;

            // Removal reuses ApplyDiscount with the type "none" and a value of 0.
            // DiscountedProductsView uses that same "none" type to leave a product out.
            foreach (var p in targets)
                DiscountBulkService.ApplyDiscount(p, "none", 0);

            App.Sync.RequestBackgroundSync();
            ShowStatus($"تخفیفِ {targets.Count} محصول لغو شد.", true);
            Reload();
        }

        private void ShowStatus(string text, bool success)
        {
            StatusText.Text = text;
            // Green means success and OrangeRed means a validation message; the text stays until
            // the next call replaces it.
            StatusText.Foreground = success ? Brushes.Green : Brushes.OrangeRed;
        }
    }
}
