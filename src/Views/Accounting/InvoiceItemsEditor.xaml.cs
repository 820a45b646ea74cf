/*
 * Keeps an observable list of invoice line items bound to the grid. Each row's PropertyChanged and
 * the list's CollectionChanged both recompute the summed TotalPrice shown in TotalText. Rows enter
 * through AddRow or LoadFrom and leave through the remove button, whose Tag holds the row. Every
 * path attaches or detaches the shared handler, so rows that are no longer in the list stop
 * triggering recomputes. Reset, and removing the last row, each leave one empty row, and
 * ValidItems lets callers skip incomplete rows.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Views.Accounting;

/// <summary>
/// Editable grid of supplier-invoice line items (row validation + live total).
/// </summary>
public partial class InvoiceItemsEditor : UserControl
{
    public System.Collections.ObjectModel.ObservableCollection<InvoiceLineItem> Items { get; } = new();

    public InvoiceItemsEditor()
    {
        InitializeComponent();

        Grid.ItemsSource = Items;
        // Adding or removing a row changes the sum without any row property firing, so the list
        // itself also triggers a recompute.
        Items.CollectionChanged += (_, _) => RecomputeTotal();

        AddRow(); // start with one empty row
    }

    public void Reset()
    {
        // ToList snapshots the rows so their handlers can be detached before Clear drops them from
        // the list.
        foreach (var old in Items.ToList())
            if (old != null) old.PropertyChanged -= Item_PropertyChanged;
        Items.Clear();
        AddRow();
    }

    /// <summary>Pre-fills the grid (used by the supplier-invoice edit window).</summary>
    public void LoadFrom(IEnumerable<SupplierInvoiceItem> apiItems)
    {
        foreach (var old in Items.ToList())
            old.PropertyChanged -= Item_PropertyChanged;
        Items.Clear();
        foreach (var a in apiItems)
        {
            var li = InvoiceLineItem.FromApiItem(a);
            li.PropertyChanged += Item_PropertyChanged;
            Items.Add(li);
        }
        // An empty source still leaves one editable row.
        if (Items.Count == 0) AddRow();
        RecomputeTotal();
    }

    private void AddRow_Click(object sender, RoutedEventArgs e) => AddRow();

    private void AddRow()
    {
        var item = new InvoiceLineItem();
        item.PropertyChanged += Item_PropertyChanged;
        Items.Add(item);
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        => RecomputeTotal();

    private void RemoveRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is InvoiceLineItem item)
        {
            item.PropertyChanged -= Item_PropertyChanged;
            Items.Remove(item);
            if (Items.Count == 0) AddRow(); // always keep at least one row
        }
    }

    private void RecomputeTotal()
    {
        var total = Items.Sum(i => i.TotalPrice);
        // The format "#,0" drops decimals and groups thousands, so a sum of 1250000 shows as
        // 1,250,000 with the current culture's separator.
        TotalText.Text = $"جمع کل: {total:#,0} تومان";
    }

    /// <summary>Rows that have a name and a positive quantity + price.</summary>
    public List<InvoiceLineItem> ValidItems() =>
        Items.Where(i => !string.IsNullOrWhiteSpace(i.ItemName) && i.Quantity > 0 && i.UnitPrice > 0).ToList();
}
