using System;
using System.Text.Json;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Services;

/// <summary>
/// تخفیف تکی محصول — فقط ارسال به سرور (بدون اصلاح قیمت اصلی / ثبت فاکتور).
/// </summary>
public static class DiscountBulkService
{
    /// <summary>
    /// تنها تخفیف تکی روی کارت محصول — <c>product.price</c> را تغییر نمی‌دهد.
    /// </summary>
    public static void ApplyDiscount(Product p, string discountType, decimal discountValue)
    {
        string payload = JsonSerializer.Serialize(new
        {
            discount_type = discountType,
            discount_value = discountValue,
            // The product's own active flag goes out, so a discount never reactivates it.
            is_active = p.IsActive,
            updated_at = p.UpdatedAt.ToString("o")
        });

        // The operation is queued before the local upsert, so the pending sync exists even if the
        // UI update fails.
        App.Db.QueueProductOp("update", p.Id, payload);

        // Optimistic local update so the UI reflects pending changes immediately.
        App.Db.UpsertSingleProductLocal(new Product
        {
            Id = p.Id,
            Name = p.Name,
            CategoryId = p.CategoryId,
            Category = p.Category,
            Price = p.Price,
            DiscountType = discountType,
            DiscountValue = discountValue,
            IsActive = p.IsActive,
            UpdatedAt = DateTime.Now
        });
    }

    /// <summary>حذف تخفیف — فقط row تخفیف را در سرور همگام‌سازی می‌کند؛ قیمت اصلی دست‌نخورده می‌ماند.</summary>
    public static void CancelDiscount(int productId)
    {
        // Only active products are searched, so a discount on an inactive product cannot be
        // cancelled this way.
        var p = App.Db.GetProducts(activeOnly: true).Find(x => x.Id == productId);
        if (p == null) return;
        // Cancelling is just another update with type "none" and value 0, so it goes through the
        // same queue.
        ApplyDiscount(p, "none", 0m);
    }
}
