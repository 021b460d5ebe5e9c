using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using LanriDor.Contracts;

namespace LanriDor.Player.ViewModels;

/// <summary>A card on the Artists screen.</summary>
public partial class ArtistViewModel : ObservableObject
{
    /// <summary>The artist's cover, set once the screen has loaded.</summary>
    [ObservableProperty]
    private Bitmap? cover;

    /// <summary>The artist that stands for the whole collection — never a real row id.</summary>
    public const int WholeCollection = 0;

    /// <summary>
    /// Every field is copied once from the DTO; after construction only Cover changes and raises
    /// change notifications.
    /// </summary>
    public ArtistViewModel(ArtistDto artist)
    {
        Id = artist.Id;
        Name = artist.Name;
        TrackCount = artist.TrackCount;
        CountText = artist.TrackCount.ToString();
    }

    /// <summary>
    /// The row that stands for the whole collection instead of one artist.
    /// </summary>
    public bool IsWholeCollection => Id == WholeCollection;

    /// <summary>
    /// An Id equal to WholeCollection (0) marks the row that stands for the whole collection, not
    /// one artist.
    /// </summary>
    public int Id { get; }
    public string Name { get; }
    public int TrackCount { get; }

    /// <summary>Its track count as text.</summary>
    public string CountText { get; }
}
