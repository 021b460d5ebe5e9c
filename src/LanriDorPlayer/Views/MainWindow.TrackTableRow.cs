/*
 * Builds in code the template for one track row: a nine-column Grid whose cells bind to the track
 * that is the row's DataContext. CreateCell makes the plain text cells. An ItemsControl over
 * StarRow draws the stars with BuildStarsPanel and BuildStarButton. CreateRowButton makes the edit
 * and delete buttons, whose commands, like the action panel's visibility, come through
 * FromTrackList from the enclosing ListBox, while each button's parameter is the track itself.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LanriDor.Player.ViewModels;

namespace LanriDor.Player.Views;

public partial class MainWindow : Window
{
    // One row of the track list: play marker, number, title, artist, album, length, year, stars and row actions.
    private static Control BuildTrackTableRow()
    {
        // Six columns have fixed widths totalling 334 px, and title, artist and album split what
        // is left 2:3:2, so a 1034 px row leaves 700 px, split 200/300/200.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,56,2*,3*,2*,60,48,94,54")
        };
        // The row gets the missing class when the file is not on disk.
        row.BindClass("missing", new Binding("!Exists"), null);
        row.BindClass("playing", new Binding("IsPlaying"), null);

        var playMarker = new TextBlock
        {
            Text = "▶",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(playMarker, 0);
        // Column 0 keeps its width while the marker is hidden, so the other columns stay aligned
        // between playing and idle rows.
        playMarker.Bind(Visual.IsVisibleProperty, new Binding("IsPlaying"));
        row.Children.Add(playMarker);

        // Number and year are short, so they skip trimming and margin, while title, artist and
        // album get an ellipsis and a 10 px gap before the next column.
        row.Children.Add(CreateCell(1, "Number", false, false));
        row.Children.Add(CreateCell(2, "Title", true, true));
        row.Children.Add(CreateCell(3, "ArtistName", true, true));
        row.Children.Add(CreateCell(4, "AlbumTitle", true, true));

        // Duration needs right alignment, which CreateCell does not offer, so it is built here.
        var duration = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(duration, 5);
        duration.Bind(TextBlock.TextProperty, new Binding("DurationText"));
        row.Children.Add(duration);

        row.Children.Add(CreateCell(6, "YearText", false, false));

        // The template ignores its StarViewModel argument because each star button reads its item
        // through its own DataContext.
        var stars = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(BuildStarsPanel),
            ItemTemplate = new FuncDataTemplate<StarViewModel>((_, _) => BuildStarButton())
        };
        Grid.SetColumn(stars, 7);
        stars.Bind(ItemsControl.ItemsSourceProperty, new Binding("StarRow"));
        row.Children.Add(stars);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(actions, 8);
        // When CanCurate is false, the whole panel and both buttons are hidden.
        actions.Bind(Visual.IsVisibleProperty, FromTrackList("CanCurate"));
        // The U+FE0E selector asks for the text form of the glyph rather than an emoji.
        actions.Children.Add(CreateRowButton("✎\uFE0E", "Edit this track", "EditTrackCommand"));
        actions.Children.Add(CreateRowButton("✖\uFE0E", "Delete this track", "DeleteTrackCommand"));
        row.Children.Add(actions);

        return row;
    }

    private static TextBlock CreateCell(int column, string path, bool trimmed, bool spaced)
    {
        var cell = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        if (trimmed)
            cell.TextTrimming = TextTrimming.CharacterEllipsis;
        if (spaced)
            cell.Margin = new Thickness(0, 0, 10, 0);
        return cell;
    }

    private static Button CreateRowButton(string glyph, string tip, string commandPath)
    {
        var button = new Button
        {
            Content = glyph
        };
        button.Classes.Add("row");
        ToolTip.SetTip(button, tip);
        button.Bind(Button.CommandProperty, FromTrackList(commandPath));
        // A Binding with no path yields the button's own DataContext, so the command receives this
        // row's track.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// The row's DataContext is the track, so CanCurate and the commands come from the DataContext
    /// of the nearest ListBox ancestor. Outside a ListBox these bindings have no source.
    /// </summary>
    private static Binding FromTrackList(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ListBox)
        }
    };
}
