using Microsoft.Extensions.Configuration;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriDor.Contracts;
using LanriDor.Player.Services;

namespace LanriDor.Player.ViewModels;

/// <summary>
/// One line of the library scan's report: the step that ran, and what it
/// said.
/// </summary>
public record ScanReportLine(string Step, string Detail);

/// <summary>
/// One track's tags, open for editing. Holds the raw text, not the
/// <see cref="TrackViewModel"/>'s polished display. The dialog's fields bind
/// to this, and <see cref="ToEdit"/> carries them to the server at Save.
/// </summary>
public partial class TrackEditViewModel : ObservableObject
{
    /// <summary>
    /// May be null; then the lookup and cover commands return at once without touching the form or
    /// its status.
    /// </summary>
    private readonly ILibraryService? library;

    public TrackEditViewModel(TrackViewModel track, ILibraryService? library = null)
    {
        this.library = library;
        Track = track;
        // Each id is paired with the name it belongs to. The accessors hand the id out only while
        // that name is still on the form, so the ids the track came with stay valid until the user
        // retypes the album or artist.
        albumId = track.Track.AlbumMusicBrainzId;
        albumIdTitle = track.AlbumTitle;
        artistId = track.Track.ArtistMusicBrainzId;
        artistIdName = track.ArtistName;
        title = track.Title;
        artistName = track.ArtistName;
        albumTitle = track.AlbumTitle;
        // A year of zero or less shows as an empty box rather than "0"; YearNumber turns an empty
        // box back into 0.
        year = track.Year > 0 ? track.Year.ToString() : string.Empty;
        comment = track.Comment;
    }

    /// <summary>The record, so its id and file name are at hand at save time.</summary>
    public TrackViewModel Track { get; }

    /// <summary>Asks the window for a cover file off disk; null until it has one.</summary>
    public Func<Task<byte[]?>>? PickCover { get; set; }

    /// <summary>
    /// Pads to three digits, so track 7 reads "007".
    /// </summary>
    public string NumberText => Track.Number.ToString("000");
    public string DurationText => Track.DurationText;
    public string FileName => Track.FileName;

