/*
 * Wraps a track record for display and adds duration, cover, year, comment, playing state and a
 * star rating that the view model holds itself. Pass-through properties read the current record,
 * so replacing it raises a change notice for each one. Duration and year changes re-announce their
 * text forms, and a rating change refreshes every star in the row.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using LanriDor.Contracts;
using LanriDor.Player.Services;

namespace LanriDor.Player.ViewModels;

public partial class TrackViewModel : ObservableObject
{
    [ObservableProperty] private TrackDto track;
    [ObservableProperty] private double duration;
    [ObservableProperty] private Bitmap? cover;
    [ObservableProperty] private int year;
    [ObservableProperty] private string comment = string.Empty;
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private int stars;

    public TrackViewModel(TrackDto track)
    {
        this.track = track;
        // Creates one star per rating value from 1 to Stars.Maximum, each holding this view model
        // so it can read the current rating.
        StarRow = [.. Enumerable.Range(1, Contracts.Stars.Maximum).Select(value => new StarViewModel(this, value))];
    }

    public IReadOnlyList<StarViewModel> StarRow { get; }

    public int Number => Track.Number;
    public string Title => Track.Title;
    public string ArtistName => Track.Artist;
    public string AlbumTitle => Track.Album;
    public string FileName => Track.FileName;
    public bool Exists => Track.OnDisk;

    /// <summary>
    /// A zero or negative duration shows as empty rather than 0:00.
    /// </summary>
    public string DurationText => Duration > 0 ? TimeFormat.Format(Duration) : string.Empty;
    /// <summary>
    /// A year of zero or less shows as empty.
    /// </summary>
    public string YearText => Year > 0 ? Year.ToString() : string.Empty;

    partial void OnTrackChanged(TrackDto value)
    {
        OnPropertyChanged(nameof(Number));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ArtistName));
        OnPropertyChanged(nameof(AlbumTitle));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(Exists));
    }

    partial void OnDurationChanged(double value) => OnPropertyChanged(nameof(DurationText));

    partial void OnYearChanged(int value) => OnPropertyChanged(nameof(YearText));

    partial void OnStarsChanged(int value)
    {
        foreach (StarViewModel star in StarRow) star.Refresh();
    }
}
