using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriDor.Contracts;
using LanriDor.Models;
using LanriDor.Player.Services;

namespace LanriDor.Player.ViewModels;

/// <summary>
/// One track the library wants someone to look at, as the screen holds it.
/// </summary>
public partial class AttentionRowViewModel : ObservableObject
{
    public AttentionRowViewModel(AttentionTrackDto track) => Track = track;

    /// <summary>The track as the server read it — where the edit writes back to.</summary>
    public AttentionTrackDto Track { get; private set; }

    /// <summary>True once it has been handled.</summary>
    [ObservableProperty]
    private bool isHandled;

    public string Title => Track.Title;
    public string ArtistName => Track.Artist;
    public string AlbumTitle => Track.Album;

    /// <summary>Where in the library the track lives.</summary>
    public string Where => Track.Volume > 0 ? LanriDorVolume.Title(Track.Volume) : string.Empty;

    /// <summary>The track number, three digits wide.</summary>
    public string NumberText => Track.Number.ToString("000");

    /// <summary>No cover next to the track.</summary>
    public bool NoCover => Track.NoCover;

    /// <summary>The album looks like a compilation.</summary>
    public bool SamplerAlbum => Track.SamplerAlbum;

    /// <summary>Why it is in the list — the two can come as a pair.</summary>
    public string Reasons =>
        NoCover && SamplerAlbum ? "geen hoes · lijkt een verzamelaar"
        : NoCover ? "geen hoes"
        : "lijkt een verzamelaar";

    /// <summary>
    /// Copies a saved edit back over the row.
    /// </summary>
    public void Update(TrackDto saved)
    {
        // Only title, artist and album are taken from the save; every other field keeps the value
        // the server first sent.
        Track = Track with { Title = saved.Title, Artist = saved.Artist, Album = saved.Album };
        // These properties read through Track, so nothing raises them on its own; without these
        // calls the row keeps showing the old text.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ArtistName));
        OnPropertyChanged(nameof(AlbumTitle));
    }
}

/// <summary>
/// The library screen — the tracks without a cover or on what looks like a compilation,
/// and walking the library again to find them.
/// </summary>
public partial class AttentionViewModel : ObservableObject
{
    private readonly ILibraryService library;
    private CancellationTokenSource? sweeping;

    public AttentionViewModel(ILibraryService library)
    {
        this.library = library;
        Rows = [];
        status = string.Empty;
        sweptText = string.Empty;
        // Both filters start on, so Filtered first shows every row.
        showNoCover = true;
        showSampler = true;
    }

    /// <summary>The rows exactly as the server returned them; the filter below cuts the view.</summary>
    public ObservableCollection<AttentionRowViewModel> Rows { get; }

    /// <summary>What the page shows of Rows.</summary>
    public IEnumerable<AttentionRowViewModel> Filtered => Rows.Where(row => ShowNoCover && row.NoCover || ShowSampler && row.SamplerAlbum);

    [ObservableProperty]
    private string status;

    [ObservableProperty]
    private bool isSweeping;

    /// <summary>
    /// What the Run/Stop button shows — both glyphs drawn as monochrome text.
    /// </summary>
    public string SweepGlyph => IsSweeping ? "■\uFE0E" : "↻\uFE0E";

    /// <summary>What the button is for, as its tooltip.</summary>
    public string SweepTip => IsSweeping ? "Stop het doorlopen" : "Loop de bibliotheek opnieuw door — enkele minuten";

    partial void OnIsSweepingChanged(bool value)
    {
        OnPropertyChanged(nameof(SweepGlyph));
        OnPropertyChanged(nameof(SweepTip));
    }

    [ObservableProperty]
    private string sweptText;

    [ObservableProperty]
    private bool showNoCover;

    [ObservableProperty]
    private bool showSampler;

    partial void OnShowNoCoverChanged(bool value)
    {
        if (!value && !ShowSampler) ShowSampler = true; // never both off — an empty list explains nothing
        OnPropertyChanged(nameof(Filtered));
    }

    partial void OnShowSamplerChanged(bool value)
    {
        // Same rule as above: turning this off while the other is off turns the other back on.
        // Filtered is worked out on each read, so it has to be raised by hand.
        if (!value && !ShowNoCover) ShowNoCover = true;
        OnPropertyChanged(nameof(Filtered));
    }

    /// <summary>True once there is something to look at.</summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>Puts up the track editor; true when it was confirmed.</summary>
    public Func<TrackEditViewModel, Task<bool>>? ShowTrackEditor { get; set; }

    /// <summary>
    /// Shows what the server already worked out — opening the page costs nothing.
    /// Walking the library again is what <see cref="Sweep"/> is for.
    /// </summary>
    public async Task LoadAsync()
    {
        // On failure Rows keeps what it had and only Status changes.
        try { Fill(await library.GetAttentionAsync()); }
        catch (Exception ex) { Status = "Kon de lijst niet ophalen: " + ex.Message; }
    }

