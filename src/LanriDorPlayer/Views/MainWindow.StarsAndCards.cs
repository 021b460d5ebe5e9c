using System;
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
    private partial class XamlClosure_3
    {
        public static object Build_6(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a local value still override this orientation.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("star");
            button.Bind(ContentControl.ContentProperty, new Binding("Glyph"));
            button.Bind(ToolTip.TipProperty, new Binding("Tip"));
            // The button's DataContext is the star item, so the command is taken from the
            // enclosing ListBox's DataContext instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.RateCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ListBox)
                }
            });
            // A path-less Binding passes the star item itself as the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object Build_9(IServiceProvider serviceProvider)
        {
            var card = new StackPanel
            {
                Width = 140.0,
                Spacing = 2.0
            };
            // The "!" negates the value, so "missing" is applied only while Exists is false.
            card.BindClass("missing", new Binding("!Exists"), null);
            card.BindClass("playing", new Binding("IsPlaying"), null);

            // ClipToBounds crops the image to the rounded corners, and 128 fits inside the
            // 140-wide card.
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
            // UniformToFill fills the square and crops non-square art rather than letterboxing it.
            coverImage.Stretch = Stretch.UniformToFill;
            cover.Child = coverImage;
            card.Children.Add(cover);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip repeats the full text because the ellipsis trimming may cut it off.
            title.Bind(ToolTip.TipProperty, new Binding("Title"));
            card.Children.Add(title);

            var sourcePath = new TextBlock();
            sourcePath.Bind(TextBlock.TextProperty, new Binding("ArtistName"));
            sourcePath.TextTrimming = TextTrimming.CharacterEllipsis;
            sourcePath.Bind(ToolTip.TipProperty, new Binding("ArtistName"));
            card.Children.Add(sourcePath);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("AlbumTitle"));
            label.Opacity = 0.6;
            label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("SecondaryFontSize"));
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Bind(ToolTip.TipProperty, new Binding("AlbumTitle"));
            card.Children.Add(label);

            var tags = new ItemsControl();
            tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("StarRow"));
            tags.HorizontalAlignment = HorizontalAlignment.Center;
            tags.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
            // The stars are laid out in a single horizontal row built by Build_10.
            tags.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_10(serviceProvider));
            tags.ItemTemplate = new FuncDataTemplate<StarViewModel>((_, _) => (Control)Build_7(serviceProvider));
            card.Children.Add(tags);

            return card;
        }

        public static object Build_10(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