    public bool HasCover => Cover is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanLookUpAlbum))]
    private string title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanLookUpAlbum))]
    [NotifyPropertyChangedFor(nameof(CanLookUpAlbumByName))]
    private string artistName;

    /// <summary>
    /// FetchTip depends on AlbumMusicBrainzId, which changes with the album title.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FetchTip))]
    [NotifyPropertyChangedFor(nameof(CanLookUpAlbumByName))]
    private string albumTitle;

    [ObservableProperty]
    private string year;

    [ObservableProperty]
    private string comment;

    /// <summary>The picture shown in the dialog's cover well.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCover))]
    private Bitmap? cover;

    /// <summary>
    /// A cover fetched but not yet saved: only Save carries it back to the
    /// tag, so Cancel discards it.
    /// </summary>
    [ObservableProperty]
    private byte[]? artwork;

    /// <summary>
    /// True while a cover is being looked up over the network, so the Fetch
    /// button cannot be pressed again into a second request.
    /// </summary>
    public bool CanFetchCover => !IsFetching;

    /// <summary>
    /// What the button will do, worded for the state it is in.
    /// </summary>
    public string FetchTip => library?.CanFetchArtwork != true
        ? "No fanart.tv or Last.fm key in the server's settings"
        : string.IsNullOrEmpty(AlbumMusicBrainzId)
            ? "Look the record up first, then fetch its cover from fanart.tv or Last.fm"
            : "Fetch the album cover from fanart.tv, or from Last.fm where it has none";

    /// <summary>
    /// CanFetchCover is computed, so it needs this notification to re-enable the button.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFetchCover))]
    private bool isFetching;

    /// <summary>What the last cover lookup found out, for the corner of the cover well.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasArtworkStatus))]
    private string artworkStatus = string.Empty;

    public bool HasArtworkStatus => !string.IsNullOrEmpty(ArtworkStatus);

    /// <summary>
    /// The record's MusicBrainz id, kept against the album title it was
    /// found under, and handed out only while that title is the one on the
    /// form. Retype the album over it and the id is the old record's again,
    /// so this reports none rather than send a stale one to be stored with
    /// the new name.
    /// </summary>
    private string? albumId;
    private string? albumIdTitle;

    /// <summary>The record's artist id, and the artist name it was found under.</summary>
    private string? artistId;
    private string? artistIdName;

    /// <summary>
    /// The album's MusicBrainz id while the album title is still the one it
    /// belongs to; null otherwise.
    /// </summary>
    public string? AlbumMusicBrainzId => AlbumTitle == albumIdTitle ? albumId : null;

    /// <summary>
    /// The artist's MusicBrainz id while the artist name is still the one it
    /// belongs to; null otherwise.
    /// </summary>
    public string? ArtistMusicBrainzId => ArtistName == artistIdName ? artistId : null;

    public bool CanLookUpAlbum =>
        !IsLookingUp && !string.IsNullOrWhiteSpace(ArtistName) && !string.IsNullOrWhiteSpace(Title);

    public bool CanLookUpAlbumByName =>
        !IsLookingUp && !string.IsNullOrWhiteSpace(ArtistName) && !string.IsNullOrWhiteSpace(AlbumTitle);

    /// <summary>True while either lookup is in flight.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLookUpAlbum))]
    [NotifyPropertyChangedFor(nameof(CanLookUpAlbumByName))]
    private bool isLookingUp;

    /// <summary>
    /// The null-forgiving access is reached only after RunLookUpAsync has returned early on a null
    /// library, so the lambda never runs without one.
    /// </summary>
    [RelayCommand]
    private Task LookUpAlbum() =>
        RunLookUpAsync(() => library!.LookUpAlbumAsync(ArtistName.Trim(), Title.Trim()),
            notFoundStatus: "Neither MusicBrainz nor Last.fm knows this recording");

    [RelayCommand]
    private Task LookUpAlbumByName() =>
        RunLookUpAsync(() => library!.FindAlbumByNameAsync(ArtistName.Trim(), AlbumTitle.Trim()),
            notFoundStatus: "Neither MusicBrainz nor Last.fm knows this album");

    /// <summary>
    /// The shared rail: remember the ids the lookup returns, fill the album
    /// box and, where a year was found, the year box from its answer.
    /// </summary>
    private async Task RunLookUpAsync(Func<Task<AlbumMatchDto?>> lookUp, string notFoundStatus)
    {
        if (library is null)
        {
            return;
        }

        IsLookingUp = true;
        ArtworkStatus = "Asking MusicBrainz…";

        try
        {
            AlbumMatchDto? match = await lookUp();
            if (match is null)
            {
                ArtworkStatus = notFoundStatus;
                return;
            }

            // The ids are stored before AlbumTitle is set. Because albumIdTitle equals
            // match.Title, AlbumMusicBrainzId yields the new id as soon as the box is filled. The
            // artist id is tied to the artist name as typed now, not to any name in the match.
            albumId = match.ReleaseGroupId;
            albumIdTitle = match.Title;
            artistId = match.ArtistId;
            artistIdName = ArtistName;

            // Taken before the overwrite, so the status can tell a confirmation from a correction.
            string previous = AlbumTitle;
            AlbumTitle = match.Title;
            // A match without a year leaves whatever the user typed in the year box.
            if (match.Year > 0)
            {
                Year = match.Year.ToString();
            }

            // For example, a match titled "Blue" from 1999 under an album box that said "Blu"
            // reads "<Source> says Blue (1999)".
            ArtworkStatus = (previous == match.Title
                                ? $"{match.Source} agrees: " + match.Title
                                : $"{match.Source} says " + match.Title)
                            + (match.Year > 0 ? $" ({match.Year})" : ", with no year");
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown by the lookup delegate, ends up only as status
            // text, and the form keeps its values.
            ArtworkStatus = "MusicBrainz could not be asked: " + ex.Message;
        }
        finally
        {
            // Runs on every path, so both lookup buttons come back after a failure or a miss.
            IsLookingUp = false;
        }
    }

    [RelayCommand]
    private async Task FetchCover()
    {
        if (library is null)
        {
            return;
        }

        IsFetching = true;
        try
        {
            // The record's id first: with one, fanart.tv is asked; without
            // one, Last.fm is asked by artist and album name.
            string? idToFetch = await ReleaseGroupIdAsync();

            // With neither a record nor a name there is nothing to say which
            // record this is.
            if (string.IsNullOrEmpty(idToFetch) && string.IsNullOrWhiteSpace(AlbumTitle))
            {
                ArtworkStatus = "Nothing to look a cover up by: no record found, and no album name to ask about";
                return;
            }

            // Follows the same rule as the fetch: with an id fanart.tv is asked, with none Last.fm
            // is asked.
            ArtworkStatus = string.IsNullOrEmpty(idToFetch) ? "Asking Last.fm…" : "Asking fanart.tv…";

            CoverDto cover = await library.FetchAlbumCoverAsync(
                idToFetch, ArtistName.Trim(), AlbumTitle.Trim());
            // The server's own explanation is shown when it gives one.
            if (cover.Image is null)
            {
                ArtworkStatus = cover.Problem ?? "Neither fanart.tv nor Last.fm has a cover for this record";
                return;
            }

            // Decoding happens before Artwork or Cover is touched. If the Bitmap constructor
            // throws, the previous cover and bytes stay as they were.
            byte[] image = cover.Image;
            using MemoryStream stream = new(image);
            Bitmap bitmap = new(stream);

            // Published only once it has decoded: the well never shows a
            // picture the saving would then refuse to store.
            Artwork = image;
            // The old bitmap is no longer shown once it is replaced, so it is released here.
            Cover?.Dispose();
            Cover = bitmap;
            ArtworkStatus = $"Cover found at {cover.Source} — saved with the track";
        }
        catch (Exception ex)
        {
            ArtworkStatus = "Could not read the cover that came back: " + ex.Message;
        }
        finally
        {
            IsFetching = false;
        }
    }
    
    [RelayCommand]
    private async Task TakeCoverFromDisk()
    {
        if (PickCover == null) return;
        try
        {
            byte[]? bytes = await PickCover();
            // A null answer leaves the form as it was, with no status.
            if (bytes == null) return;
            // Checked before decoding, so an image Avalonia could show but the tag cannot hold
            // never reaches Artwork.
            if (!IsJpegOrPng(bytes))
            {
                ArtworkStatus = "That is not a JPEG or a PNG, which is all an mp3 tag carries";
                return;
            }
            using MemoryStream stream = new(bytes);
            Bitmap bitmap = new(stream);
            Artwork = bytes;
            Cover?.Dispose();
            Cover = bitmap;
            ArtworkStatus = $"Cover taken from disk ({Size(bytes.Length)}) — saved with the track";
        }
        catch (Exception ex)
        {
            ArtworkStatus = "Could not read that file: " + ex.Message;
        }
    }

    /// <summary>
    /// Only the formats an mp3 tag can carry take the cover well. Everything else is
    /// refused here, where there is still an error to show.
    /// </summary>
    private static bool IsJpegOrPng(byte[] image) =>
        image.Length > 8 &&
        ((image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47) ||   // PNG
         (image[0] == 0xFF && image[1] == 0xD8));                                            // JPEG

    /// <summary>
    /// Below 1 MB the size is whole kilobytes, so 512000 bytes reads "500 kB". From 1048576 bytes
    /// up it is megabytes to one decimal, so 1048576 reads "1.0 MB".
    /// </summary>
    private static string Size(int bytes) =>
        bytes >= 1024 * 1024 ? $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1024.0:0} kB";

    /// <summary>
    /// The id to ask the cover services about: the one the form already
    /// holds for its album when there is one, else one looked up now.
    /// </summary>
    private async Task<string?> ReleaseGroupIdAsync()
    {
        // This is null once the album title differs from the one the id was found under, so a
        // retyped album triggers a fresh lookup.
        if (!string.IsNullOrEmpty(AlbumMusicBrainzId))
        {
            return AlbumMusicBrainzId;
        }

        // Returning null here sends FetchCover on to the by-name Last.fm path.
        if (library is null || string.IsNullOrWhiteSpace(ArtistName) || string.IsNullOrWhiteSpace(Title))
        {
            return null;
        }

        ArtworkStatus = "Asking MusicBrainz which record this is…";

        // Exceptions are not caught here; FetchCover's catch reports them.
        AlbumMatchDto? match = await library.LookUpAlbumAsync(ArtistName.Trim(), Title.Trim());
        if (match is null)
        {
            return null;
        }

        // Speak for the form: the ids, the album, and the year where one
        // was found.
        albumId = match.ReleaseGroupId;
        // The same order as in RunLookUpAsync: the ids are paired first, so AlbumMusicBrainzId
        // matches the title set just after.
        albumIdTitle = match.Title;
        artistId = match.ArtistId;
        artistIdName = ArtistName;
        AlbumTitle = match.Title;
        if (match.Year > 0)
        {
            Year = match.Year.ToString();
        }

        return match.ReleaseGroupId;
    }

    /// <summary>
    /// True once the track has a title and an artist; the album may be empty.
    /// </summary>
    public bool CanSave =>
        !string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(ArtistName);

    /// <summary>
    /// Whether the form differs from the tags it was opened on, or carries a
    /// new cover. The raw text is compared against the track's own values,
    /// the ones the form was filled with.
    /// </summary>
    public bool HasChanged =>
        Artwork is not null ||
        Title != Track.Title ||
        ArtistName != Track.ArtistName ||
        AlbumTitle != Track.AlbumTitle ||
        YearNumber != Track.Year ||
        Comment != Track.Comment;

    /// <summary>
    /// Any text that is not a whole number from 1 to 2999 counts as 0. "1999" gives 1999, while
    /// "abc", "0" or "3000" give 0.
    /// </summary>
    public int YearNumber =>
        int.TryParse(Year?.Trim(), out int year) && year is > 0 and < 3000 ? year : 0;

    /// <summary>
    /// The form as the request sends it. Artwork travels alongside: null
    /// leaves the cover the file already has, bytes put them on it.
    /// </summary>
    public TrackEditDto ToEdit() => new(
        Title.Trim(),
        ArtistName.Trim(),
        AlbumTitle.Trim(),
        YearNumber,
        Comment ?? string.Empty,
        ArtistMusicBrainzId,
        AlbumMusicBrainzId,
        Artwork);
}
