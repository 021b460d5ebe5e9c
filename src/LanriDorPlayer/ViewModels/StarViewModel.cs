/*
 * One star in a track's rating row, whose glyph and tooltip are computed from the owning track's
 * current Stars, so Refresh must follow any rating change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LanriDor.Contracts;

namespace LanriDor.Player.ViewModels;

public class StarViewModel(TrackViewModel track, int value) : ObservableObject
{
    public TrackViewModel Track { get; } = track;
    public int Value { get; } = value;

    public string Glyph => Track.Stars >= Value ? "★" : "☆";
    /// <summary>
    /// When this star equals the current rating, the tip offers clearing instead of rating.
    /// </summary>
    public string Tip => Track.Stars == Value ? "Clear the rating" : $"Rate this track {Value} of {Stars.Maximum}";

    public void Refresh()
    {
        OnPropertyChanged(nameof(Glyph));
        OnPropertyChanged(nameof(Tip));
    }
}
