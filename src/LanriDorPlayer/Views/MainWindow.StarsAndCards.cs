/*
 * Builds Avalonia controls in code for use as templates: a wrapping panel of fixed-width track
 * cards, each showing a cover, three trimmed text lines and a row of star buttons. Each control
 * binds to properties of its data context, so one card serves any track item. A star button's own
 * data context is its star item, so it looks up the rate command on the enclosing ListBox and
 * passes the star itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LanriDor.Player.ViewModels;

namespace LanriDor.Player.Views;

public partial class MainWindow : Window
{
    private static Panel BuildStarsPanel()
    {
        var panel = new StackPanel();
        // Horizontal is set at template priority, which a local value can still override.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    private static Control BuildStarButton()
    {
        var button = new Button();
        button.Classes.Add("star");
        button.Bind(ContentControl.ContentProperty, new Binding("Glyph"));
        button.Bind(ToolTip.TipProperty, new Binding("Tip"));
        // Without a ListBox ancestor this binding finds no source and the button gets no command.
        button.Bind(Button.CommandProperty, new Binding("DataContext.RateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox)
            }
        });
        // An empty binding uses the DataContext itself, so RateCommand receives the clicked
        // StarViewModel.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Panel BuildTrackGridPanel()
    {
        // Cards have a fixed width, so a WrapPanel moves them onto new rows as the width shrinks.
        return new WrapPanel();
    }

    private static Control BuildTrackCard()
    {
        // With a 140 px card and a centred 128 px cover, there are 6 px on each side.
        var card = new StackPanel
        {
            Width = 140.0,
            Spacing = 2.0
        };
        // The "!" negates the value, so "missing" is applied only while Exists is false.
        card.BindClass("missing", new Binding("!Exists"), null);
        card.BindClass("playing", new Binding("IsPlaying"), null);

        var cover = new Border
        {
            Width = 128.0,
            Height = 128.0,
            CornerRadius = new CornerRadius(3.0, 3.0, 3.0, 3.0),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
        };
        // The background is resource-bound so it follows resource changes, and it shows
        // through while Cover is null.
        cover.Bind(Border.BackgroundProperty, cover.GetResourceObservable("TransportBackgroundBrush"));
        var coverImage = new Image();
        coverImage.Bind(Image.SourceProperty, new Binding("Cover"));
        // UniformToFill crops any non-square image to fill 128 by 128, and ClipToBounds trims the
        // overflow to the rounded corners.
        coverImage.Stretch = Stretch.UniformToFill;
        cover.Child = coverImage;
        card.Children.Add(cover);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip repeats the full title, because the text line may be cut off with an
        // ellipsis.
        title.Bind(ToolTip.TipProperty, new Binding("Title"));
        card.Children.Add(title);

        var artist = new TextBlock();
        artist.Bind(TextBlock.TextProperty, new Binding("ArtistName"));
        artist.TextTrimming = TextTrimming.CharacterEllipsis;
        artist.Bind(ToolTip.TipProperty, new Binding("ArtistName"));
        card.Children.Add(artist);

        var album = new TextBlock();
        album.Bind(TextBlock.TextProperty, new Binding("AlbumTitle"));
        album.Opacity = 0.6;
        album.Bind(TextBlock.FontSizeProperty, album.GetResourceObservable("SecondaryFontSize"));
        album.TextTrimming = TextTrimming.CharacterEllipsis;
        album.Bind(ToolTip.TipProperty, new Binding("AlbumTitle"));
        card.Children.Add(album);

        var stars = new ItemsControl();
        stars.Bind(ItemsControl.ItemsSourceProperty, new Binding("StarRow"));
        stars.HorizontalAlignment = HorizontalAlignment.Center;
        stars.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
        // The stars are laid out in a single horizontal row built by BuildCardStarsPanel.
        stars.ItemsPanel = new FuncTemplate<Panel?>(BuildCardStarsPanel);
        // The template ignores its item and namespace arguments and creates a new button for each
        // star, which then gets its values from its DataContext.
        stars.ItemTemplate = new FuncDataTemplate<StarViewModel>((_, _) => BuildStarButton());
        card.Children.Add(stars);

        return card;
    }

    private static Panel BuildCardStarsPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }
}
