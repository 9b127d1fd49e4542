/*
 * Builds WinUI elements for the workspace UI, styled from named resources in the application's
 * resource dictionary. Small helpers for text, columns and rows feed the larger builders: Card
 * stacks an optional heading over its children inside a styled border. Detail places a title and
 * caption beside a trailing control and reflows it on resize.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CrossInput.Windows;

internal static class WorkspaceVisuals
{
    /// <summary>
    /// Looks up the key in the application resources and casts the result to Style; every builder
    /// below relies on these keys being defined there.
    /// </summary>
    internal static Style Style(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// FontSize and FontWeight are set as local values, so they take precedence over whatever the
    /// chosen style sets.
    /// </summary>
    internal static TextBlock Text(
        string text,
        double size = 13,
        bool secondary = false,
        bool bold = false) =>
        new()
        {
            Text = text,
            Style = Style(secondary ? "WorkspaceCaption" : "WorkspaceBody"),
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };

    internal static StackPanel Column(double spacing = 12) => new() { Spacing = spacing };

    internal static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    internal static Border Card(string title, params UIElement[] children)
    {
        var stack = Column(16);
        // An empty title skips the heading, leaving a card with only its children; the title must
        // not be null because Length is read.
        if (title.Length > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = title,
                Style = Style("WorkspaceSectionTitle"),
            });
        }

        foreach (var child in children) stack.Children.Add(child);

        return new Border
        {
            Style = Style("WorkspaceCard"),
            Child = stack,
        };
    }

    internal static Grid Detail(string title, string detail, UIElement trailing)
    {
        var row = new Grid { ColumnSpacing = 20 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var copy = Column(5);
        copy.Children.Add(Text(title, bold: true));
        if (detail.Length > 0) copy.Children.Add(Text(detail, 12, true));

        // Starts in the side-by-side position so the layout is sensible before the first
        // SizeChanged fires.
        trailing.SetValue(Grid.ColumnProperty, 1);
        if (trailing is FrameworkElement trailingElement)
            trailingElement.VerticalAlignment = VerticalAlignment.Center;

        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.Children.Add(copy);
        row.Children.Add(trailing);

        // Reflows on each resize: at width 600 the trailing element stays in column 1, row 0; at
        // 400 the auto column collapses to 0 and the element moves to column 0, row 1, with an
        // 8-pixel top margin.
        row.SizeChanged += (_, e) =>
        {
            var side = e.NewSize.Width >= 520;
            row.ColumnDefinitions[1].Width = side ? GridLength.Auto : new GridLength(0);
            trailing.SetValue(Grid.ColumnProperty, side ? 1 : 0);
            trailing.SetValue(Grid.RowProperty, side ? 0 : 1);

            if (trailing is FrameworkElement element)
                element.Margin = side ? new Thickness(0) : new Thickness(0, 8, 0, 0);
        };

        return row;
    }

    /// <summary>
    /// Uses the inset-card style, but forces a 1-pixel line by clearing its padding and corner
    /// radius.
    /// </summary>
    internal static Border Divider() => new()
    {
        Height = 1,
        Style = Style("WorkspaceInsetCard"),
        Padding = new Thickness(0),
        CornerRadius = new CornerRadius(0),
    };

    internal static FontIcon Icon(string glyph, double size = 20) => new()
    {
        Glyph = glyph,
        FontSize = size,
    };
}
