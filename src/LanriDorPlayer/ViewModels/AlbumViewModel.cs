using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using LanriDor.Contracts;

namespace LanriDor.Player.ViewModels;

/// <summary>A card on the Albums screen.</summary>
public partial class AlbumViewModel : ObservableObject
{
    /// <summary>The album's cover, set once the screen has loaded.</summary>
    [ObservableProperty]
    private Bitmap? cover;

    /// <summary>
    /// Every field is copied once from the DTO; after construction only Cover changes and raises
    /// change notifications.
    /// </summary>
    public AlbumViewModel(AlbumDto album)
    {
        Id = album.Id;
        Title = album.Title;
        ArtistId = album.ArtistId;
        Artist = album.Artist;
        Year = album.Year;
        TrackCount = album.TrackCount;
        // A Year of zero or below leaves the year out: Year 1999 gives "Artist · 1999", Year 0
        // gives just "Artist".
        Subtitle = album.Year > 0 ? $"{album.Artist} · {album.Year}" : album.Artist;
        CountText = album.TrackCount.ToString();
    }

    public int Id { get; }
    public string Title { get; }
    public int ArtistId { get; }
    public string Artist { get; }
    public int Year { get; }
    public int TrackCount { get; }

    /// <summary>The album artist and the year, on a card.</summary>
    public string Subtitle { get; }

    /// <summary>Its track count as text.</summary>
    public string CountText { get; }
}
