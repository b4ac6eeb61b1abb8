using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alias.Ui;

/// <summary>
/// Form inputs that match the editor.
/// </summary>
public static class Inputs
{
    public static CheckBox Check(string text, bool on = false) => new()
    {
        Content = text, Foreground = Kit.Fg, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center,
        IsChecked = on, Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// An empty hint leaves no tooltip rather than an empty one.
    /// </summary>
    public static TextBox Box(double width, string hint = "") => new() { Width = width, ToolTip = hint == "" ? null : hint };

    /// <summary>A caption above its box.</summary>
    public static StackPanel Field(string caption, FrameworkElement box)
    {
        // The right margin spaces fields laid side by side; the top margin set on the box below
        // overwrites any margin the caller gave it.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        panel.Children.Add(Kit.T(caption, 11.5, Kit.Dim));
        box.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(box);
        return panel;
    }

    /// <summary>The first scroll viewer found in the visual tree under <paramref name="root"/>, or the root itself.</summary>
    public static ScrollViewer? Scroller(DependencyObject root)
    {
        // The search is depth-first, so the first viewer in child order wins, and a root that is
        // itself a viewer is returned without looking below it.
        if (root is ScrollViewer s) return s;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (Scroller(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    /// <summary>The nearest <typeparamref name="T"/> at or above what was hit, or null.</summary>
    public static T? Up<T>(object? source) where T : DependencyObject
    {
        var at = source as DependencyObject;
        // Text runs and other content elements are not in the visual tree, so their way up is the
        // logical one.
        while (at is not null and not T) at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at);
        return at as T;
    }
}
