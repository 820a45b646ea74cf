/*
 * Runs a point-of-sale order screen. It lists active products as buttons, filtered by category and
 * by normalized search words, and builds a cart of order items. For takeaway and delivery orders
 * it looks up or creates the customer, and it keeps the on-screen totals current. Every change to
 * the cart, discount, fare, payment choice or balance checkboxes leads to RecomputeTotals, which
 * uses CalculateTotals, the same computation that checkout copies onto the saved order. Checkout
 * either inserts a new order and pushes it for sync, or updates the order passed in for editing.
 * It then prints the chosen receipts and either resets the form or navigates to reports. State
 * shared across handlers lives in private fields: the cart, the linked customer id, that
 * customer's balances and addresses, and the order being edited.
 */
using CalnoLor.Native.Models;
using CalnoLor.Native.Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace CalnoLor.Native.Views
{
    public partial class PosView : UserControl
    {
        /// <summary>
        /// Matches the whole trimmed text only, in one of three forms: 09 followed by nine digits
        /// (11 digits, e.g. 09123456789), 0 then a digit 1-8 followed by 7 to 9 more digits (e.g.
        /// 02112345678), or 7 or 8 digits not starting with 0. DoPhoneLookupAsync and CheckoutCore
        /// both use it, so a number accepted for lookup is also accepted at checkout.
        /// </summary>
        private static readonly Regex MobileOrLandlineRegex = new(@"^(09\d{9}|0[1-8]\d{7,9}|[1-9]\d{6,7})$");
        /// <summary>
        /// The constructor hooks CollectionChanged so that each item added gets its PropertyChanged
        /// wired to Cart_ItemChanged. The list is bound to CartList, so quantity edits in the grid
        /// flow back into these same objects.
        /// </summary>
        private readonly ObservableCollection<OrderItem> _cart = new();
        /// <summary>
        /// Refilled from the database on every Loaded event. ApplyProductFilter and RenderProducts
        /// always work from this cached list rather than querying again.
        /// </summary>
        private List<Product> _allProducts = new();
        /// <summary>
        /// When true, products whose DiscountType is not "none" are shown and added at FinalPrice
        /// instead of Price. All other products stay at their regular price either way.
        /// </summary>
        private bool _discountModeActive;
        /// <summary>
        /// The number most recently sent to DoPhoneLookupAsync. CustomerMobileBox_LostFocus
        /// compares against it to skip repeat lookups. It is reset to an empty string when the
        /// customer is changed or the form is reset.
        /// </summary>
        private string? _lastLookedUpMobile = "";
        /// <summary>
        /// Set from the Tag of the checked radio button, and compared as a literal string
        /// throughout. Every place that reads a saved or configured type maps unknown values to
        /// "dine-in".
        /// </summary>
        private string _orderType = "dine-in"; // "dine-in" | "takeaway" | "delivery"
        /// <summary>
        /// The number whose lookup found no customer. CreateCustomerButton_Click opens the customer
        /// dialog with it, so it must be set before that button is shown.
        /// </summary>
        private string? _pendingNewCustomerNumber = "";
        /// <summary>
        /// The id of the linked customer, or null when there is none. A "credit" payment cannot be
        /// checked out while it is null, and CheckoutCore saves null for dine-in orders whatever
        /// this holds.
        /// </summary>
        private int? _selectedCustomerId;
        /// <summary>
        /// Balance loaded for the linked customer, first from the local row and then from the
        /// server. CalculateTotals reads it only for new orders; for an edited order it stays zero.
        /// </summary>
        private decimal _customerCreditBalance;
        private decimal _customerDebt;
        /// <summary>
        /// The saved addresses fetched for the linked customer. They feed the address popup and
        /// FindSavedAddress, which supplies delivery coordinates at checkout.
        /// </summary>
        private List<CustomerAddress> _customerAddresses = new();
        /// <summary>
        /// Set while code writes into the customer boxes, so that their TextChanged handlers do not
        /// start autocomplete searches for text the user did not type.
        /// </summary>
        private bool _suppressCustomerSearch;
        /// <summary>
        /// One timer is shared by the mobile, sub-code and name boxes. Every keystroke stops the
        /// pending one, so only the last change within 250 ms runs a query.
        /// </summary>
        private DispatcherTimer? _searchDebounceTimer;
        /// <summary>
        /// Non-null puts the view in edit mode. Totals then use this order's saved tax rate and
        /// credit/debt snapshots, customer lookups skip the balance and address reloads, and
        /// checkout updates this object instead of creating a new one.
        /// </summary>
        private Order? _editingOrder;
        private string? _selectedCategory; // null = "همه"
        /// <summary>
        /// Re-entry guard for Cart_ItemChanged. It stops the Total assignment made there from being
        /// handled again as a fresh change.
        /// </summary>
        private bool _updatingCartItem;
        /// <summary>
        /// Set once a customer is matched and cleared only by ChangeCustomer_Click or the form
        /// reset. While set, autocomplete popups stay closed and leaving the mobile box runs no
        /// lookup.
        /// </summary>
        private bool _customerSearchLocked;
        /// <summary>
        /// Percentage read from settings, e.g. 9 for 9%. EffectiveTaxRate uses it only for new
        /// orders.
        /// </summary>
        private decimal _taxRate;
        /// <summary>
        /// True for the whole of a checkout. Checkout ignores further clicks until it is cleared in
        /// the finally block.
        /// </summary>
        private bool _checkoutInProgress;

        /// <summary>
        /// Construction order matters. The cart handler is attached before any item can be added,
        /// the default order type is applied only for a new order, the combos get their indexes
        /// before totals are first computed, and LoadForEditing runs last so the saved order
        /// overrides every default.
        /// </summary>
        public PosView(Order? editingOrder = null)
        {
            InitializeComponent();
            // Attached before LoadForEditing fills the cart, so the restored items also get their
            // PropertyChanged wired to Cart_ItemChanged.
            _cart.CollectionChanged += Cart_CollectionChanged;
            CartList.ItemsSource = _cart;

            // The chips bind straight to the shared collection, so chips appear and disappear
            // without further code here. Only the bar's visibility needs the handler below.
            CallerIdChipsList.ItemsSource = CallerIdStore.Unseen;
            // The view is kept and shown again, so each showing re-reads the products (a change in the
            // products tab or from a sync) and re-attaches the caller-ID handler. The shared caller-ID
            // collection lives longer than this view, so the handler is removed on Unload to avoid
            // keeping the view alive; removing it first on Loaded keeps it from being attached twice.
            Loaded += (_, _) =>
            {
                LoadProducts();
                CallerIdStore.Unseen.CollectionChanged -= CallerIdRecent_Changed;
                CallerIdStore.Unseen.CollectionChanged += CallerIdRecent_Changed;
                // Catches caller-ID entries that arrived while the view was unloaded and the
                // handler was detached.
                UpdateCallerIdBarVisibility();
            };
            Unloaded += (_, _) => CallerIdStore.Unseen.CollectionChanged -= CallerIdRecent_Changed;

            // Only three values are recognised; any other or missing setting starts the form as
            // dine-in.
            if (editingOrder == null)
                _orderType = App.PrintSettings.Load().DefaultOrderType switch
                {
                    "takeaway" => "takeaway",
                    "delivery" => "delivery",
                    _ => "dine-in"
                };

            SetOrderTypeChecked(_orderType);
            UpdateOrderTypeFields();

            // Index 0 is the same choice LoadForEditing selects for any discount type other than
            // percent or fixed, so a new order starts without a discount.
            DiscountTypeCombo.SelectedIndex = 0;
            PaymentMethodCombo.SelectedIndex = 0; // نامشخص - بستانکاری/بدهی جدا از روش پرداخت چک می‌شن
            ReloadTaxRate();
            // Reload the rate if Settings was saved while this view was open.
            IsVisibleChanged += (_, e) =>
            {
                // For an edited order, EffectiveTaxRate ignores _taxRate. The reload then changes
                // nothing shown for that order, and RecomputeTotals only redraws.
                if (e.NewValue is true) { ReloadTaxRate(); RecomputeTotals(); }
            };
            RecomputeTotals();

            if (editingOrder != null)
                LoadForEditing(editingOrder);
        }

        /// <summary>
        /// Rebuilds the form from a saved order: type, items, text fields, discount, payment method
        /// and the credit/debt amounts recorded when it was placed. Live balances are zeroed
        /// because CalculateTotals reads the order's CreditUsed and DebtPaid snapshots while
        /// _editingOrder is set.
        /// </summary>
        private void LoadForEditing(Order order)
        {
            _editingOrder = order;
            EditBanner.Visibility = Visibility.Visible;
            EditBannerText.Text = "✏️ در حال ویرایش فاکتور #" +
                (!string.IsNullOrEmpty(order.InvoiceNumber) ? order.InvoiceNumber : order.Id.ToString());

            // Same mapping as the configured default, so an unknown stored type opens as dine-in.
            _orderType = order.OrderType switch
            {
                "takeaway" => "takeaway",
                "delivery" => "delivery",
                _ => "dine-in"
            };
            SetOrderTypeChecked(_orderType);

            // Items are copied into new OrderItem objects rather than added as they are. Each Add
            // raises CollectionChanged, which wires the copy to Cart_ItemChanged.
            _cart.Clear();
            foreach (var item in order.Items)
            {
                // Recover the unit price when it wasn't stored; guard the division.
                var unitPrice = item.UnitPrice > 0
                    ? item.UnitPrice
                    : (item.Quantity > 0 ? item.Total / item.Quantity : item.Total);

                // Id and OrderId are kept on the copies, so the list written back at checkout
                // through order.Items still carries the stored identifiers.
                _cart.Add(new OrderItem
                {
                    Id = item.Id,
                    OrderId = item.OrderId,
                    ProductId = item.ProductId,
                    Name = item.Name,
                    Quantity = item.Quantity,
                    UnitPrice = unitPrice,
                    Total = item.Total
                });
            }

            TableNumberBox.Text = order.TableNumber ?? "";
            WaiterNameBox.Text = order.WaiterName ?? "";
            CustomerMobileBox.Text = order.CustomerMobile ?? "";
            CustomerAddressBox.Text = order.CustomerAddress ?? "";
            // Formatted with no decimal places. The text is parsed again by CalculateTotals only
            // when the order type is delivery.
            DeliveryFareBox.Text = order.DeliveryFare.ToString("0");
            OrderNotesBox.Text = order.Notes ?? "";

            // Prevent the mobile-lookup handler from re-running and overwriting the loaded state
            _lastLookedUpMobile = order.CustomerMobile ?? "";

            // Restore the same linked customer rather than leaving _selectedCustomerId null.
            _selectedCustomerId = order.CustomerId;

            // The name and sub-code boxes are filled only when the customer row is found by
            // searching the saved mobile and matching the id. Otherwise both boxes are left as
            // they are.
            if (order.CustomerId.HasValue)
            {
                var cid = order.CustomerId.Value;
                var match = App.Db.GetCustomers(order.CustomerMobile ?? "").FirstOrDefault(c => c.Id == cid);
                if (match != null)
                {
                    CustomerNameBox.Text = match.Name;
                    SubCodeBox.Text = match.SubCode ?? "";
                }
            }

            // Restore discount completely from order data rather than trying to reverse
            // financial calculation from stored discounted totals.
            DiscountTypeCombo.SelectedIndex = order.DiscountType switch
            {
                "percent" => 1,
                "fixed" => 2,
                _ => 0
            };
            // For "none" the value box is left untouched. CalculateTotals ignores the value for
            // that type anyway.
            if (order.DiscountType != "none")
                DiscountValueBox.Text = order.DiscountValue.ToString("0");

            // Index order must follow the combo's items. The tags read back in CheckoutCore are
            // these same strings, and anything unrecognised selects index 0.
            PaymentMethodCombo.SelectedIndex = order.PaymentMethod switch
            {
                "cash" => 1,
                "card_reader" => 2,
                "card_transfer" => 3,
                "online" => 4,
                "credit" => 5,
                _ => 0
            };

            // Zeroed so no balance loaded for a previous customer can leak into this order. Only
            // the snapshots below count in edit mode.
            _customerDebt = 0;
            _customerCreditBalance = 0;
            // The checkbox is shown ticked and disabled as a read-only record of the credit
            // applied when the order was saved. The panel is forced visible even though the live
            // balances are zero.
            if (order.CreditUsed > 0)
            {
                CreditRowLabel.Text = "بستانکاری (ثابت - از موقع ثبت)";
                ApplyCreditCheck.IsChecked = true;
                ApplyCreditCheck.IsEnabled = false; // snapshot at order time
                ApplyCreditCheck.Content = "بستانکاری اعمال‌شده: " + order.CreditUsed.ToString("#,0") + " تومان";
                ApplyCreditCheck.Visibility = Visibility.Visible;
                CustomerBalancePanel.Visibility = Visibility.Visible;
            }
            // Same treatment for debt settled with the original order. CalculateTotals adds
            // _editingOrder.DebtPaid directly, whatever the checkbox shows.
            if (order.DebtPaid > 0)
            {
                DebtRowLabel.Text = "تسویه بدهی (ثابت - از موقع ثبت)";
                ApplyDebtCheck.IsChecked = true;
                ApplyDebtCheck.IsEnabled = false;
                ApplyDebtCheck.Content = "تسویه‌ی بدهی اعمال‌شده: " + order.DebtPaid.ToString("#,0") + " تومان";
                ApplyDebtCheck.Visibility = Visibility.Visible;
                CustomerBalancePanel.Visibility = Visibility.Visible;
            }

            // Draws the totals from the restored cart, discount and snapshots.
            RefreshCart();
        }

        /// <summary>
        /// Leaves without saving anything. The editing order object is only modified inside
        /// CheckoutCore.
        /// </summary>
        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.NavigateTo(new ReportsView());
        }

        // --- Order type (dine-in / takeaway / delivery) -----------------------

        private void OrderTypeRadio_Checked(object sender, RoutedEventArgs e)
        {
            // The radio's Tag supplies the type string. Totals are recomputed because the delivery
            // fare counts only while the type is delivery.
            if (sender is RadioButton rb && rb.Tag is string tag)
                _orderType = tag;
            UpdateOrderTypeFields();
            RecomputeTotals();
        }

        /// <summary>
        /// Sets all three radios so only the one matching the given type ends up checked.
        /// </summary>
        private void SetOrderTypeChecked(string type)
        {
            OrderTypeDineIn.IsChecked = type == "dine-in";
            OrderTypeTakeaway.IsChecked = type == "takeaway";
            OrderTypeDelivery.IsChecked = type == "delivery";
        }

        /// <summary>
        /// Dine-in shows only the table and waiter fields. Takeaway and delivery show the customer
        /// fields, and only delivery shows the address and fare and marks the name and phone labels
        /// with an asterisk.
        /// </summary>
        private void UpdateOrderTypeFields()
        {
            bool isDineIn = _orderType == "dine-in";
            bool isDelivery = _orderType == "delivery";

            DineInFields.Visibility = isDineIn ? Visibility.Visible : Visibility.Collapsed;
            CustomerFields.Visibility = isDineIn ? Visibility.Collapsed : Visibility.Visible;
            UpdateCallerIdBarVisibility();

            CustomerAddressLabel.Visibility = isDelivery ? Visibility.Visible : Visibility.Collapsed;
            CustomerAddressBox.Visibility = isDelivery ? Visibility.Visible : Visibility.Collapsed;
            DeliveryFareLabel.Visibility = isDelivery ? Visibility.Visible : Visibility.Collapsed;
            DeliveryFareBox.Visibility = isDelivery ? Visibility.Visible : Visibility.Collapsed;

            CustomerNameLabel.Text = isDelivery ? "نام *" : "نام";
            CustomerMobileLabel.Text = isDelivery ? "تلفن تماس *" : "تلفن تماس";
        }

        /// <summary>
        /// Needs both conditions: the customer fields on screen, so not dine-in, and at least one
        /// unseen caller entry.
        /// </summary>
        private void UpdateCallerIdBarVisibility()
        {
            CallerIdBar.Visibility = CustomerFields.Visibility == Visibility.Visible
                                     && CallerIdStore.Unseen.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CallerIdRecent_Changed(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Invoke runs the visibility update on this view's UI thread, whichever thread raised
            // the change, and blocks the caller until it finishes.
            Dispatcher.Invoke(UpdateCallerIdBarVisibility);
        }

        private async void CallerIdChip_Click(object sender, RoutedEventArgs e)
        {
            // The chip's DataContext is the entry it shows. The entry is marked seen before the
            // number is filled in and looked up.
            if ((sender as Button)?.DataContext is not CallerIdEntry entry) return;
            CallerIdStore.MarkSeen(entry);
            await FillAndLookupPhoneAsync(entry.Number);
        }

        private async void CallerIdHistory_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is owned by this view's window. A number is used only when the dialog
            // returns true and actually supplies one.
            var dlg = new CallerIdHistoryWindow { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && dlg.SelectedNumber != null)
                await FillAndLookupPhoneAsync(dlg.SelectedNumber);
        }

        // --- Products ---------------------------------------------------------

        private void LoadProducts()
        {
            // Only active products are loaded. The category pills and the product grid are then
            // rebuilt from this list in that order.
            _allProducts = App.Db.GetProducts(activeOnly: true);
            BuildCategoryFilter();
            ApplyProductFilter();
        }

        /// <summary>Builds the category-pill filter bar from the product list.
        /// Hidden if there are no categories at all.</summary>
        private void BuildCategoryFilter()
        {
            // Blank categories are dropped and duplicates removed, then the rest are sorted with
            // current-culture rules. The first pill carries a null tag, which means no category
            // filter. The bar is hidden when no product has a category, even though that pill
            // exists.
            var categories = _allProducts
                .Select(p => p.Category)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .OrderBy(c => c, StringComparer.CurrentCulture)
                .ToList();

            CategoryFilterPanel.Children.Clear();
            CategoryFilterPanel.Children.Add(MakeCategoryPill("همه", null));
            foreach (var cat in categories)
                CategoryFilterPanel.Children.Add(MakeCategoryPill(cat!, cat));
            CategoryFilterPanel.Visibility = categories.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// IsChecked is set from _selectedCategory, so the current choice survives a rebuild. The
        /// Checked handler is attached only after the initializer, so that preset does not call
        /// ApplyProductFilter.
        /// </summary>
        private RadioButton MakeCategoryPill(string label, string? tagValue)
        {
            var rb = new RadioButton
            {
                Content = label,
                Tag = tagValue,
                GroupName = "ProductCategory",
                Style = (Style)FindResource("CategoryPillStyle"),
                Margin = new Thickness(0, 0, 8, 8),
                IsChecked = tagValue == _selectedCategory
            };
            rb.Checked += CategoryPill_Checked;
            return rb;
        }

        /// <summary>
        /// The tag is null for the first pill, which clears the category filter.
        /// </summary>
        private void CategoryPill_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb)
                _selectedCategory = rb.Tag as string;
            ApplyProductFilter();
        }

        /// <summary>
        /// The category filter runs first, then search words ANDed over the normalized product
        /// name. Example: "chicken  PIZZA" gives ["chicken","pizza"], and "Pizza Chicken Large"
        /// matches because each word is a substring; word order does not matter. ProductSearchBox
        /// is read with ?. because this can run before the box exists.
        /// </summary>
        private void ApplyProductFilter()
        {
            IEnumerable<Product> filtered = _selectedCategory == null
                ? _allProducts
                : _allProducts.Where(p => p.Category == _selectedCategory);

            // Normalized, multi-word AND matching - see NormalizeSearch()
            var words = SearchWords(ProductSearchBox?.Text);
            if (words.Length > 0)
                filtered = filtered.Where(p =>
                {
                    var name = NormalizeSearch(p.Name);
                    return words.All(w => name.Contains(w));
                });

            // Materialized here, so the deferred Where clauses run once against the current search
            // text and category.
            RenderProducts(filtered.ToList());
        }

        // Normalize both the search text and each product name to the same form before matching:
        // Persian digits (۰-۹) and Arabic-Indic digits (٠-٩) → ASCII (0-9).
        // ي (U+064A) and ى (U+0649) → ی (U+06CC); ك (U+0643) → ک (U+06A9).
        // Zero-width non-joiner (U+200C, "نیم‌فاصله") → a plain space.
        // Everything else lowercased.
        private static string NormalizeSearch(string? text)
        {
            // Maps one character to one character, so the output is as long as the input. Example:
            // Persian "۱۲" becomes "12". The non-joiner turns into a space so that SearchWords
            // splits on it.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (var ch in text)
            {
                char normalized = ch switch
                {
                    '۰' or '۱' or '۲' or '۳' or '۴' or '۵' or '۶' or '۷' or '۸' or '۹' => (char)('0' + (ch - '۰')),
                    '٠' or '١' or '٢' or '٣' or '٤' or '٥' or '٦' or '٧' or '٨' or '٩' => (char)('0' + (ch - '٠')),
                    'ي' or 'ى' => 'ی',
                    'ك' => 'ک',
                    (char)0x200C => ' ',
                    _ => char.ToLowerInvariant(ch)
                };
                sb.Append(normalized);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits on spaces only and drops empty pieces. Example: "  ab  cd " gives ["ab","cd"];
        /// empty or null text gives no words, and then no search filter applies.
        /// </summary>
        private static string[] SearchWords(string? text)
            => NormalizeSearch(text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        // Refilter as you type - no Enter required.
        private void ProductSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The hint and the clear button swap on whether there is any text at all, even
            // whitespace. Filtering then runs on every keystroke.
            var hasText = !string.IsNullOrEmpty(ProductSearchBox.Text);
            ProductSearchHint.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            ProductSearchClear.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            if (_allProducts == null) return;
            ApplyProductFilter();
        }

        /// <summary>
        /// Clearing the box raises TextChanged, which restores the hint and refilters. Focus
        /// returns so typing can continue.
        /// </summary>
        private void ProductSearchClear_Click(object sender, RoutedEventArgs e)
        {
            ProductSearchBox.Clear();
            ProductSearchBox.Focus();
        }

        /// <summary>
        /// Each click flips the mode and its button label. The grid is rebuilt so prices, tags and
        /// styling switch for products that have a discount.
        /// </summary>
        private void DiscountModeToggle_Click(object sender, RoutedEventArgs e)
        {
            _discountModeActive = !_discountModeActive;
            DiscountModeToggleButton.Content = _discountModeActive ? "حالت عادی" : "دارای تخفیف";
            ApplyProductFilter();
        }

        /// <summary>
        /// The grid is cleared and rebuilt on every call. Shared brushes are fetched by resource
        /// key once per render. Appearance colours that are blank or invalid fall back to white and
        /// the dark text brush, and a font size of zero or less falls back to 12.
        /// </summary>
        private void RenderProducts(List<Product> products)
        {
            ProductsList.Items.Clear();
            // Regular product cells follow the appearance settings; promo cells (discount
            // mode) get a warm fill, an orange border and no shadow.
            var border1 = (Brush)Application.Current.Resources["BorderBrush1"];
            var textDark = (Brush)Application.Current.Resources["TextDarkBrush"];
            var orange = (Brush)Application.Current.Resources["BrandOrangeDarkBrush"];
            var softShadow = (Effect?)Application.Current.Resources["SoftShadow"];

            var appearance = App.Appearance.Load();
            var cardBg = BrushFromHexOrDefault(appearance.ProductCardBackgroundColorHex, Brushes.White);
            var cardText = BrushFromHexOrDefault(appearance.ProductCardTextColorHex, textDark);
            var cardFontSize = appearance.ProductCardFontSize > 0 ? appearance.ProductCardFontSize : 12;
            var cardShadow = BuildCardShadow(appearance.ProductCardShadowEnabled);

            foreach (var p in products)
            {
                // Discount styling applies only when discount mode is on and the product actually
                // has a discount type; every other product keeps its regular card.
                bool useDiscount = _discountModeActive && p.DiscountType != "none";
                AddProductButton(p, useDiscount, border1, orange, softShadow, cardBg, cardText, cardFontSize, cardShadow);
            }
        }

        /// <summary>
        /// Returns null when disabled, so no shadow effect is set on the cards. The direction of
        /// 270 places the shadow below the card.
        /// </summary>
        private static Effect? BuildCardShadow(bool enabled) => enabled
            ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x1E, 0x29, 0x3B),
                Opacity = 0.18,
                BlurRadius = 8,
                ShadowDepth = 1,
                Direction = 270
            }
            : null;

        /// <summary>
        /// ColorConverter throws on text it cannot parse, and the catch turns that into the
        /// fallback. Example: "#FF0000" gives a red brush, while "xyz" gives the fallback.
        /// </summary>
        private static Brush BrushFromHexOrDefault(string hex, Brush fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try
            {
                var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                return new SolidColorBrush(color);
            }
            catch { return fallback; }
        }

        private void AddProductButton(Product p, bool useDiscount, Brush borderBrush, Brush orange,
            Effect? softShadow, Brush cardBg, Brush cardText, double cardFontSize, Effect? cardShadow)
        {
            // The tooltip shows the price the click would add: FinalPrice in discount mode,
            // otherwise Price.
            var price = useDiscount ? p.FinalPrice : p.Price;
            var fullPriceText = new TextBlock
            {
                Text = price.ToString("#,0") + " تومان" + (useDiscount ? "  (با تخفیف)" : ""),
                FontSize = 13,
                Foreground = orange,
                FontWeight = FontWeights.Bold
            };
            var tooltipBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 7),
                Effect = softShadow,
                Child = fullPriceText
            };

            // Fixed height so every pill is uniform regardless of name length -
            // long names wrap onto a second line instead of resizing the button.
            var btn = new Button
            {
                Height = 66,
                Margin = new Thickness(3),
                Background = useDiscount ? new SolidColorBrush(Color.FromRgb(0xFF, 0xF3, 0xE0)) : cardBg,
                BorderBrush = useDiscount ? orange : borderBrush,
                BorderThickness = new Thickness(useDiscount ? 1.5 : 1),
                Padding = new Thickness(4, 3, 4, 3),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Effect = useDiscount ? null : cardShadow,
                Content = new TextBlock
                {
                    Text = (useDiscount ? "🏷 " : "") + p.Name,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = cardFontSize,
                    FontWeight = FontWeights.Bold,
                    Foreground = useDiscount ? orange : cardText
                },
                ToolTip = tooltipBorder,
                Tag = (p, useDiscount)
            };
            // A short delay at the mouse position lets the price pop up quickly while hovering
            // over the card grid.
            ToolTipService.SetInitialShowDelay(btn, 150);
            ToolTipService.SetPlacement(btn, System.Windows.Controls.Primitives.PlacementMode.Mouse);
            btn.Click += ProductButton_Click;
            ProductsList.Items.Add(btn);
        }

        private void ProductButton_Click(object sender, RoutedEventArgs e)
        {
            // Unpacks the (product, useDiscount) tuple stored in Tag by AddProductButton. Any
            // other Tag type would throw here.
            var (product, useDiscount) = (ValueTuple<Product, bool>)((Button)sender).Tag;

            var unitPrice = useDiscount ? product.FinalPrice : product.Price;
            var name = useDiscount ? product.Name + " (تخفیف)" : product.Name;

            // Lines merge only on the same product id and the same unit price. Example: two
            // regular clicks and one discounted click on the same product give two lines, with
            // quantities 2 and 1.
            var existing = _cart.FirstOrDefault(i => i.ProductId == product.Id && i.UnitPrice == unitPrice);
            if (existing != null)
            {
                // When OrderItem raises PropertyChanged for Quantity, Cart_ItemChanged
                // recalculates Total and the totals.
                existing.Quantity += 1;
                RefreshCart();
                return;
            }
            // A new line starts at quantity 1, so its Total equals its unit price. Adding it
            // raises CollectionChanged, which wires its PropertyChanged.
            _cart.Add(new OrderItem
            {
                ProductId = product.Id,
                Name = name,
                Quantity = 1,
                UnitPrice = unitPrice,
                Total = unitPrice
            });
            RefreshCart();
        }

        /// <summary>
        /// Removal raises CollectionChanged, which detaches the item's handler before the totals
        /// are redrawn.
        /// </summary>
        private void RemoveCartItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is OrderItem item)
                _cart.Remove(item);
            RefreshCart();
        }

        private void CartQtyPlus_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not OrderItem item) return;
            item.Quantity += 1;
            RefreshCart();
        }

        /// <summary>
        /// Quantity never drops below 1 through this button; the remove button is the way to delete
        /// a line.
        /// </summary>
        private void CartQtyMinus_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not OrderItem item) return;
            if (item.Quantity <= 1) return;
            item.Quantity -= 1;
            RefreshCart();
        }

        // The quantity box accepts digits only; Persian/Arabic-Indic digits are converted.
        private void CartQty_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The whole input is rejected if any character is not a digit after normalization.
            // Plain ASCII digits pass through to the box unchanged; Persian or Arabic-Indic digits
            // are inserted as ASCII by CartCellTextBox_PreviewTextInput.
            var normalized = NormalizeDigits(e.Text);
            if (normalized.Any(ch => ch < '0' || ch > '9')) { e.Handled = true; return; }
            if (normalized != e.Text) CartCellTextBox_PreviewTextInput(sender, e);
        }

        private void CartQty_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selecting everything on focus means a typed quantity replaces the old one instead of
            // being appended to it.
            if (sender is TextBox tb) tb.SelectAll();
        }

        // Clamp the quantity to at least 1 once the box loses focus.
        private void CartQty_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // A quantity below 1, e.g. 0, becomes 1. UpdateTarget then redraws the box from the
            // item, so the clamped value is what the user sees.
            if (tb.DataContext is OrderItem item && item.Quantity < 1) item.Quantity = 1;
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Keeps exactly one PropertyChanged subscription per item in the cart: removed items are
        /// unhooked and added items hooked.
        /// </summary>
        private void Cart_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (OrderItem item in e.OldItems) item.PropertyChanged -= Cart_ItemChanged;
            if (e.NewItems != null)
                foreach (OrderItem item in e.NewItems) item.PropertyChanged += Cart_ItemChanged;
        }

        // Recompute totals when any bound property change happens. Quantity/UnitPrice change
        // Total first (re-entering guarded by _updatingCartItem); Total's own notification then
        // triggers RecomputeTotals once with already-correct values.
        private void Cart_ItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Example: Quantity set to 3 with UnitPrice 25,000 writes Total 75,000. The Total
            // notification raised inside the guard returns early here, so the explicit
            // RecomputeTotals call below runs once.
            if (_updatingCartItem || sender is not OrderItem item) return;

            if (e.PropertyName == nameof(OrderItem.Quantity) || e.PropertyName == nameof(OrderItem.UnitPrice))
            {
                _updatingCartItem = true;
                try { item.Total = item.Quantity * item.UnitPrice; }
                finally { _updatingCartItem = false; }
                RecomputeTotals();
                return;
            }
            // A Total edited directly, e.g. in the grid, recomputes the order totals without
            // touching Quantity or UnitPrice.
            if (e.PropertyName == nameof(OrderItem.Total)) RecomputeTotals();
        }

        /// <summary>
        /// Removing the handler before adding it keeps a reused editing TextBox from collecting
        /// duplicate handlers.
        /// </summary>
        private void CartList_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is TextBox tb)
            {
                tb.PreviewTextInput -= CartCellTextBox_PreviewTextInput;
                tb.PreviewTextInput += CartCellTextBox_PreviewTextInput;
            }
        }

        // Converts Persian/Arabic-Indic digits typed into a cart cell to ASCII digits in place.
        private static void CartCellTextBox_PreviewTextInput(object? sender, TextCompositionEventArgs e)
        {
            // Acts only when the typed text contains Persian or Arabic-Indic digits; otherwise WPF
            // inserts it as usual. Example: with "12" and the caret at 2, typing "۳" yields "123"
            // with the caret at 3.
            var normalized = NormalizeDigits(e.Text);
            if (normalized == e.Text) return; // no Persian digits - let WPF handle it normally
            e.Handled = true;
            var tb = (TextBox)sender;
            var caret = tb.SelectionStart;
            tb.SelectedText = normalized;
            tb.SelectionLength = 0;
            tb.CaretIndex = caret + normalized.Length;
        }

        // Normalize Persian and Arabic-Indic digits to ASCII digits.
        private static string NormalizeDigits(string? text)
        {
            // Only the two digit ranges U+06F0-06F9 and U+0660-0669 change. Letters and everything
            // else are copied as they are, unlike NormalizeSearch, which also folds letters and
            // case.
            if (string.IsNullOrEmpty(text)) return text!;
            var buffer = text.ToCharArray();
            for (int i = 0; i < buffer.Length; i++)
            {
                char c = buffer[i];
                if (c >= '\u06F0' && c <= '\u06F9')      buffer[i] = (char)('0' + (c - '\u06F0'));
                else if (c >= '\u0660' && c <= '\u0669') buffer[i] = (char)('0' + (c - '\u0660'));
            }
            return new string(buffer);
        }

        private void CartList_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is not OrderItem item) return;

            // Deferred because the grid commits the edited value to the item after this event.
            // Clamping immediately would be overwritten by the commit, so quantity stays at least
            // 1 and unit price at least 0.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (item.Quantity < 1) item.Quantity = 1;
                if (item.UnitPrice < 0) item.UnitPrice = 0;
                RefreshCart();
            }));
        }

        private void RefreshCart()
        {
            // The grid updates itself through bindings, so refreshing the cart only means
            // redrawing the totals.
            RecomputeTotals();
        }

        private void DiscountTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DiscountTypeCombo.SelectedItem is not ComboBoxItem item) return;
            // For "none" the value box is disabled and emptied, and the discount disappears from
            // the totals.
            if (DiscountValueBox is null) return; // XAML fires this once during InitializeComponent(), before the TextBox field exists
            var tag = (string)item.Tag;
            DiscountValueBox.IsEnabled = tag != "none";
            if (tag == "none")
                DiscountValueBox.Text = "";
            RecomputeTotals();
        }

        /// <summary>
        /// Each of these inputs affects a figure in CalculateTotals, so every change redraws the
        /// totals straight away.
        /// </summary>
        private void DiscountValueBox_TextChanged(object sender, TextChangedEventArgs e) => RecomputeTotals();

        private void DeliveryFareBox_TextChanged(object sender, TextChangedEventArgs e) => RecomputeTotals();

        private void PaymentMethodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => RecomputeTotals();

        private void ApplyCreditCheck_Changed(object sender, RoutedEventArgs e) => RecomputeTotals();
        private void ApplyDebtCheck_Changed(object sender, RoutedEventArgs e) => RecomputeTotals();

        // --- Customer lookup --------------------------------------------------

        private async void CustomerMobileBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Popups are closed on a deferred call first. The lookup is skipped while a customer
            // is locked, so leaving the box cannot replace the linked customer.
            SearchPopup_LostFocus(sender, e);
            if (_customerSearchLocked) return;

            var mobile = CustomerMobileBox.Text.Trim();
            if (mobile == _lastLookedUpMobile) return; // typed the same number already looked up - SelectionChanged/LostFocus can both fire for one selection
            // Recorded before awaiting, so a second LostFocus during the lookup sees the same
            // number and returns.
            _lastLookedUpMobile = mobile;
            await DoPhoneLookupAsync(mobile);
        }

        // Public entry point: fills the phone box and looks the number up.
        public async Task FillAndLookupPhoneAsync(string number)
        {
            // Setting _lastLookedUpMobile as well keeps the box's later LostFocus from repeating
            // this lookup.
            CustomerMobileBox.Text = number;
            _lastLookedUpMobile = number;
            await DoPhoneLookupAsync(number);
        }

        // Switches to takeaway and prefills the customer's name and phone.
        public async Task PrefillCustomerForOrderAsync(string? name, string? mobile)
        {
            // The order type is forced to takeaway whatever it was before. The name is written
            // first, and the lookup below runs with overwriteName false, so a supplied name stays
            // in the box.
            _orderType = "takeaway";
            SetOrderTypeChecked(_orderType);
            UpdateOrderTypeFields();

            if (!string.IsNullOrWhiteSpace(name))
                CustomerNameBox.Text = name;
            if (!string.IsNullOrWhiteSpace(mobile))
                await FillAndLookupPhoneAsync(mobile);
        }

        private async Task DoPhoneLookupAsync(string mobile)
        {
            // An invalid number unlinks the customer and drops the addresses. The balance panel
            // stays visible in edit mode because there it shows the order's saved snapshots.
            if (!MobileOrLandlineRegex.IsMatch(mobile))
            {
                CreateCustomerButton.Visibility = Visibility.Collapsed;
                _selectedCustomerId = null;
                if (_editingOrder == null)
                    CustomerBalancePanel.Visibility = Visibility.Collapsed;
                ClearCustomerAddressState();
                RecomputeTotals();
                return;
            }

            // Exact whole-number match only - partial search is the autocomplete's job.
            var match = App.Db.GetCustomers(mobile)
                .FirstOrDefault(c => c.Mobile == mobile || c.Uphone == mobile);
            // No exact match among the customers returned for this search. For a new order the
            // balances are zeroed, and the number is kept for the create button that is shown
            // next.
            if (match == null)
            {
                _selectedCustomerId = null;
                if (_editingOrder == null)
                {
                    _customerDebt = 0;
                    _customerCreditBalance = 0;
                    CustomerBalancePanel.Visibility = Visibility.Collapsed;
                }
                ClearCustomerAddressState();
                RecomputeTotals();
                _pendingNewCustomerNumber = mobile;
                CreateCustomerButton.Visibility = Visibility.Visible;
                return;
            }

            // A found customer is linked without replacing a name already typed into the box.
            CreateCustomerButton.Visibility = Visibility.Collapsed;
            await ApplyCustomerMatchAsync(match, overwriteName: false);
        }

        private async void CreateCustomerButton_Click(object sender, RoutedEventArgs e)
        {
            var mobile = _pendingNewCustomerNumber;
            if (string.IsNullOrWhiteSpace(mobile))
                return;

            // Only an 11-character number starting 09 goes in the dialog's second argument; any
            // other number goes in the third. Example: "09123456789" becomes the second argument
            // and "02112345678" the third.
            bool prefillMobile = mobile.StartsWith("09", StringComparison.Ordinal) && mobile.Length == 11;
            var editWindow = new CustomerEditWindow(
                null,
                prefillMobile ? mobile : null,
                prefillMobile ? null : mobile)
            {
                Owner = Window.GetWindow(this)
            };
            // If the dialog is cancelled, the create button stays visible so it can be tried
            // again.
            if (editWindow.ShowDialog() != true)
                return;

            CreateCustomerButton.Visibility = Visibility.Collapsed;
            await ApplyCreatedCustomerAsync(editWindow);
            // Set after the dialog, so leaving the mobile box does not look up the same number
            // once more.
            _lastLookedUpMobile = mobile;
        }

        private async void NewSubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
            // A new customer dialog with no prefilled number, opened regardless of what the form's
            // boxes contain.
            var editWindow = new CustomerEditWindow(null, null, null)
            {
                Owner = Window.GetWindow(this)
            };
            if (editWindow.ShowDialog() != true)
                return;

            CreateCustomerButton.Visibility = Visibility.Collapsed;
            await ApplyCreatedCustomerAsync(editWindow);
        }

        private async Task ApplyCreatedCustomerAsync(CustomerEditWindow editWindow)
        {
            // Only non-blank returned values overwrite the boxes. Address and fare are copied only
            // while the delivery fields are visible, and the fare only when it is positive.
            if (!string.IsNullOrWhiteSpace(editWindow.CreatedName))
                CustomerNameBox.Text = editWindow.CreatedName;
            if (!string.IsNullOrWhiteSpace(editWindow.CreatedMobile))
                CustomerMobileBox.Text = editWindow.CreatedMobile;
            if (!string.IsNullOrWhiteSpace(editWindow.CreatedSubCode))
                SubCodeBox.Text = editWindow.CreatedSubCode;
            if (CustomerAddressBox.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(editWindow.CreatedAddress))
                CustomerAddressBox.Text = editWindow.CreatedAddress;
            if (DeliveryFareBox.Visibility == Visibility.Visible && editWindow.CreatedFare > 0)
                DeliveryFareBox.Text = editWindow.CreatedFare.ToString("0");

            // With a new id, the local row is found by scanning the full customer list. Only then
            // is the full match path applied: balances, addresses and the lock. Otherwise just the
            // id is stored and the search stays unlocked.
            Customer? local = editWindow.CreatedCustomerId is int newId
                ? App.Db.GetCustomers(null).FirstOrDefault(c => c.Id == newId)
                : null;
            if (local != null)
                await ApplyCustomerMatchAsync(local, overwriteName: false);
            else
                _selectedCustomerId = editWindow.CreatedCustomerId;
        }

        // Shared by DoPhoneLookupAsync, ApplyCreatedCustomerAsync and CustomerResult_Selected
        // - all end up as "a known _selectedCustomerId with its linked Customer row".
        private async Task ApplyCustomerMatchAsync(Customer match, bool overwriteName)
        {
            // overwriteName is true when the user picked an autocomplete result, so the name box
            // takes the customer's stored name. Otherwise a name the user already typed is kept.
            _selectedCustomerId = match.Id;
            if (overwriteName || string.IsNullOrWhiteSpace(CustomerNameBox.Text))
                CustomerNameBox.Text = match.Name;
            SubCodeBox.Text = match.SubCode ?? "";

            // Locked before any await, so searches triggered by the fields being filled cannot
            // reopen popups while the addresses and balances load.
            LockCustomerSearch();

            // An edited order keeps its saved customer/address/fare/debt fields - the
            // order itself is authoritative for its own editing context (see LoadForEditing),
            // so no current-balance/address reload that would contradict it here.
            if (_editingOrder != null)
            {
                RecomputeTotals();
                return;
            }

            // Addresses load before the balances. A failure there is swallowed inside
            // LoadCustomerAddressesAsync and does not stop the balance steps.
            await LoadCustomerAddressesAsync(match.Id);

            // The local values are set first, so they remain in place if the server call below
            // throws.
            _customerDebt = match.DebtBalance;
            _customerCreditBalance = match.CreditBalance;

            // Prefer the server's live balance over the locally synced snapshot.
            try
            {
                var details = await App.Api.GetCustomerDetailsAsync(match.Id);
                _customerDebt = details.RealDebt;
                _customerCreditBalance = details.CreditBalance;
            }
            catch { /* keep local snapshot */ }

            // The panel and checkboxes are redrawn from the final balances, then the totals pick
            // up any ticked checkbox.
            ShowCustomerBalance();
            RecomputeTotals();
        }

        private async Task LoadCustomerAddressesAsync(int customerId)
        {
            try
            {
                // On failure the method returns early, leaving the previous list, popup and
                // address fields as they were.
                _customerAddresses = await App.Api.GetCustomerAddressesAsync(customerId);
            }
            catch
            {
                return;
            }

            // Clearing ItemsSource before reassigning it makes the list rebind to the new
            // addresses.
            AddressResultsList.ItemsSource = null;
            AddressResultsList.ItemsSource = _customerAddresses;
            if (_customerAddresses.Count == 0)
            {
                ChooseAddressButton.Visibility = Visibility.Collapsed;
                return;
            }

            // Example: with three addresses, the first fills the address box and fare, the choose
            // button appears, and for delivery the popup opens. The first address is applied even
            // when the delivery fields are hidden.
            ApplyAddressSelection(_customerAddresses[0]);
            if (_customerAddresses.Count > 1)
            {
                ChooseAddressButton.Visibility = Visibility.Visible;
                if (CustomerAddressBox.Visibility == Visibility.Visible)
                    AddressPopup.IsOpen = true;
            }
            else
            {
                ChooseAddressButton.Visibility = Visibility.Collapsed;
            }
        }

        private void ApplyAddressSelection(CustomerAddress address)
        {
            CustomerAddressBox.Text = address.DisplayAddress;
            // Overwrites the fare text, whose TextChanged handler redraws the totals.
            DeliveryFareBox.Text = address.Fare.ToString("0");
        }

        private CustomerAddress? FindSavedAddress(string? addressText)
        {
            // Whitespace runs collapse to single spaces before an exact comparison against each
            // address's Address or DisplayAddress. Among matches, one with coordinates is
            // preferred. Blank text returns null.
            var needle = NormalizeAddress(addressText);
            if (needle.Length == 0) return null;

            var matches = _customerAddresses
                .Where(a => NormalizeAddress(a.Address) == needle || NormalizeAddress(a.DisplayAddress) == needle)
                .ToList();
            return matches.FirstOrDefault(a => a.HasLocation) ?? matches.FirstOrDefault();
        }

        private static string NormalizeAddress(string? text)
        {
            // Example: "  Main   St  5 " becomes "Main St 5".
            return Regex.Replace(text ?? "", @"\s+", " ").Trim();
        }

        private void ClearCustomerAddressState()
        {
            // Only the list contents and the popup state are cleared; the address and fare boxes
            // keep their text.
            _customerAddresses.Clear();
            ChooseAddressButton.Visibility = Visibility.Collapsed;
            AddressPopup.IsOpen = false;
        }

        private void AddressResult_Selected(object sender, SelectionChangedEventArgs e)
        {
            // Resetting SelectedIndex to -1 raises this event again with no added items, which the
            // first check ignores. The reset lets the same address be picked a second time.
            if (e.AddedItems.Count == 0 || e.AddedItems[0] is not CustomerAddress address)
                return;

            ApplyAddressSelection(address);
            AddressPopup.IsOpen = false;
            ((ListBox)sender).SelectedIndex = -1;
        }

        private void ChooseAddressButton_Click(object sender, RoutedEventArgs e)
        {
            AddressPopup.IsOpen = true;
        }

        // --- "همان مشتری" lock / change -------------------------------------

        private void LockCustomerSearch()
        {
            // Every autocomplete popup is closed, and while locked DebounceCustomerSearch keeps
            // them closed.
            _customerSearchLocked = true;
            CustomerLockedBar.Visibility = Visibility.Visible;
            MobilePopup.IsOpen = false;
            SubCodePopup.IsOpen = false;
            NamePopup.IsOpen = false;
        }

        private void UnlockCustomerSearch()
        {
            _customerSearchLocked = false;
            CustomerLockedBar.Visibility = Visibility.Collapsed;
        }

        private void ChangeCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Searches are suppressed only while the three boxes are cleared, so their TextChanged
            // handlers open no popups. The linked customer, balances, addresses and lock are then
            // all reset, and focus moves to the name box for a fresh search.
            _suppressCustomerSearch = true;
            CustomerNameBox.Clear();
            CustomerMobileBox.Clear();
            SubCodeBox.Clear();
            _suppressCustomerSearch = false;
            _selectedCustomerId = null;
            _lastLookedUpMobile = "";
            _customerDebt = 0;
            _customerCreditBalance = 0;
            CustomerBalancePanel.Visibility = Visibility.Collapsed;
            ClearCustomerAddressState();
            if (CustomerAddressBox.Visibility == Visibility.Visible)
                CustomerAddressBox.Clear();
            UnlockCustomerSearch();
            RecomputeTotals();
            CustomerNameBox.Focus();
        }

        // --- Customer autocomplete (search-as-you-type) ----------------------

        private void CustomerMobileBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit to the number hides the create button until a new lookup finds no match.
            // The filter lambda reads the box text when the timer fires, not at the moment of the
            // keystroke.
            CreateCustomerButton.Visibility = Visibility.Collapsed;
            DebounceCustomerSearch(CustomerMobileBox.Text, MobileResultsList, MobilePopup,
                c => !string.IsNullOrEmpty(c.Mobile) && c.Mobile.Contains(CustomerMobileBox.Text.Trim()));
        }

        private void SubCodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            DebounceCustomerSearch(SubCodeBox.Text, SubCodeResultsList, SubCodePopup,
                c => !string.IsNullOrEmpty(c.SubCode) && c.SubCode.Contains(SubCodeBox.Text.Trim()));
        }

        private void CustomerNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            DebounceCustomerSearch(CustomerNameBox.Text, NameResultsList, NamePopup,
                c => !string.IsNullOrEmpty(c.Name) && c.Name.Contains(CustomerNameBox.Text.Trim()));
        }

        // Shared 250ms debounced dropdown refresh.
        private void DebounceCustomerSearch(string? rawText, ListBox resultsList, System.Windows.Controls.Primitives.Popup popup, Func<Customer, bool> extraFilter)
        {
            // Suppressed changes are ignored, and a locked customer keeps the popup shut. Queries
            // shorter than 3 characters close it. Example: typing "091" starts a timer; typing
            // "0912" within 250 ms stops it, so one query runs for "0912". The result is capped at
            // 15 rows after the extra filter.
            if (_suppressCustomerSearch) return;
            if (_customerSearchLocked) { popup.IsOpen = false; return; }

            var q = rawText?.Trim() ?? "";
            _searchDebounceTimer?.Stop();

            if (q.Length < 3)
            {
                popup.IsOpen = false;
                return;
            }

            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _searchDebounceTimer.Tick += (_, _) =>
            {
                _searchDebounceTimer.Stop();
                var results = App.Db.GetCustomers(q).Where(extraFilter).Take(15).ToList();
                resultsList.ItemsSource = results;
                popup.IsOpen = results.Count > 0;
            };
            _searchDebounceTimer.Start();
        }

        private async void CustomerResult_Selected(object sender, SelectionChangedEventArgs e)
        {
            // The empty-selection case comes from the SelectedIndex reset below. The mobile box
            // falls back to the customer's Uphone, then to an empty string.
            if (e.AddedItems.Count == 0 || e.AddedItems[0] is not Customer c) return;

            // Suppress re-firing searches while this assignment fills in the other fields.
            _suppressCustomerSearch = true;
            CustomerNameBox.Text = c.Name;
            var mobile = c.Mobile ?? c.Uphone ?? "";
            CustomerMobileBox.Text = mobile;
            SubCodeBox.Text = c.SubCode ?? "";
            if (CustomerAddressBox.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(c.Address))
                CustomerAddressBox.Text = c.Address;
            // The name popup is not closed here; LockCustomerSearch inside ApplyCustomerMatchAsync
            // closes all three.
            _suppressCustomerSearch = false;

            MobilePopup.IsOpen = false;
            SubCodePopup.IsOpen = false;
            ((ListBox)sender).SelectedIndex = -1;
            // Recorded before the async apply, so the LostFocus that follows a popup click does
            // not repeat the lookup.
            _lastLookedUpMobile = mobile;

            await ApplyCustomerMatchAsync(c, overwriteName: true);
        }

        private void SearchPopup_LostFocus(object sender, RoutedEventArgs e)
        {
            // Delay close so a click on a result item gets its SelectionChanged processed first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MobilePopup.IsOpen = false;
                SubCodePopup.IsOpen = false;
                NamePopup.IsOpen = false;
            }), DispatcherPriority.Background);
        }

        // --- Customer balance panel (debt / credit) ---------------------------

        private void ShowCustomerBalance()
        {
            // Example: a debt of 50,000 shows the warning text and the settle checkbox labelled
            // 50,000. A checkbox that gets hidden is also unticked, so a tick left from a previous
            // customer cannot count in the totals.
            bool hasDebt   = _customerDebt         > 0;
            bool hasCredit = _customerCreditBalance > 0;

            CustomerDebtText.Visibility = hasDebt ? Visibility.Visible : Visibility.Collapsed;
            CustomerDebtText.Text       = hasDebt ? $"⚠ بدهی قبلی این مشتری: {_customerDebt:#,0} تومان" : "";

            ApplyDebtCheck.Visibility = hasDebt ? Visibility.Visible : Visibility.Collapsed;
            ApplyDebtCheck.Content    = hasDebt
                ? $"تسویه‌ی این بدهی هم با همین فاکتور ({_customerDebt:#,0} تومان)"
                : "";
            if (!hasDebt) ApplyDebtCheck.IsChecked = false;

            ApplyCreditCheck.Visibility = hasCredit ? Visibility.Visible : Visibility.Collapsed;
            ApplyCreditCheck.Content    = hasCredit
                ? $"اعمال بستانکاری ({_customerCreditBalance:#,0} تومان)"
                : "";
            if (!hasCredit) ApplyCreditCheck.IsChecked = false;

            CustomerBalancePanel.Visibility = (hasDebt || hasCredit) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Re-reads the active tax rate from local settings. Called on construction
        /// and whenever the view becomes visible again.</summary>
        private void ReloadTaxRate()
        {
            // If settings cannot be read, the rate falls back to 0, so no tax row is shown and no
            // tax is added.
            try { _taxRate = App.Db.LoadSettings().TaxRateDefault; }
            catch { _taxRate = 0m; }
        }

        /// <summary>The tax rate actually applied to this invoice. A new order uses the
        /// current active setting; editing an existing order keeps the rate it was
        /// originally saved with, so changing your mind about tax later doesn't silently
        /// alter a historical invoice's total.</summary>
        private decimal EffectiveTaxRate => _editingOrder != null ? _editingOrder.TaxRate : _taxRate;

        /// <summary>Single source of truth for checkout's net-payable math, shared by
        /// RecomputeTotals() and checkout so the on-screen total and what actually gets saved/printed can't drift.</summary>
        private (decimal subtotal, decimal discountAmount, decimal deliveryFareValue, decimal grandTotal,
                 decimal creditApplied, decimal debtPaid, decimal netPayable, decimal taxAmount) CalculateTotals()
        {
            // Trace: subtotal 125,000, a 10% discount of 12,500, 9% tax on 112,500 of 10,125, and
            // a fare of 30,000 give a grand total of 152,625. Credit of 20,000 and debt of 40,000
            // then make the net payable 172,625.
            var subtotal = _cart.Sum(i => i.Total);

            decimal discountAmount = 0m;
            if (DiscountTypeCombo?.SelectedItem is ComboBoxItem discountItem)
            {
                var discountType = (string)discountItem.Tag;
                // Unparsable text counts as 0. Percent is clamped to 0-100, and Math.Round uses
                // its default midpoint-to-even rule, e.g. 12,345 at 5% is 617.25 and becomes 617.
                // A fixed amount is capped at the subtotal, so 200,000 off 150,000 gives 150,000.
                decimal.TryParse(DiscountValueBox?.Text, out var discountValue);
                if (discountType == "percent")
                {
                    if (discountValue < 0) discountValue = 0;
                    if (discountValue > 100) discountValue = 100;
                    discountAmount = Math.Round(subtotal * discountValue / 100m);
                }
                else if (discountType == "fixed")
                {
                    if (discountValue < 0) discountValue = 0;
                    discountAmount = Math.Min(discountValue, subtotal);
                }
            }

            bool isDelivery = _orderType == "delivery";
            decimal deliveryFareValue = 0;
            // The fare counts only for delivery. Unparsable text leaves it at 0.
            if (isDelivery) decimal.TryParse(DeliveryFareBox?.Text, out deliveryFareValue);

            // Tax is applied on the after-discount, before-fare/credit/debt base.
            var afterDiscount = Math.Max(0, subtotal - discountAmount);
            var taxRateValue = EffectiveTaxRate;
            var taxAmount = taxRateValue > 0 ? Math.Round(afterDiscount * taxRateValue / 100m) : 0m;

            var grandTotal = afterDiscount + taxAmount + deliveryFareValue;
            // Floors the total at zero, so the credit cap below never goes negative.
            if (grandTotal < 0) grandTotal = 0;

            // A new order reads the "اعمال بستانکاری" / debt checkboxes live. An edited
            // order uses the creditUsed/debtPaid snapshots saved with it (see LoadForEditing).
            decimal creditApplied;
            if (_editingOrder == null)
            {
                bool applyingCredit = ApplyCreditCheck?.IsChecked == true && _customerCreditBalance > 0;
                // Credit is capped at the grand total, e.g. a balance of 200,000 on a total of
                // 152,625 applies 152,625.
                creditApplied = applyingCredit ? Math.Min(_customerCreditBalance, grandTotal) : 0;
            }
            else
            {
                // The saved credit is re-capped against the new total, e.g. 50,000 saved but an
                // edited total of 30,000 applies 30,000.
                creditApplied = Math.Min(_editingOrder.CreditUsed, grandTotal);
            }

            decimal debtPaid;
            if (_editingOrder == null)
            {
                bool applyingDebt = ApplyDebtCheck?.IsChecked == true && _customerDebt > 0;
                // Debt is added in full when ticked and, unlike credit, is not capped by the order
                // total.
                debtPaid = applyingDebt ? _customerDebt : 0;
            }
            else
            {
                debtPaid = _editingOrder.DebtPaid;
            }

            // Credit lowers what is collected and settled debt raises it, e.g. 152,625 − 20,000 +
            // 40,000 = 172,625.
            var netPayable = grandTotal - creditApplied + debtPaid;

            return (subtotal, discountAmount, deliveryFareValue, grandTotal, creditApplied, debtPaid, netPayable, taxAmount);
        }

        // --- Totals -----------------------------------------------------------

        private void RecomputeTotals()
        {
            // Guard against being called before XAML/controls are fully initialized -
            // TextChanged etc. can fire during InitializeComponent() before SubtotalText exists.
            if (SubtotalText == null || TotalText == null) return;

            // The same tuple that CheckoutCore copies onto the order, so the screen and the saved
            // figures come from one calculation.
            var (subtotal, discountAmount, deliveryFareValue, grandTotal, creditApplied, debtPaid, netPayable,
                 taxAmount) = CalculateTotals();

            // Tax - hidden at 0%.
            TaxRow.Visibility = taxAmount > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The rate label drops trailing zeros, e.g. 9 shows as "9" and 9.5 as "9.5". The row
            // itself is hidden while the tax amount is 0.
            TaxRowLabel.Text = "مالیات (" + EffectiveTaxRate.ToString("0.##") + "٪)";
            TaxText.Text = taxAmount.ToString("#,0") + " تومان";

            SubtotalText.Text = subtotal.ToString("#,0") + " تومان";
            DiscountRow.Visibility = discountAmount > 0 ? Visibility.Visible : Visibility.Collapsed;
            DiscountAmountText.Text = "-" + discountAmount.ToString("#,0") + " تومان";
            FareRow.Visibility = deliveryFareValue > 0 ? Visibility.Visible : Visibility.Collapsed;
            FareText.Text = deliveryFareValue.ToString("#,0") + " تومان";

            CreditRow.Visibility = creditApplied > 0 ? Visibility.Visible : Visibility.Collapsed;
            CreditAppliedText.Text = creditApplied.ToString("#,0") + " تومان";
            DebtRow.Visibility = debtPaid > 0 ? Visibility.Visible : Visibility.Collapsed;
            DebtPaidText.Text = "+" + debtPaid.ToString("#,0") + " تومان";

            TotalText.Text = grandTotal.ToString("#,0") + " تومان";
            // The net row appears only when credit or debt changes the amount to collect;
            // otherwise it would just repeat the total.
            NetPayableRow.Visibility = (creditApplied > 0 || debtPaid > 0) ? Visibility.Visible : Visibility.Collapsed;
            NetPayableText.Text = netPayable.ToString("#,0") + " تومان";
        }

        // --- Checkout / save / print ------------------------------------------

        private async void CheckoutBoth_Click(object sender, RoutedEventArgs e)
            => await Checkout(PrintMode.Both);

        private async void CheckoutCashOnly_Click(object sender, RoutedEventArgs e)
            => await Checkout(PrintMode.CashOnly);

        private async void CheckoutKitchenOnly_Click(object sender, RoutedEventArgs e)
            => await Checkout(PrintMode.KitchenOnly);

        private async void CheckoutNoPrint_Click(object sender, RoutedEventArgs e)
            => await Checkout(PrintMode.None);

        /// <summary>
        /// All four checkout buttons are toggled together, so no second checkout can start from
        /// another button.
        /// </summary>
        private void SetCheckoutButtonsEnabled(bool enabled)
        {
            CheckoutCashButton.IsEnabled = enabled;
            CheckoutKitchenButton.IsEnabled = enabled;
            CheckoutBothButton.IsEnabled = enabled;
            CheckoutNoPrintButton.IsEnabled = enabled;
        }

        private async Task Checkout(PrintMode printMode)
        {
            // Repeat clicks are ignored while a checkout runs. An empty cart stops before the flag
            // is set.
            if (_checkoutInProgress) return;
            if (_cart.Count == 0)
            {
                MessageBox.Show("سبد سفارش خالیه.");
                return;
            }
            _checkoutInProgress = true;
            SetCheckoutButtonsEnabled(false);
            // The finally block clears the flag and re-enables the buttons after every outcome,
            // including the early returns and exceptions inside CheckoutCore.
            try { await CheckoutCore(printMode); }
            finally
            {
                _checkoutInProgress = false;
                SetCheckoutButtonsEnabled(true);
            }
        }

        private async Task CheckoutCore(PrintMode printMode)
        {
            var orderType = _orderType;
            bool isDineIn = orderType == "dine-in";
            bool isDelivery = orderType == "delivery";
            // The payment and discount choices are read from the combo items' Tag strings. These
            // are the same values LoadForEditing maps back to indexes.
            var paymentMethod = ((ComboBoxItem)PaymentMethodCombo.SelectedItem).Tag.ToString()!;
            bool isEditing = _editingOrder != null;

            // Customer phone is optional, but an entered number must be a valid mobile or landline.
            if (!isDineIn && !string.IsNullOrWhiteSpace(CustomerMobileBox.Text) &&
                !MobileOrLandlineRegex.IsMatch(CustomerMobileBox.Text.Trim()))
            {
                // Dine-in skips this check because its customer fields are not saved. An empty box
                // is allowed.
                MessageBox.Show("شماره موبایل/تلفن مشتری معتبر نیست (مثال: 09123456789 یا 02112345678)");
                return;
            }

            // A credit ("نسیه") order needs a known customer to charge, and a dine-in order keeps
            // no customer.
            if (paymentMethod == "credit" && (isDineIn || !_selectedCustomerId.HasValue))
            {
                // Credit needs a linked customer id, which exists only after a lookup or selection
                // has matched a customer.
                MessageBox.Show("برای ثبت سفارش نسیه، مشتری باید یک مشتریِ شناخته‌شده باشه - موبایلش رو وارد کن تا پیدا/تأیید بشه.");
                return;
            }

            var (subtotal, discountAmount, deliveryFareValue, grandTotal, creditApplied, debtPaid, netPayable, taxAmount)
                = CalculateTotals();

            var discountType = ((ComboBoxItem)DiscountTypeCombo.SelectedItem).Tag.ToString()!;
            // The raw typed value is stored, while DiscountAmount comes from the clamped
            // calculation. Unparsable text stores 0.
            decimal.TryParse(DiscountValueBox.Text, out var discountValue);

            Order order;
            // An edit changes the same _editingOrder instance in place and marks it edited. A new
            // order starts as pending and unsynced.
            if (isEditing)
            {
                order = _editingOrder!;
                order.OrderType = orderType;
                order.IsEdited = true;
                order.EditedAt = DateTime.Now;
            }
            else
            {
                order = new Order
                {
                    Status = "pending",
                    OrderType = orderType,
                    CreatedAt = DateTime.Now,
                    SyncedToServer = false
                };
            }

            // Captured before the address is overwritten, so a delivery edit can tell
            // whether the address was changed.
            var oldAddress = isEditing ? _editingOrder!.CustomerAddress : null;

            order.PaymentMethod = paymentMethod;
            // Credit and unspecified payments are saved as unpaid; every other method is saved as
            // paid.
            order.PaymentStatus = paymentMethod is "credit" or "unspecified" ? "unpaid" : "paid";
            // For dine-in the table number is saved even when empty, while the waiter becomes null
            // when blank. Customer fields are null for dine-in, and the address is kept only for
            // delivery.
            order.TableNumber = isDineIn ? TableNumberBox.Text.Trim() : null;
            order.WaiterName = isDineIn && !string.IsNullOrWhiteSpace(WaiterNameBox.Text) ? WaiterNameBox.Text.Trim() : null;
            // Customer fields only apply to takeaway/delivery orders.
            order.CustomerId = isDineIn ? null : _selectedCustomerId;
            order.CustomerName = !isDineIn && !string.IsNullOrWhiteSpace(CustomerNameBox.Text) ? CustomerNameBox.Text.Trim() : null;
            order.CustomerMobile = !isDineIn && !string.IsNullOrWhiteSpace(CustomerMobileBox.Text) ? CustomerMobileBox.Text.Trim() : null;
            order.CustomerSubCode = !isDineIn && !string.IsNullOrWhiteSpace(SubCodeBox.Text) ? SubCodeBox.Text.Trim() : null;
            order.CustomerAddress = isDelivery && !string.IsNullOrWhiteSpace(CustomerAddressBox.Text) ? CustomerAddressBox.Text.Trim() : null;
            // For non-delivery orders CalculateTotals returned 0, so no stale fare text is saved.
            order.DeliveryFare = deliveryFareValue;
            // Snapshot the tax rate onto the order (CalculateTotals() above already folded it
            // into grandTotal/taxAmount).
            order.TaxRate = EffectiveTaxRate;
            order.TaxAmount = taxAmount;
            // The raw discount input is stored too; it is zeroed when the type is 'none'.
            order.DiscountType = discountType;
            order.DiscountValue = discountType == "none" ? 0 : discountValue;
            order.DiscountAmount = discountAmount;
            order.CreditUsed = creditApplied;
            order.DebtPaid = debtPaid;
            order.TotalAmount = grandTotal;
            // ToList gives the order its own list, but the OrderItem objects are the cart's own.
            // ResetFormForNewOrder clears the cart list only after saving and printing are done.
            order.Items = _cart.ToList();
            order.Notes = string.IsNullOrWhiteSpace(OrderNotesBox.Text) ? null : OrderNotesBox.Text.Trim();

            // A new delivery takes coordinates from a saved address matching its text, or none. An
            // edit whose address text changed recomputes them and sends them. An unchanged edit
            // fills in and sends coordinates only when it had none and the saved address has some.
            // Otherwise the coordinates are kept and not sent.
            var sendLocation = false;
            if (isDelivery)
            {
                var savedAddress = FindSavedAddress(order.CustomerAddress);
                if (!isEditing)
                {
                    order.UserLat = savedAddress?.HasLocation == true ? savedAddress.Lat : null;
                    order.UserLng = savedAddress?.HasLocation == true ? savedAddress.Lng : null;
                }
                else if (!string.Equals(oldAddress?.Trim(), order.CustomerAddress?.Trim(), StringComparison.Ordinal))
                {
                    order.UserLat = savedAddress?.HasLocation == true ? savedAddress.Lat : null;
                    order.UserLng = savedAddress?.HasLocation == true ? savedAddress.Lng : null;
                    sendLocation = true;
                }
                else if (!order.HasLocation && savedAddress?.HasLocation == true)
                {
                    order.UserLat = savedAddress.Lat;
                    order.UserLng = savedAddress.Lng;
                    sendLocation = true;
                }
            }

            // Builds a local reference number so the record can be found even before sync
            if (!isEditing)
                order.InvoiceNumber = "L-" + order.LocalGuid.Substring(0, 8).ToUpperInvariant();

            // Both are read once here and passed to the receipt builders and printers below.
            var settings = App.Db.LoadSettings();
            var printerSettings = App.PrintSettings.Load();

            try
            {
                // For an edit, the server is updated first, and only when the order has a server
                // id; the local row is updated after. Any exception from these calls shows a
                // message and returns before printing and before the form is reset.
                if (isEditing)
                {
                    // Only orders already on the server are edited there; the local row is always updated.
                    if (order.ServerId.HasValue)
                        await App.Api.EditOrderAsync(order.ServerId.Value, order, sendLocation);
                    App.Db.UpdateOrderFull(order);
                }
                else
                {
                    // The local insert supplies the Id before the order is pushed to the server.
                    order.Id = App.Db.InsertOrder(order);
                    await App.Sync.PushSingleOrderAsync(order);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("ذخیره‌ی فاکتور با خطا مواجه شد: " + ApiClient.FriendlyErrorMessage(ex),
                    "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Printing has its own try block: by this point the order is saved, so a print failure
            // only warns, and the form is still reset or left afterwards.
            try
            {
                if (printMode == PrintMode.Both || printMode == PrintMode.CashOnly)
                {
                    // The customer's loaded debt minus the amount settled on this order; with no
                    // debt paid it is 0.
                    var afterBalance = order.DebtPaid > 0 ? _customerDebt - order.DebtPaid : 0m;
                    var cashDoc = ReceiptBuilder.BuildCashReceipt(order, settings, afterBalance, null);
                    // Task.Run moves the print call off the UI thread. Awaiting it brings any
                    // exception back into the catch below.
                    await Task.Run(() => ReceiptPrinter.Print(cashDoc, printerSettings.CashPrinter, printerSettings));
                }
                if (printMode == PrintMode.Both || printMode == PrintMode.KitchenOnly)
                {
                    var kitchenDoc = ReceiptBuilder.BuildKitchenReceipt(order, settings);
                    await Task.Run(() => ReceiptPrinter.Print(kitchenDoc, printerSettings.KitchenPrinter, printerSettings));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("فاکتور ذخیره شد ولی چاپ ناموفق بود: " + ex.Message +
                                "\nپرینتر رو از بخش تنظیمات چک کنید.",
                    "خطای چاپ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // An edit returns to the reports view; a new order clears the form for the next sale.
            if (isEditing)
                (Window.GetWindow(this) as MainWindow)?.NavigateTo(new ReportsView());
            else
                ResetFormForNewOrder();
        }

        /// <summary>
        /// Returns every field and flag to the new-order state. That includes re-enabling and
        /// relabelling the credit and debt checkboxes that LoadForEditing froze, leaving edit mode,
        /// and re-reading the configured default order type.
        /// </summary>
        private void ResetFormForNewOrder()
        {
            _cart.Clear();
            TableNumberBox.Clear();
            WaiterNameBox.Clear();
            CustomerNameBox.Clear();
            CustomerMobileBox.Clear();
            CreateCustomerButton.Visibility = Visibility.Collapsed;
            SubCodeBox.Clear();
            CustomerAddressBox.Clear();
            DeliveryFareBox.Clear();
            OrderNotesBox.Clear();
            _customerAddresses.Clear();
            ChooseAddressButton.Visibility = Visibility.Collapsed;
            AddressPopup.IsOpen = false;
            // The combo index is reset before the value box is cleared, so the discount choice
            // returns to the same default as a new view.
            DiscountTypeCombo.SelectedIndex = 0;
            DiscountValueBox.Clear();
            PaymentMethodCombo.SelectedIndex = 0; // back to "نامشخص" (default until paid)
            ApplyCreditCheck.IsChecked = false;
            ApplyCreditCheck.IsEnabled = true;
            ApplyCreditCheck.Visibility = Visibility.Collapsed;
            CreditRowLabel.Text = "بستانکاری اعمال‌شده";
            ApplyDebtCheck.IsChecked = false;
            ApplyDebtCheck.IsEnabled = true;
            ApplyDebtCheck.Visibility = Visibility.Collapsed;
            DebtRowLabel.Text = "تسویه بدهی قبلی";
            CustomerBalancePanel.Visibility = Visibility.Collapsed;
            _selectedCustomerId = null;
            _customerDebt = 0;
            _customerCreditBalance = 0;
            _lastLookedUpMobile = "";
            // Unlocking here lets the autocomplete run for the next customer without pressing the
            // change button.
            UnlockCustomerSearch();
            _editingOrder = null;
            EditBanner.Visibility = Visibility.Collapsed;
            // Resets back to configured default order type
            _orderType = App.PrintSettings.Load().DefaultOrderType switch
            {
                "takeaway" => "takeaway",
                "delivery" => "delivery",
                _ => "dine-in"
            };
            SetOrderTypeChecked(_orderType);
            UpdateOrderTypeFields();
            RefreshCart();
        }

        private void ClearCart_Click(object sender, RoutedEventArgs e)
        {
            // Clears the cart only, leaving every other form field intact (unlike ClearForm_Click below).
            if (_cart.Count == 0) return;
            // Clear raises no item PropertyChanged, so the totals are recomputed directly.
            _cart.Clear();
            RecomputeTotals();
        }

        private void ClearForm_Click(object sender, RoutedEventArgs e)
        {
            RequestClearForm();
        }

        // Public entry point - resets the form for a new order without prompting.
        public void RequestClearForm()
        {
            // Resets the form with no confirmation and whether or not an order is being edited;
            // callers outside this view reach the reset through here.
            ResetFormForNewOrder();
        }

        /// <summary>
        /// Chooses which documents CheckoutCore prints after a successful save: both, the cash
        /// receipt only, the kitchen ticket only, or none.
        /// </summary>
        private enum PrintMode
        {
            Both,        // cash receipt + kitchen ticket
            /// <summary>
            /// Prints the cash receipt, including the remaining balance figure, to the cash printer
            /// only.
            /// </summary>
            CashOnly,
            /// <summary>
            /// Prints the kitchen ticket to the kitchen printer only.
            /// </summary>
            KitchenOnly,
            /// <summary>
            /// Saves the order without printing anything.
            /// </summary>
            None,
        }
    }
}