    private void Fill(AttentionListDto list)
    {
        // Rows is rebuilt from the server's list, so IsHandled marks from earlier edits are lost
        // on every load.
        Rows.Clear();
        foreach (AttentionTrackDto track in list.Tracks)
            Rows.Add(new AttentionRowViewModel(track));

        SweptText = list.SweptUtc is { } swept
            ? $"Doorlopen op {swept.ToLocalTime():yyyy-MM-dd HH:mm}"
            : "Nog niet doorlopen";

        Status = list.SweptUtc is null
            ? "Druk op vernieuwen om de bibliotheek door te lopen."
            : $"{Rows.Count} tracks om naar te kijken.";
        // HasRows and Filtered are computed from Rows, so they have to be raised after each
        // refill.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(Filtered));
    }

    /// <summary>Walks the library again, or stops a walk that is running.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Sweep()
    {
        // Calling it again is the way to take it back.
        if (IsSweeping)
        {
            // A second call while a sweep runs only asks the server to stop. The first call's
            // finally then resets IsSweeping. AllowConcurrentExecutions is what lets this call run
            // while the first is still awaiting.
            Status = "Stoppen…";
            try { await library.CancelJobAsync(); }
            catch (Exception ex) { Status = "Kon niet stoppen: " + ex.Message; }
            return;
        }

        IsSweeping = true;
        Status = "Doorlopen…";
        sweeping = new CancellationTokenSource();
        var last = DateTime.MinValue;
        var progress = new Progress<AttentionProgressDto>(step =>
        {
            // At most one status line per 100 ms; reports in between are dropped. For example,
            // 1,000 reports in one second give about 10 updates, and the last step may never show.
            if (DateTime.UtcNow - last < TimeSpan.FromMilliseconds(100)) return;
            last = DateTime.UtcNow;
            // A Total of 0 means the library is still being read and nothing has been counted yet.
            var line = step.Total == 0 ? "De bibliotheek uitlezen…" : $"{step.Done:n0} van {step.Total:n0} — {step.Current}";
            Dispatcher.UIThread.Post(() => Status = line);
        });

        try
        {
            AttentionResultDto result = await library.SweepAttentionAsync(progress, sweeping.Token);
            // Fill sets Status itself, so the result line has to be written after the reload or it
            // would be overwritten.
            await LoadAsync();
            Status = result.Cancelled
                ? $"Gestopt — {result.Tracks} tracks tot nu toe"
                : $"{result.Tracks} tracks om naar te kijken: {result.NoCover} zonder hoes, {result.SamplerAlbum} op een vermoedelijke verzamelaar";
        }
        catch (Exception ex) { Status = "Doorlopen mislukt: " + ex.Message; }
        finally
        {
            // Runs on success, failure and stop alike. Resetting IsSweeping puts the Run glyph and
            // tooltip back.
            sweeping?.Dispose();
            sweeping = null;
            IsSweeping = false;
        }
    }

    /// <summary>Edits the track a row points at, and marks the row handled once saved.</summary>
    [RelayCommand]
    private async Task Edit(AttentionRowViewModel? row)
    {
        if (row is null || ShowTrackEditor is null) return;

        // Fetch the track fresh from the server, with its full tags and its cover.
        TrackViewModel track;
        Bitmap? fetchedCover;
        try
        {
            // The row holds only the attention fields, so the full track is fetched again by id.
            var fresh = await library.GetTrackByIdAsync(row.Track.TrackId);
            // Null means the track left the library after the list was made.
            if (fresh is null) { Status = "Die track staat niet meer in de bibliotheek."; return; }

            track = new TrackViewModel(fresh);
            TagDto? tags = await library.GetTrackTagsAsync(fresh.Id);
            // Without tags, duration, year and comment keep whatever TrackViewModel starts with.
            if (tags is not null) { track.Duration = tags.Duration; track.Year = tags.Year; track.Comment = tags.Comment; }
            fetchedCover = await library.GetTrackCoverAsync(row.Track.TrackId);
        }
        catch (Exception ex) { Status = "Kon de track niet ophalen: " + ex.Message; return; }

        var editor = new TrackEditViewModel(track, library)
        {
            Cover = fetchedCover,
        };
        try
        {
            // A cancelled dialog or an unchanged edit saves nothing, and the row stays unhandled.
            if (!await ShowTrackEditor(editor) || !editor.HasChanged) return;

            TrackDto saved = await library.SaveTrackAsync(row.Track.TrackId, editor.ToEdit());
            // The row takes the values the server returned, not the editor's, so it shows what was
            // stored.
            row.Update(saved);
            row.IsHandled = true;
            Status = "Opgeslagen: " + row.ArtistName + " — " + row.Title;
        }
        catch (Exception ex) { Status = "Opslaan mislukt: " + ex.Message; }
        finally
        {
            Bitmap? cover = editor.Cover;
            // The cover bitmap is disposed after the dialog closes. It is queued at background
            // priority so pending UI work still runs before it.
            if (cover is not null) Dispatcher.UIThread.Post(cover.Dispose, DispatcherPriority.Background);
        }
    }
}
