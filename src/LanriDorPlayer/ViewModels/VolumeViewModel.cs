/*
 * Display snapshot of a volume record whose fields are copied once in the constructor; only the
 * cover stays observable for later assignment.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using LanriDor.Contracts;
using LanriDor.Models;

namespace LanriDor.Player.ViewModels;

public partial class VolumeViewModel : ObservableObject
{
    [ObservableProperty] private Bitmap? cover;

    public VolumeViewModel(VolumeDto volume)
    {
        Number = volume.Number;
        Title = LanriDorVolume.Title(volume.Number);
        TrackCount = volume.TrackCount;
        // A full LanriDorVolume.TrackCount shows no count text, while any other count, higher or
        // lower, is shown and marks the volume incomplete.
        CountText = volume.TrackCount == LanriDorVolume.TrackCount
            ? string.Empty
            : volume.TrackCount.ToString();
        IsComplete = volume.TrackCount == LanriDorVolume.TrackCount;
    }

    public int Number { get; }
    public string Title { get; }
    public int TrackCount { get; }
    public string CountText { get; }
    public bool IsComplete { get; }
}
