/*
 * Builds row controls in code for the main window: a bare name text, and a three-column row
 * holding a cover image, a name and a count. Every value comes from bindings resolved against the
 * row's data context, so one built row works for any item with matching properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace LanriDor.Player.Views;

public partial class MainWindow : Window
{
    private static Control BuildCollectionItem()
    {
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        return name;
    }

    /// <summary>
    /// namePath picks which item property supplies the row text. showNameTip binds the same path to
    /// a tooltip, letting the full text be read when the middle column trims it.
    /// </summary>
    private static Control BuildCoverRow(string namePath, bool showNameTip)
    {
        // Auto columns size to the cover and the count, and the star column takes what remains, so
        // a long name is cut with an ellipsis instead of pushing the count out.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        // ClipToBounds keeps the UniformToFill image, which can overflow to fill the square,
        // inside the rounded 32x32 box.
        var coverBorder = new Border
        {
            Width = 32,
            Height = 32,
            Margin = new Thickness(0, 0, 10, 0),
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true
        };
        Grid.SetColumn(coverBorder, 0);
        // The resource brush shows behind the image when Cover is null.
        coverBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TransportBackgroundBrush"));

        var cover = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        cover.Bind(Image.SourceProperty, new Binding("Cover"));
        coverBorder.Child = cover;
        grid.Children.Add(coverBorder);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding(namePath));
        if (showNameTip)
        {
            name.Bind(ToolTip.TipProperty, new Binding(namePath));
        }
        grid.Children.Add(name);

        var count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.7,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(count, 2);
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        // The "count" class lets styles target this text.
        count.Classes.Add("count");
        count.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("SecondaryFontSize"));
        grid.Children.Add(count);

        return grid;
    }
}
