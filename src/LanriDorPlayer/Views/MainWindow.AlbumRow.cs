/*
 * Builds in code the control tree for one album row, a three-column grid holding a cover tile, a
 * two-line title and subtitle stack, and a count at the right. Each part binds by property name
 * (Cover, Title, Subtitle, CountText) to whatever data context the row gets, and theme resources
 * supply the secondary font size and the empty-cover background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace LanriDor.Player.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static and stateless, so each call returns a fresh, independent tree.
    /// </summary>
    private static Control BuildAlbumRow()
    {
        // The middle star column takes the leftover width, so long titles and subtitles trim with an
        // ellipsis and the count stays at the right.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        // ClipToBounds works with the corner radius so the cropped image cannot spill past the
        // rounded 32x32 tile.
        var coverBorder = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(coverBorder, 0);
        // This themed brush shows when an album has no cover, and the resource observable reapplies
        // it when the theme changes.
        coverBorder.Bind(Border.BackgroundProperty, coverBorder.GetResourceObservable("TransportBackgroundBrush"));

        // UniformToFill scales to cover the tile and crops the rest: a 300x200 cover becomes
        // 48x32, and 16 pixels of width are trimmed.
        var cover = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        cover.Bind(Image.SourceProperty, new Binding("Cover"));
        coverBorder.Child = cover;
        grid.Children.Add(coverBorder);

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        textPanel.Children.Add(title);

        var artist = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            Opacity = 0.55
        };
        artist.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // Tracking the theme resource keeps the subtitle size in step with the count below.
        artist.Bind(TextBlock.FontSizeProperty, artist.GetResourceObservable("SecondaryFontSize"));
        textPanel.Children.Add(artist);

        grid.Children.Add(textPanel);

        var count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.55,
            Margin = new Thickness(6, 0, 10, 0)
        };
        // Its Auto column sizes to the count text, and the 10-pixel right margin keeps it off the
        // row edge.
        Grid.SetColumn(count, 2);
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(TextBlock.FontSizeProperty, count.GetResourceObservable("SecondaryFontSize"));
        grid.Children.Add(count);

        return grid;
    }
}
