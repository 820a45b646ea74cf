using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalnoLor.Native.Views
{
    /// <summary>اگه سازنده‌ی یه View پرت کنه (هر دلیلی: دیتابیس خراب، سرویس ناموجود، متدی که تغییر کرده...)، به‌جای اینکه کل اپ کرش کنه فقط همون تب خطا رو نشون می‌ده.</summary>
    internal static class SafeViewLoader
    {
        /// <summary>
        /// Only exceptions thrown by the view's constructor are caught; later errors, such as in
        /// Loaded handlers, are not.
        /// </summary>
        public static UIElement Create<T>() where T : UserControl, new()
        {
            try { return new T(); }
            catch (Exception ex)
            {
                // The full exception text is shown read-only and selectable, so it can be copied
                // from the tab.
                return new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBox
                    {
                        Text = $"خطا در بارگذاریِ این تب ({typeof(T).Name}):\n\n{ex}",
                        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                        FontFamily = new FontFamily("Consolas"), FontSize = 12,
                        BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                        Margin = new Thickness(14)
                    }
                };
            }
        }
    }
}
