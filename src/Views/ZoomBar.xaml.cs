/*
 * Scales one or more target elements by a zoom level stored in TableZoom under ZoomKey. The
 * buttons and Ctrl plus the mouse wheel only write the new level to TableZoom. Its Changed event
 * then calls ApplyLevel, so every ZoomBar with the same key updates together. That subscription
 * lasts only while the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views;

public partial class ZoomBar : UserControl
{
    /// <summary>
    /// The Target getter returns the first entry, and the Target setter unhooks and drops all
    /// entries before adding the new one.
    /// </summary>
    private readonly List<FrameworkElement> _targets = new();

    public string ZoomKey { get; set; } = "reports";

    public ZoomBar()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            TableZoom.Changed += TableZoom_Changed;
            ApplyLevel();
        };
        Unloaded += (_, _) => TableZoom.Changed -= TableZoom_Changed;
    }

    public FrameworkElement? Target
    {
        get => _targets.Count > 0 ? _targets[0] : null;
        set
        {
            foreach (var t in _targets) t.PreviewMouseWheel -= Target_PreviewMouseWheel;
            _targets.Clear();
            if (value != null) AddTarget(value);
        }
    }

    public void AddTarget(FrameworkElement target)
    {
        if (_targets.Contains(target)) return;
        _targets.Add(target);
        target.PreviewMouseWheel += Target_PreviewMouseWheel;
        ApplyLevel();
    }

    private void TableZoom_Changed(string key)
    {
        if (key == ZoomKey) ApplyLevel();
    }

    private void ApplyLevel()
    {
        double level = TableZoom.Get(ZoomKey);
        LevelButton.Content = TableZoom.Label(level);
        foreach (var t in _targets)
        {
            // A level within 0.001 of 1.0 uses the identity transform, so a drifted value such as
            // 0.9999 shows unscaled. LayoutTransform makes the surrounding layout resize with the
            // content.
            t.LayoutTransform = Math.Abs(level - 1.0) < 0.001
                ? Transform.Identity
                : new ScaleTransform(level, level);
        }
    }

    private void Smaller_Click(object sender, RoutedEventArgs e)
        => TableZoom.Set(ZoomKey, TableZoom.Get(ZoomKey) - TableZoom.Step);

    private void Larger_Click(object sender, RoutedEventArgs e)
        => TableZoom.Set(ZoomKey, TableZoom.Get(ZoomKey) + TableZoom.Step);

    private void Reset_Click(object sender, RoutedEventArgs e)
        => TableZoom.Set(ZoomKey, 1.0);

    private void Target_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl the wheel scrolls as usual. With Ctrl, Handled stops the scroll, and each
        // wheel event changes the level by one Step in the wheel's direction.
        if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        double delta = e.Delta > 0 ? TableZoom.Step : -TableZoom.Step;
        TableZoom.Set(ZoomKey, TableZoom.Get(ZoomKey) + delta);
    }
}
