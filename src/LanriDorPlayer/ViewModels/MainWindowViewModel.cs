using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriDor.Contracts;
using LanriDor.Player.Services;
using Serilog.Core;

namespace LanriDor.Player.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly ILibraryService library;
    private readonly IPlaybackService playback;
    private readonly IThemeService theme;
    private readonly IMprisService mpris;
    private readonly IPlaybackStateService playbackState;
    private readonly IPlayerStateStore playerState;
    private readonly Logger logger;
    private int loadGeneration;
    private int albumGeneration;
    private int coverGeneration;
    private int panelCoverGeneration;
    private int backdropGeneration;
    private bool isSeeking;
    private string? artUrl;
    private CancellationTokenSource? scanCancellation;

    public MainWindowViewModel(ILibraryService library, IPlaybackService playback, IThemeService theme, IMprisService mpris, IPlaybackStateService playbackState, IPlayerStateStore playerState, Logger logger)
    {
        this.library = library;
        this.playback = playback;
        this.theme = theme;
        this.mpris = mpris;
        this.playbackState = playbackState;
        this.playerState = playerState;
        this.logger = logger;
        isLightTheme = theme.Current == ThemeChoice.Light;
        // Set through the fields, so the change handlers do not run at construction. The theme is
        // not re-applied and the stored floor is not written back.
        minimumStars = playerState.Current.MinimumStars ?? 0;
        playback.Progress += OnProgress;
        playback.TrackEnded += OnTrackEnded;
        playback.PauseChanged += OnPauseChanged;
        playback.Failed += OnFailed;
        // Media-control requests are posted to the UI thread because the commands they run change
        // bound properties.
        mpris.PlayPauseRequested += (_, _) => OnUi(() => PlayPauseCommand.Execute(null));
        // Play and Pause map onto the one toggle, so each runs it only when that toggle would move
        // toward the asked-for state. A repeated Pause does not resume.
        mpris.PlayRequested += (_, _) => OnUi(() => { if (!IsPlaying || IsPaused) PlayPauseCommand.Execute(null); });
        mpris.PauseRequested += (_, _) => OnUi(() => { if (IsPlaying && !IsPaused) PlayPauseCommand.Execute(null); });
        mpris.StopRequested += (_, _) => OnUi(() => StopCommand.Execute(null));
        mpris.NextRequested += (_, _) => OnUi(() => NextCommand.Execute(null));
        mpris.PreviousRequested += (_, _) => OnUi(() => PreviousCommand.Execute(null));
        mpris.SeekRequested += (_, seconds) => OnUi(() => SeekTo(seconds));
        // The desktop's level runs from 0 to 1 and the player's from 0 to 100. For example, 0.5
        // becomes 50, and 1.3 is held at 100.
        mpris.VolumeRequested += (_, level) => OnUi(() => Volume = Math.Clamp(level * 100, 0, 100));
        mpris.RaiseRequested += (_, _) => OnUi(() => RaiseRequested?.Invoke(this, EventArgs.Empty));
        mpris.QuitRequested += (_, _) => OnUi(() => QuitRequested?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// The desktop's media controls asking for the player to be brought forward. Raising a window is
    /// something only the window can do.
    /// </summary>
    public event EventHandler? RaiseRequested;

    /// <summary>
    /// The desktop's media controls asking the player to end altogether. Only the window can shut the
    /// app down.
    /// </summary>
    public event EventHandler? QuitRequested;

    private static void OnUi(Action action) => Avalonia.Threading.Dispatcher.UIThread.Post(action);

    private void SeekTo(double seconds)
    {
        if (PlayingTrack is null) return;
        // With no known duration the upper bound is the request itself, or 0 for a negative one, so
        // only a negative time is clamped. With a 240 s track, 300 becomes 240.
        Position = Math.Clamp(seconds, 0, Duration > 0 ? Duration : Math.Max(seconds, 0));
        playback.Seek(Position);
        PublishToDesktop();
    }

    /// <summary>
    /// Saying, to whatever the desktop has a panel on, what is playing now — the sleeve, what the
    /// track is, how far in it is — and whether it is going at all. Done on every change rather
    /// than on a timer.
    /// </summary>
    private void PublishToDesktop()
    {
        var track = PlayingTrack;
        // The volume goes back to the 0 to 1 range. The last two flags are set only while a track
        // is loaded.
        mpris.Update(new MprisState(
            track is null ? MprisStatus.Stopped : IsPaused ? MprisStatus.Paused : MprisStatus.Playing,
            track is null ? null : new MprisTrack(track.Track.Id, track.Title, track.ArtistName, track.AlbumTitle, Duration, artUrl),
            Position,
            Volume / 100,
            track is not null,
            track is not null));
    }

    /// <summary>
    /// Opens the editor window for a track and returns whether the editor was confirmed. The app
    /// shell supplies it.
    /// </summary>
    public Func<TrackEditViewModel, Task<bool>>? ShowTrackEditor { get; set; }

    /// <summary>
    /// Asks a question and waits for the answer — the shell's. Returns true when it is confirmed.
    /// </summary>
    public Func<string, Task<bool>>? Confirm { get; set; }

    /// <summary>
    /// Asks the person to sign in — the shell's. Returns true when they did.
    /// </summary>
    public Func<LoginViewModel, Task<bool>>? ShowLogin { get; set; }

    /// <summary>
    /// Brings a track's row into view — the shell's, which is the window. The model cannot do it
    /// itself: it is the grid that is to show the row.
    /// </summary>
    public Action<TrackViewModel>? BringTrackIntoView { get; set; }

    /// <summary>
    /// Opens the panel that takes the library's attention — the shell's.
    /// </summary>
    public Action<AttentionViewModel>? ShowAttention { get; set; }

    [ObservableProperty] private bool isScanning;
    [ObservableProperty] private bool canFill;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowGridTrackButtons))] private bool canCurate;
    [ObservableProperty] private double scanPercent;
    public ObservableCollection<CollectionDto> Collections { get; } = new();
    public ObservableCollection<AlbumViewModel> Albums { get; } = new();
    [ObservableProperty] private string status = string.Empty;
    public ObservableCollection<ScanReportLine> ScanReport { get; } = new();
    [ObservableProperty] private string scanReportTitle = string.Empty;
    [ObservableProperty] private string scanReportCurrent = string.Empty;

    public ObservableCollection<VolumeViewModel> Volumes { get; } = new();
    public ObservableCollection<ArtistViewModel> Artists { get; } = new();
    public ObservableCollection<TrackViewModel> Tracks { get; } = new();
    [ObservableProperty] private VolumeViewModel? selectedVolume;
    [ObservableProperty] private ArtistViewModel? selectedArtist;
    [ObservableProperty] private bool isArtistView;
    [ObservableProperty] private bool sortArtistsByTrackCount;
    private bool isSortingArtists;

    [ObservableProperty] private TrackViewModel? selectedTrack;
    [ObservableProperty] private TrackViewModel? playingTrack;
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private bool isPaused;
    [ObservableProperty] private double position;
    [ObservableProperty] private double duration;
    [ObservableProperty] private bool isLoadingTracks;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCollectionChoice)), NotifyPropertyChangedFor(nameof(HasVolumes)), NotifyPropertyChangedFor(nameof(HasAlbums)), NotifyPropertyChangedFor(nameof(LeftHeader))]
    private CollectionDto? selectedCollection;
    private bool isChoosingCollection;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AlbumHeader))]
    private AlbumViewModel? selectedAlbum;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowGridTrackButtons))]
    private bool isGridView;
    [ObservableProperty] private bool showScanReport;
    [ObservableProperty] private bool isLightTheme;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MinimumStarsText)), NotifyPropertyChangedFor(nameof(MinimumStarsTip))]
    private int minimumStars;
    [ObservableProperty] private Bitmap? cover;
    [ObservableProperty] private Bitmap? backdrop;
    [ObservableProperty] private Bitmap? selectedCover;
    private AttentionViewModel? attention;
    private Dictionary<int, int> ratings = new();
    [ObservableProperty] private double volume = 100;

    /// <summary>
    /// Whether the chooser is worth showing at all — a library of one kind has none.
    /// </summary>
    public bool HasCollectionChoice => Collections.Count > 1;

    /// <summary>
    /// Before any collection is chosen, the library counts as laid out in volumes.
    /// </summary>
    public bool HasVolumes => SelectedCollection is null || SelectedCollection.Shape == CollectionShapes.Volumes;
    public bool HasAlbums => SelectedCollection?.Shape == CollectionShapes.Albums;
    public string AlbumHeader => SelectedArtist is { IsWholeCollection: false } artist ? artist.Name : "Albums";
    public bool ShowGridTrackButtons => IsGridView && CanCurate;
    public string MinimumStarsText => MinimumStars > 0 ? $"{MinimumStars}+" : "all";
    public string MinimumStarsTip => MinimumStars > 0 ? $"Only play tracks rated {MinimumStars} or more. A track you have not rated is not skipped." : "Play everything, whatever it is rated";

    /// <summary>
    /// The tracks that can play next once the current one is done: the player's own order, which the
    /// rating floor skips through.
    /// </summary>
    private List<TrackViewModel> queue = new();
    private string queueName = string.Empty;
    /// <summary>
    /// -1 means no queue yet.
    /// </summary>
    private int queueIndex = -1;

    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// MinValue lets the first report through the throttle.
    /// </summary>
    private DateTime lastProgressShown = DateTime.MinValue;

    private static readonly TimeSpan StateSaveInterval = TimeSpan.FromSeconds(5);
    private DateTime lastStateSaved = DateTime.MinValue;

    /// <summary>
    /// Signs in. Shows the login window only when the library could not connect on its own.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        try
        {
            // Only a false result leads to the login window; an exception ends the attempt.
            if (await library.ConnectAsync())
            {
                CanCurate = library.IsAdmin;
                return true;
            }
        }
        catch (Exception e)
        {
            logger.Error(e, e.Message);
            Status = e.Message;
            return false;
        }

        if (ShowLogin is null)
        {
            Status = "Not signed in.";
            return false;
        }

        var login = new LoginViewModel(library);
        if (!await ShowLogin(login))
        {
            Status = "Not signed in — nothing can be read until you are.";
            return false;
        }
        CanCurate = library.IsAdmin;
        return true;
    }

    /// <summary>
    /// The whole list again — for when the server may have changed it without this window knowing.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            await LoadCollectionsAsync();
            var collectionId = SelectedCollection?.Id;
            // Ratings are read per collection; with none chosen there are none.
            ratings = collectionId is { } collection ? await library.GetRatingsAsync(collection) : new();
            var volumes = await library.GetVolumesAsync(collectionId);
            // Kept before clearing so the same volume can be selected again after the reload.
            var selected = SelectedVolume?.Number;
            Volumes.Clear();
            foreach (var volume in volumes)
                Volumes.Add(new VolumeViewModel(volume));
            Status = !HasVolumes
                ? $"{SelectedCollection?.TrackCount ?? 0} tracks"
                : Volumes.Count == 0 ? "The library is empty — scan it to fill it" : $"{Volumes.Count} volumes";
            SelectedVolume = Volumes.FirstOrDefault(volume => volume.Number == selected) ?? Volumes.FirstOrDefault();

            var artists = await library.GetArtistsAsync(collectionId);
            var selectedArtistId = SelectedArtist?.Id;
            Artists.Clear();
            foreach (var artist in artists)
                Artists.Add(new ArtistViewModel(artist));
            // The whole-collection row is inserted after sorting, so it lands first, above every
            // artist.
            SortArtists();
            if (!HasVolumes && SelectedCollection is { } chosen)
                Artists.Insert(0, new ArtistViewModel(new ArtistDto(ArtistViewModel.WholeCollection, chosen.Name, chosen.TrackCount)));
            SelectedArtist = Artists.FirstOrDefault(artist => artist.Id == selectedArtistId) ?? Artists.FirstOrDefault();
            // Not awaited; the pictures fill in while the lists are used.
            LoadVolumeCoversAsync();
            if (HasAlbums)
                await LoadAlbumsAsync();
            if (IsArtistView)
                LoadArtistCoversAsync();
        }
        catch (Exception e)
        {
            logger.Error(e, e.Message);
            Status = "Unable to read the library: " + e.Message;
        }
    }

    private async Task LoadCollectionsAsync()
    {
        var chosen = SelectedCollection?.Id;
        var collections = await library.GetCollectionsAsync();
        Collections.Clear();
        foreach (var collection in collections)
            Collections.Add(collection);
        OnPropertyChanged(nameof(HasCollectionChoice));
        // The flag keeps OnSelectedCollectionChanged from treating this as a pick, which would
        // stop playback, empty every list and start a second load in the middle of this one. The
        // finally resets it even when the setter throws.
        isChoosingCollection = true;
        try
        {
            SelectedCollection = Collections.FirstOrDefault(one => one.Id == chosen) ?? Collections.FirstOrDefault();
        }
        finally
        {
            isChoosingCollection = false;
        }
        // A collection not laid out in volumes can only be listed by artist.
        if (!HasVolumes) IsArtistView = true;
    }

    /// <summary>
    /// Where the last session stopped: the track heard last, taken up from where it was left, in the
    /// collection it belongs to.
    /// </summary>
    public async Task ResumeAsync()
    {
        // Asked with no collection, unlike CueAsync, which asks for the place within one
        // collection.
        if (await playbackState.LoadAsync(null) is not { } state) return;
        var (id, position) = state;
        try
        {
            var track = await library.GetTrackByIdAsync(id);
            if (track is null) return;
            if (!await OpenCollectionAsync(track)) return;
            // A resumed session plays; a cued collection waits paused.
            await ShowAsync(track, position, paused: false);
        }
        catch (Exception e)
        {
            // A session that cannot be resumed is logged only; the player starts empty.
            logger.Debug("Unable to resume the last session: " + e.Message);
        }
    }

    /// <summary>
    /// The last place left in the collection about to be shown: its list, its track, and the mark
    /// on that track, cued but paused.
    /// </summary>
    private async Task CueAsync()
    {
        if (SelectedCollection is not { } collection) return;
        try
        {
            if (await playbackState.LoadAsync(collection.Id) is not { } state) return;
            var (id, position) = state;
            var track = await library.GetTrackByIdAsync(id);
            if (track is null) return;
            await ShowAsync(track, position, paused: true);
        }
        catch (Exception e)
        {
            logger.Debug("Unable to take up " + collection.Name + " where it was left: " + e.Message);
        }
    }

    private async Task ShowAsync(TrackDto track, double position, bool paused)
    {
        if (!await OpenListAsync(track)) return;
        await LoadTracksAsync();
        // A track that is no longer in its list is not played.
        if (Tracks.FirstOrDefault(item => item.Track.Id == track.Id) is not { } row) return;
        SelectedTrack = row;
        Play(row, position, paused);
    }

    /// <summary>
    /// Goes to the collection a track belongs to — and only when it is not the one already there.
    /// Returns false when the track is not among the loaded collections.
    /// </summary>
    private async Task<bool> OpenCollectionAsync(TrackDto track)
    {
        // A track with no collection, or already in the current one, needs no reload.
        if (track.CollectionId is not { } collectionId || collectionId == SelectedCollection?.Id) return true;
        if (Collections.FirstOrDefault(one => one.Id == collectionId) is not { } collection) return false;
        // The same guard as in LoadCollectionsAsync. What OnSelectedCollectionChanged would do
        // follows by hand, but with LoadAsync rather than EnterAsync, so the collection's own cued
        // place does not replace the track being resumed.
        isChoosingCollection = true;
        try { SelectedCollection = collection; } finally { isChoosingCollection = false; }
        OnPropertyChanged(nameof(LeftGlyph));
        OnPropertyChanged(nameof(LeftTip));
        LeaveCollection();
        await LoadAsync();
        return true;
    }

    /// <summary>
    /// Goes to the list the track is in — its album in a collection that has them, its artist
    /// otherwise, the volume when there is no artist either. Returns false when the track cannot be
    /// found there.
    /// </summary>
    private async Task<bool> OpenListAsync(TrackDto track)
    {
        if (HasAlbums)
        {
            IsArtistView = true;
            SelectedArtist = Artists.FirstOrDefault(artist => artist.Id == track.ArtistId);
            if (SelectedArtist is null) return false;
            // Setting the artist may already have started an album load. This awaited one bumps
            // albumGeneration, so the earlier result is dropped and the albums are in place before
            // the album is looked up.
            await LoadAlbumsAsync();
            SelectedAlbum = Albums.FirstOrDefault(album => album.Id == track.AlbumId);
            return SelectedAlbum is not null;
        }
        if (!HasVolumes)
        {
            IsArtistView = true;
            SelectedArtist = Artists.FirstOrDefault(artist => artist.IsWholeCollection);
            return SelectedArtist is not null;
        }
        IsArtistView = false;
        SelectedVolume = Volumes.FirstOrDefault(volume => volume.Number == track.Volume);
        return SelectedVolume is not null;
    }

    /// <summary>
    /// Brings the track that is playing into the list — but only when it is in the one on screen,
    /// which it is not when it has just been played from another volume or artist. Done when the
    /// list has been laid out, since a freshly shown grid is not measured until then.
    /// </summary>
    private void ShowPlayingTrack()
    {
        if (PlayingTrack is not { } playing || BringTrackIntoView is null) return;
        if (Tracks.FirstOrDefault(item => item.Track.Id == playing.Track.Id) is not { } row) return;
        // Background priority puts the scroll after layout, once the freshly shown grid has been
        // measured.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => BringTrackIntoView?.Invoke(row),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private async Task LoadAlbumCoversAsync(int generation)
    {
        try
        {
            // A snapshot, because Albums can be cleared and refilled during an await. The
            // generation check ends the loop once that has happened.
            foreach (var album in Albums.ToList())
            {
                if (generation != albumGeneration) return;
                var cover = await library.GetAlbumCoverAsync(album.Id);
                // The albums were released and replaced while it was fetched; nothing else will hold it.
                if (generation != albumGeneration)
                {
                    cover?.Dispose();
                    return;
                }
                album.Cover = cover;
            }
        }
        catch (Exception e)
        {
            logger.Debug("Unable to read the album covers: " + e.Message);
        }
    }

    /// <summary>
    /// Releases the albums' covers on the UI thread, which is the one that owns them.
    /// </summary>
    private static void ReleaseAlbumCovers(IEnumerable<AlbumViewModel> albums)
    {
        // The list is built now, not lazily, because the caller clears Albums right after. A
        // deferred query would then find nothing to release.
        var covers = albums.Select(album => album.Cover).OfType<Bitmap>().ToList();
        if (covers.Count == 0) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => covers.ForEach(cover => cover.Dispose()),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Every volume's picture, each shown the moment it is there — the squares beside their names.
    /// Nothing waits for them.
    /// </summary>
    private async Task LoadVolumeCoversAsync()
    {
        try
        {
            // A snapshot, since the volumes can be reloaded while a picture is being fetched.
            foreach (var volume in Volumes.ToList())
                volume.Cover = await library.GetVolumeImageAsync(volume.Number, LibraryService.VolumeImageWidth);
        }
        catch (Exception e)
        {
            logger.Debug("Unable to read the volume pictures: " + e.Message);
        }
    }

    /// <summary>
    /// Every artist's picture that is not there yet, each shown the moment it is there. Nothing
    /// waits for them.
    /// </summary>
    private async Task LoadArtistCoversAsync()
    {
        try
        {
            var artists = Artists.ToList();
            // When every artist already has a picture, nothing is fetched. Switching back to
            // artists then costs nothing.
            if (artists.TrueForAll(artist => artist.Cover is not null)) return;
            foreach (var artist in artists)
            {
                if (artist.Cover is not null) continue;
                // The whole-collection row shows the collection's own image.
                artist.Cover = artist.IsWholeCollection
                    ? SelectedCollection is { } collection ? await library.GetCollectionImageAsync(collection.Id, LibraryService.ArtistImageWidth) : null
                    : await library.GetArtistImageAsync(artist.Id);
            }
        }
        catch (Exception e)
        {
            logger.Debug("Unable to read the artist pictures: " + e.Message);
        }
    }

    private async Task EnterAsync()
    {
        await LoadAsync();
        await CueAsync();
    }

    private void LeaveCollection()
    {
        // Stop comes first so the position saved is that of the collection being left.
        Stop();
        SelectedTrack = null;
        SelectedAlbum = null;
        SelectedArtist = null;
        SelectedVolume = null;
        // The covers are taken before the rows go, and the album cover loop is stopped; after Clear
        // they could not be released.
        ReleaseCovers(Tracks);
        ++albumGeneration;
        ReleaseAlbumCovers(Albums);
        Tracks.Clear();
        Albums.Clear();
        Artists.Clear();
        Volumes.Clear();
        // The headers read state that is cleared here without its own notifications.
        OnPropertyChanged(nameof(TrackHeader));
        OnPropertyChanged(nameof(AlbumHeader));
    }

    /// <summary>
    /// The artists shown alphabetically or busiest first, depending on the switch. Nothing is downloaded —
    /// both bits of information are already in each artist's row.
    /// </summary>
    private void SortArtists()
    {
        if (Artists.Count == 0) return;
        var ordered = SortArtistsByTrackCount
            ? Artists.OrderByDescending(artist => artist.TrackCount).ThenBy(artist => artist.Name, StringComparer.CurrentCultureIgnoreCase).ToList()
            : Artists.OrderBy(artist => artist.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var selected = SelectedArtist;
        // While the list is refilled and the selection restored, OnSelectedArtistChanged must not
        // treat the reshuffle as a new pick and reload.
        isSortingArtists = true;
        try
        {
            Artists.Clear();
            foreach (var artist in ordered)
                Artists.Add(artist);
            SelectedArtist = selected;
        }
        finally
        {
            isSortingArtists = false;
        }
    }

    /// <summary>
    /// The albums of the selected artist, or of the whole collection, in a collection that has them.
    /// </summary>
    private async Task LoadAlbumsAsync()
    {
        // The counter goes up before the old albums are released and cleared. A cover loop still
        // running for them stops at its next generation check.
        var generation = ++albumGeneration;
        ReleaseAlbumCovers(Albums);
        Albums.Clear();
        // Clearing the album makes LoadTracksAsync empty the track list, since an album collection
        // shows no tracks without an album.
        SelectedAlbum = null;
        OnPropertyChanged(nameof(AlbumHeader));
        if (!HasAlbums || SelectedCollection is not { } collection) return;
        try
        {
            var albums = SelectedArtist is { IsWholeCollection: false } artist
                ? await library.GetArtistAlbumsAsync(artist.Id, collection.Id)
                : await library.GetCollectionAlbumsAsync(collection.Id);
            // A newer album load has started meanwhile, so this result is dropped.
            if (generation != albumGeneration) return;
            foreach (var album in albums)
                Albums.Add(new AlbumViewModel(album));
            SelectedAlbum = null;
            LoadAlbumCoversAsync(generation);
        }
        catch (Exception e)
        {
            logger.Error(e, e.Message);
            Status = "Unable to read the albums: " + e.Message;
        }
    }

    /// <summary>
    /// The tracks of whatever is selected — the album, the artist, the whole collection or the volume —
    /// shown at once, with their tags and covers filled in afterwards.
    /// </summary>
    private async Task LoadTracksAsync()
    {
        // Each load bumps the counter first. Any earlier load still awaiting its tracks, tags or
        // covers sees that it is superseded and drops what it fetched.
        var generation = ++loadGeneration;
        ReleaseCovers(Tracks);
        Tracks.Clear();
        OnPropertyChanged(nameof(TrackHeader));
        var albumId = HasAlbums ? SelectedAlbum?.Id : null;
        // In a collection with albums and none chosen, the track list stays empty.
        if (HasAlbums && albumId is null) return;
        // A non-null album id means an album is selected, so the title is there.
        var name = HasAlbums ? SelectedAlbum!.Title : SelectedName;
        if (name is null) return;
        // The selection is copied before any await, so the track request and the tag request below
        // ask about the same list even if the selection moves meanwhile. A move bumps
        // loadGeneration and this result is discarded.
        var artistView = IsArtistView;
        // An artist id of 0 is the whole-collection row inserted by LoadAsync. With a collection
        // chosen, it reads every track in the collection rather than one artist's.
        var artistId = SelectedArtist?.Id ?? 0;
        var volumeNumber = SelectedVolume?.Number ?? 0;
        IsLoadingTracks = true;
        try
        {
            var collectionId = SelectedCollection?.Id;
            var tracks = albumId is { } album
                ? await library.GetAlbumTracksAsync(album, collectionId)
                : artistView
                    ? artistId == ArtistViewModel.WholeCollection && collectionId is { } whole
                        ? await library.GetCollectionTracksAsync(whole)
                        : await library.GetArtistTracksAsync(artistId, collectionId)
                    : await library.GetVolumeTracksAsync(volumeNumber, collectionId);
            // A newer load began during the request; its rows win.
            if (generation != loadGeneration) return;

            var items = tracks.Select(track => new TrackViewModel(track)).ToList();
            foreach (var item in items)
            {
                // The new rows are fresh objects, so the playing mark is matched by track id.
                item.IsPlaying = PlayingTrack is not null && item.Track.Id == PlayingTrack.Track.Id;
                // Unrated tracks are absent from ratings and read as 0 stars.
                item.Stars = ratings.GetValueOrDefault(item.Track.Id);
                Tracks.Add(item);
            }
            OnPropertyChanged(nameof(TrackHeader));
            ShowPlayingTrack();
            var missing = items.Count(item => !item.Exists);
            Status = missing == 0 ? $"{items.Count} tracks" : $"{items.Count} tracks, {missing} missing on disk";

            // The tag read mirrors the branch above, so the tags come from the same album, volume,
            // artist or collection as the tracks.
            var reading = albumId is { } albumTags
                ? library.GetAlbumTagsAsync(albumTags, collectionId)
                : !artistView
                    ? library.GetVolumeTagsAsync(volumeNumber, collectionId)
                    : artistId == ArtistViewModel.WholeCollection && collectionId is { } wholeTags
                        ? library.GetCollectionTagsAsync(wholeTags)
                        : library.GetArtistTagsAsync(artistId, collectionId);
            // Not awaited: the rows show at once and the tags and covers fill in after.
            FillDetailsAsync(items, generation, reading);
        }
        catch (Exception e)
        {
            logger.Error(e, e.Message);
            Status = "Unable to read " + name + ": " + e.Message;
        }
        finally
        {
            // Only the newest load clears the spinner; an older load finishing late must not
            // switch it off while a newer one is still running.
            if (generation == loadGeneration)
                IsLoadingTracks = false;
        }
    }

    private async Task FillDetailsAsync(List<TrackViewModel> items, int generation, Task<Dictionary<int, TagDto>> reading)
    {
        try
        {
            await FillTagsAsync(items, generation, reading);
            // Covers are fetched only for the grid; OnIsGridViewChanged fetches them when the grid
            // is switched on.
            if (generation == loadGeneration && IsGridView)
                await FillCoversAsync(items, generation);
        }
        catch (Exception e)
        {
            logger.Error(e, e.Message);
        }
    }

    private async Task FillTagsAsync(List<TrackViewModel> items, int generation, Task<Dictionary<int, TagDto>> reading)
    {
        var tags = await reading;
        if (generation != loadGeneration) return;
        foreach (var item in items)
        {
            if (!tags.TryGetValue(item.Track.Id, out var tag)) continue;
            item.Duration = tag.Duration;
            item.Year = tag.Year;
            item.Comment = tag.Comment;
        }
    }

    private async Task FillCoversAsync(List<TrackViewModel> items, int generation)
    {
        foreach (var item in items)
        {
            // Rows already holding a cover are skipped, so turning the grid on again fetches only
            // what is missing.
            if (item.Cover is not null) continue;
            var bitmap = await library.GetTrackCoverAsync(item.Track.Id);
            if (generation != loadGeneration)
            {
                // The load was superseded, so the bitmap is released here; nothing else will hold
                // it.
                bitmap?.Dispose();
                return;
            }
            item.Cover = bitmap;
        }
    }

    public string TrackHeader
    {
        get
        {
            var name = SelectedName;
            // For example, a list named "Blue" with one row reads "Blue — 1 track", and with 12
            // rows "Blue — 12 tracks".
            return name is null ? (IsArtistView ? "Select an artist" : "Select a volume") : $"{name} — {Tracks.Count} track{(Tracks.Count == 1 ? string.Empty : "s")}";
        }
    }

    /// <summary>
    /// What the tracks are about to the left: the selected volume, or the selected artist.
    /// </summary>
    private string? SelectedName => IsArtistView ? SelectedArtist?.Name : SelectedVolume?.Title;

    public string LeftHeader => IsArtistView ? "Artists" : "Volumes";
    /// <summary>
    /// U+FE0E asks for the text form of a symbol, so these glyphs do not render as colour emoji.
    /// </summary>
    public string LeftGlyph => IsArtistView ? "▤\uFE0E" : "♫\uFE0E";
    public string LeftTip => IsArtistView ? "Show the volumes" : "Show the artists";
    public string SortGlyph => SortArtistsByTrackCount ? "A↓\uFE0E" : "#↓\uFE0E";
    public string SortTip => SortArtistsByTrackCount ? "Sort the artists by name" : "Sort the artists by number of tracks";
    public string ScanGlyph => IsScanning ? "⏹\uFE0E" : "↻\uFE0E";
    public string ViewGlyph => IsGridView ? "☰\uFE0E" : "▦\uFE0E";
    public string ViewTip => IsGridView ? "Show the tracks as a table" : "Show the tracks as a grid of covers";
    public string ScanTip => IsScanning ? "Stop (what has been found and fetched so far is kept)" : "Scan the library, look the albums up at MusicBrainz, top the short volumes up out of the overflow, and fetch each artist's picture from fanart.tv";

    public bool HasPlayingTrack => PlayingTrack is not null;
    public bool HasSelectedTrack => SelectedTrack is not null;
    public bool HasCover => Cover is not null;
    public bool HasSelectedCover => SelectedCover is not null;
    public bool HasBackdrop => Backdrop is not null;
    public bool HasStatus => !string.IsNullOrEmpty(Status);
    public string ThemeGlyph => IsLightTheme ? "☾\uFE0E" : "☀\uFE0E";
    public string ThemeTip => IsLightTheme ? "Switch to the dark theme" : "Switch to the light theme";
    public string PositionText => TimeFormat.Format(Position);
    public string DurationText => Duration > 0 ? TimeFormat.Format(Duration) : "--:--";
    /// <summary>
    /// The play glyph shows when stopped or paused.
    /// </summary>
    public string PlayPauseGlyph => !IsPlaying || IsPaused ? "▶\uFE0E" : "⏸\uFE0E";
    public string NowPlaying => PlayingTrack is null
        ? "Nothing playing"
        : $"{PlayingTrack.Number:000}   {PlayingTrack.ArtistName} — {PlayingTrack.Title}";
    public string NowPlayingVolume => PlayingTrack is null
        ? string.Empty
        : queueName;

    private async Task LoadBackdropAsync(TrackViewModel? track)
    {
        // Only the newest backdrop request is shown; a late one is released unseen.
        var generation = ++backdropGeneration;
        Bitmap? bitmap = track is null ? null : await library.GetBackdropAsync(track.Track.ArtistId);
        if (generation != backdropGeneration)
        {
            bitmap?.Dispose();
            return;
        }
        var previous = Backdrop;
        Backdrop = bitmap;
        if (previous is not null)
            Avalonia.Threading.Dispatcher.UIThread.Post(previous.Dispose,
                Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// What the left panel shows for whatever is selected there — an artist's picture or a volume's
    /// own. Called when the selection changes.
    /// </summary>
    private async Task LoadSelectedCoverAsync()
    {
        // The same rule as the backdrop: only the newest panel picture is kept.
        var generation = ++panelCoverGeneration;
        Bitmap? bitmap = IsArtistView
            ? SelectedArtist is { } artist
                ? artist.IsWholeCollection
                    ? SelectedCollection is { } collection ? await library.GetCollectionImageAsync(collection.Id, LibraryService.VolumePanelWidth) : null
                    : await library.GetArtistPortraitAsync(artist.Id, LibraryService.VolumePanelWidth)
                : null
            : SelectedVolume is { } volume ? await library.GetVolumeImageAsync(volume.Number, LibraryService.VolumePanelWidth) : null;
        if (generation != panelCoverGeneration)
        {
            bitmap?.Dispose();
            return;
        }
        var previous = SelectedCover;
        SelectedCover = bitmap;
        if (previous is not null)
            Avalonia.Threading.Dispatcher.UIThread.Post(previous.Dispose,
                Avalonia.Threading.DispatcherPriority.Background);
    }

    [RelayCommand]
    private void ToggleView() => IsGridView = !IsGridView;

    [RelayCommand]
    private void ToggleLeft() => IsArtistView = !IsArtistView;

    /// <summary>
    /// Opens the library's attention — what the scan wants decided — and loads it.
    /// </summary>
    [RelayCommand]
    private async Task OpenAttention()
    {
        if (ShowAttention is null) return;
        // One attention model is made and reused on every opening.
        var attention = this.attention ??= new AttentionViewModel(library);
        ShowAttention(attention);
        await attention.LoadAsync();
    }

    /// <summary>Reads the playing track's cover, for the player's own picture.</summary>
    private async Task LoadCoverAsync(TrackViewModel? track)
    {
        var generation = ++coverGeneration;
        if (track is null)
        {
            // The generation is checked when the posted action runs, not now. A cover load that
            // started later and has already finished is not blanked by this earlier null.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (generation == coverGeneration) SetCover(null); });
            return;
        }
        var bytes = await library.GetCoverAsync(track.Track.Id);
        if (generation != coverGeneration)
        {
            bytes?.Dispose();
            return;
        }
        SetCover(bytes);
    }

    /// <summary>
    /// Shows a cover in the player and hands it to the desktop's panel, releasing the one it replaces.
    /// </summary>
    private void SetCover(Bitmap? bitmap)
    {
        var previous = Cover;
        Cover = bitmap;
        // The file is written before publishing so the desktop receives the new picture's address.
        artUrl = WriteArtwork(bitmap);
        PublishToDesktop();
        if (previous is not null)
            Avalonia.Threading.Dispatcher.UIThread.Post(previous.Dispose,
                Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Writes the cover to a file the desktop can read, and returns where it is — with the time on
    /// the end so a new picture under the same name is read again.
    /// </summary>
    private string? WriteArtwork(Bitmap? bitmap)
    {
        if (bitmap is null) return null;
        try
        {
            // The per-user runtime directory when set, the temp directory otherwise.
            var folder = Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Path.GetTempPath(), "lanridor-player");
            Directory.CreateDirectory(folder);
            // One fixed file, overwritten for every cover.
            var file = Path.Combine(folder, "cover.png");
            bitmap.Save(file);
            // The tick count makes each address differ, so the desktop reads the overwritten file
            // again.
            return $"file://{file}?{DateTime.UtcNow.Ticks}";
        }
        catch (Exception e)
        {
            logger.Debug("Unable to write the artwork for the desktop: " + e.Message);
            return null;
        }
    }

    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(ScanGlyph));
        OnPropertyChanged(nameof(ScanTip));
    }

    partial void OnSelectedVolumeChanged(VolumeViewModel? value)
    {
        OnPropertyChanged(nameof(TrackHeader));
        // In artist view the artist decides the list, so a volume change there loads nothing.
        if (!IsArtistView)
        {
            LoadSelectedCoverAsync();
            LoadTracksAsync();
        }
    }

    partial void OnSelectedArtistChanged(ArtistViewModel? value)
    {
        OnPropertyChanged(nameof(TrackHeader));
        OnPropertyChanged(nameof(AlbumHeader));
        // An artist is what decides whether the list underneath is an album list or a track list,
        // so it is what changes when one of those is shown in artist mode — but not while the
        // artists are only being re-sorted, which is the same list moving about and not a decision
        // about anything.
        if (!IsArtistView || isSortingArtists)
            return;

        LoadSelectedCoverAsync();
        if (HasAlbums)
            LoadAlbumsAsync();
        else
            LoadTracksAsync();
    }

    partial void OnIsArtistViewChanged(bool value)
    {
        OnPropertyChanged(nameof(LeftHeader));
        OnPropertyChanged(nameof(LeftGlyph));
        OnPropertyChanged(nameof(LeftTip));
        OnPropertyChanged(nameof(TrackHeader));
        LoadSelectedCoverAsync();
        // Artist pictures are fetched only on switching to the artists.
        if (value) LoadArtistCoversAsync();
        LoadTracksAsync();
    }

    partial void OnSortArtistsByTrackCountChanged(bool value)
    {
        OnPropertyChanged(nameof(SortGlyph));
        OnPropertyChanged(nameof(SortTip));
        SortArtists();
    }

    partial void OnSelectedTrackChanged(TrackViewModel? value) => OnPropertyChanged(nameof(HasSelectedTrack));

    partial void OnPlayingTrackChanged(TrackViewModel? value)
    {
        OnPropertyChanged(nameof(NowPlaying));
        OnPropertyChanged(nameof(NowPlayingVolume));
        OnPropertyChanged(nameof(HasPlayingTrack));
        // The old track's artwork address is cleared, so the panel does not pair it with the new
        // track while its cover loads.
        artUrl = null;
        PublishToDesktop();
        ShowPlayingTrack();
        LoadCoverAsync(value);
        LoadBackdropAsync(value);
    }

    partial void OnIsPlayingChanged(bool value)
    {
        OnPropertyChanged(nameof(PlayPauseGlyph));
        PublishToDesktop();
    }

    partial void OnIsPausedChanged(bool value)
    {
        OnPropertyChanged(nameof(PlayPauseGlyph));
        PublishToDesktop();
    }

    partial void OnPositionChanged(double value)
    {
        OnPropertyChanged(nameof(PositionText));
        PublishToDesktop();
    }

    partial void OnDurationChanged(double value)
    {
        OnPropertyChanged(nameof(DurationText));
        PublishToDesktop();
    }

    partial void OnVolumeChanged(double value)
    {
        playback.SetVolume(value);
        PublishToDesktop();
    }

    /// <summary>
    /// Picking a collection settles the listing shape and reloads the lists, then takes up where the
    /// collection was left.
    /// </summary>
    partial void OnSelectedCollectionChanged(CollectionDto? value)
    {
        // Programmatic picks made under isChoosingCollection, and null, are ignored.
        if (value is null || isChoosingCollection) return;
        IsArtistView = value.Shape != CollectionShapes.Volumes;
        OnPropertyChanged(nameof(LeftGlyph));
        OnPropertyChanged(nameof(LeftTip));
        // The old collection is stopped and emptied before the new one is loaded and cued.
        // EnterAsync is not awaited.
        LeaveCollection();
        EnterAsync();
    }

    partial void OnSelectedAlbumChanged(AlbumViewModel? value)
    {
        OnPropertyChanged(nameof(TrackHeader));
        LoadTracksAsync();
    }

    partial void OnIsGridViewChanged(bool value)
    {
        OnPropertyChanged(nameof(ViewGlyph));
        OnPropertyChanged(nameof(ViewTip));
        // Covers are filled for the rows of the current load only.
        if (value) FillCoversAsync(Tracks.ToList(), loadGeneration);
        ShowPlayingTrack();
    }

    partial void OnStatusChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    partial void OnIsLightThemeChanged(bool value)
    {
        theme.Apply(value ? ThemeChoice.Light : ThemeChoice.Dark);
        OnPropertyChanged(nameof(ThemeGlyph));
        OnPropertyChanged(nameof(ThemeTip));
    }

    /// <summary>
    /// The floor is stored on every change, so the next session starts with it.
    /// </summary>
    partial void OnMinimumStarsChanged(int value) => playerState.Update(stored => stored.MinimumStars = value);

    partial void OnCoverChanged(Bitmap? value) => OnPropertyChanged(nameof(HasCover));

    partial void OnBackdropChanged(Bitmap? value) => OnPropertyChanged(nameof(HasBackdrop));

    partial void OnSelectedCoverChanged(Bitmap? value) => OnPropertyChanged(nameof(HasSelectedCover));

    /// <summary>
    /// Opens the track's full detail in a second window for editing, and writes whatever was confirmed
    /// — to the mp3 and to the library.
    /// </summary>
    [RelayCommand]
    private async Task EditTrack(TrackViewModel? chosen)
    {
        var track = chosen ?? SelectedTrack;
        if (track is null || ShowTrackEditor is null) return;
        if (!track.Exists)
        {
            Status = "Missing on disk: " + track.FileName;
            return;
        }

        // The cover is loaded for the editor only, and released in the finally below. The tags are
        // read again, as the list's own read may not have come in, and the save writes them all.
        TrackEditViewModel editor;
        try
        {
            TagDto? tags = await library.GetTrackTagsAsync(track.Track.Id);
            if (tags is not null) { track.Duration = tags.Duration; track.Year = tags.Year; track.Comment = tags.Comment; }
            editor = new TrackEditViewModel(track, library) { Cover = await library.GetTrackCoverAsync(track.Track.Id) };
        }
        catch (Exception e)
        {
            logger.Error(e, e.Message);
            Status = "Unable to read the track: " + e.Message;
            return;
        }
        try
        {
            await EditTrackAsync(track, editor);
        }
        finally
        {
            // Whatever was loaded for showing is released, whichever way the window closed — on the
            // UI thread, because that is the one that owns the bitmap.
            if (editor.Cover is { } shown)
                Avalonia.Threading.Dispatcher.UIThread.Post(shown.Dispose,
                    Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    private async Task EditTrackAsync(TrackViewModel track, TrackEditViewModel editor)
    {
        // Nothing is written when the editor is cancelled or nothing changed.
        if (!await ShowTrackEditor!(editor) || !editor.HasChanged)
            return;

        // Kept from before the save to tell whether the artist was renamed.
        var previousArtist = track.ArtistName;
        try
        {
            track.Track = await library.SaveTrackAsync(track.Track.Id, editor.ToEdit());
            // Year and comment are row fields filled from the tags, so they are set from the
            // editor here.
            track.Year = editor.YearNumber;
            track.Comment = editor.Comment ?? string.Empty;
            if (editor.Artwork is not null)
                RefreshArtworkAsync(track);
            OnPropertyChanged(nameof(NowPlaying));
            // A change of case alone does not reload the artists.
            if (!string.Equals(previousArtist, track.ArtistName, StringComparison.OrdinalIgnoreCase))
                await ReloadArtistsAsync();
            Status = "Saved " + track.ArtistName + " — " + track.Title;
        }
        catch (Exception e)
        {
            logger.Error(e, e.Message);
            Status = "Unable to save the track: " + e.Message;
        }
    }

    /// <summary>
    /// Re-reads the file's own picture after a save, so a picture just put into it is shown and not the
    /// one it replaced. The grid's tile and, when the track is playing, the player's picture with it.
    /// </summary>
    private async Task RefreshArtworkAsync(TrackViewModel track)
    {
        try
        {
            if (IsGridView)
            {
                var shown = track.Cover;
                // The grid tile is fetched again only while the grid is showing.
                track.Cover = await library.GetTrackCoverAsync(track.Track.Id);
                // The bitmap just replaced is released on the UI thread, because that is the one that owns it.
                if (shown is not null)
                    Avalonia.Threading.Dispatcher.UIThread.Post(shown.Dispose,
                        Avalonia.Threading.DispatcherPriority.Background);
            }
            if (PlayingTrack?.Track.Id == track.Track.Id)
                SetCover(await library.GetCoverAsync(track.Track.Id));
        }
        catch (Exception e)
        {
            // The save itself succeeded; only the picture on screen is stale.
            logger.Debug("Unable to re-read the artwork of " + track.Title + ": " + e.Message);
        }
    }

    /// <summary>
    /// Reads the artists again — for when an edit has renamed one, which moves it to another
    /// artist's entry and leaves a name nothing has tracks under any more.
    /// </summary>
    private async Task ReloadArtistsAsync()
    {
        // Pictures already fetched are kept by artist id, so the rebuilt rows do not fetch them
        // again.
        var covers = Artists.ToDictionary(artist => artist.Id, artist => artist.Cover);
        var selectedId = SelectedArtist?.Id;
        var artists = await library.GetArtistsAsync(SelectedCollection?.Id);
        isSortingArtists = true;
        try
        {
            Artists.Clear();
            foreach (var artist in artists)
            {
                var shown = new ArtistViewModel(artist);
                if (covers.TryGetValue(artist.Id, out var cover)) shown.Cover = cover;
                Artists.Add(shown);
            }
            SortArtists();
            if (!HasVolumes && SelectedCollection is { } chosen)
                Artists.Insert(0, new ArtistViewModel(new ArtistDto(ArtistViewModel.WholeCollection, chosen.Name, chosen.TrackCount)));
            SelectedArtist = Artists.FirstOrDefault(artist => artist.Id == selectedId);
        }
        finally
        {
            isSortingArtists = false;
        }
        // Pictures for artists new after the rename are fetched.
        if (IsArtistView) LoadArtistCoversAsync();
    }

    [RelayCommand]
    private async Task DeleteTrack(TrackViewModel? chosen)
    {
        var track = chosen ?? SelectedTrack;
        if (track is null || Confirm is null) return;
        // Read before deleting so the message can name the volume.
        var volume = track.Track.Volume;
        var asked = $"Delete {track.ArtistName} — {track.Title} from volume {volume}?{Environment.NewLine}{Environment.NewLine}The mp3 is deleted from disk, and the place it leaves is filled from the volumes past 100 if anything there fits.";
        if (!await Confirm(asked)) return;
        try
        {
            // The player lets go of the track, and its place is saved, before the track is
            // deleted.
            if (PlayingTrack?.Track.Id == track.Track.Id) Stop();
            var moved = await library.DeleteTrackAsync(track.Track.Id);
            // A track may have moved in from the overflow, so the library is read again. The tracks
            // are read once more and awaited, so their count does not overwrite the status below.
            await LoadAsync();
            await LoadTracksAsync();
            Status = moved > 0
                ? "Deleted — one track moved up from the overflow to take its place"
                : $"Deleted — nothing in the overflow fits volume {volume}, so it is a track short";
        }
        catch (Exception e)
        {
            logger.Error(e, e.Message);
            Status = "Unable to delete the track: " + e.Message;
        }
    }

    /// <summary>
    /// A report from the run under way: the finished steps when it is done, otherwise how far the
    /// current step has come.
    /// </summary>
    private void OnRunProgress(RunProgressDto progress)
    {
        // A report carrying Steps is the final one.
        if (progress.Steps is { } finished)
        {
            ShowSteps(finished);
            // Resetting the time lets the first report of the next run through the throttle at
            // once.
            ScanPercent = 0;
            lastProgressShown = DateTime.MinValue;
            return;
        }
        // Not on every report, which would be most of what the player did while the run was under way.
        ScanPercent = progress.Total == 0 ? 0 : 100.0 * progress.Done / progress.Total;
        var now = DateTime.UtcNow;
        // Reports closer than ProgressInterval to the last one shown are dropped, but the final
        // one, where Done has reached Total, always shows.
        if (progress.Done < progress.Total && now - lastProgressShown < ProgressInterval)
            return;
        lastProgressShown = now;
        Status = ScanReportCurrent = $"{progress.Step} {progress.Done:N0} of {progress.Total:N0} — {progress.Current}";
    }

    /// <summary>
    /// The result of a run as the steps, each line saying what it did and what it found — the scan's
    /// own account, and then what the fill, the album records and the artist pictures each did after
    /// it, in the order they ran.
    /// </summary>
    private void ShowSteps(RunResultDto steps)
    {
        ScanReport.Clear();
        if (steps.Scan is { } scan)
        {
            // Each count is mentioned only when it is above zero.
            var failed = scan.Failed > 0 ? $", {scan.Failed:N0} unreadable" : string.Empty;
            Report("Scan", $"{scan.Added:N0} tracks added, {scan.Skipped:N0} already known{failed}");
        }
        if (steps.Fill is { } fill)
        {
            var failed = fill.Failed > 0 ? $", {fill.Failed:N0} could not be moved" : string.Empty;
            Report("Fill", fill.Moved == 0 && fill.Failed == 0
                ? "nothing to fill: every volume is complete, or what is spare is by artists already on them"
                : $"{fill.Moved:N0} track{(fill.Moved == 1 ? string.Empty : "s")} moved up out of the overflow{failed}");
        }
        if (steps.Lists is { } lists)
        {
            var lost = lists.NotFound > 0 ? $", {lists.NotFound:N0} not found" : string.Empty;
            var byWay = lists.FromLastfm > 0 ? $", {lists.FromLastfm:N0} by way of Last.fm" : string.Empty;
            var failed = lists.Failed > 0 ? $", {lists.Failed:N0} failed" : string.Empty;
            Report("Lists", $"{lists.Dated:N0} tracks dated, {lists.Placed:N0} put on a record{byWay}{lost}{failed}");
        }
        if (steps.Albums is { } albums)
        {
            var failed = albums.Failed > 0 ? $", {albums.Failed:N0} failed" : string.Empty;
            var lost = albums.NotFound > 0 ? $", {albums.NotFound:N0} still without a cover" : string.Empty;
            var byWay = albums.FromLastfm > 0 ? $", {albums.FromLastfm:N0} by way of Last.fm" : string.Empty;
            // The cover count adds promoted and newly covered albums.
            Report("Albums", $"{albums.Albums:N0} records mended — {albums.Promoted + albums.Covered:N0} covers, {albums.Dated:N0} years{byWay}{lost}{failed}");
        }
        if (steps.Artists is { } artists)
        {
            var without = artists.WithoutId > 0 ? $", {artists.WithoutId:N0} without a MusicBrainz id" : string.Empty;
            var lost = artists.NotFound > 0 ? $", {artists.NotFound:N0} not on fanart.tv" : string.Empty;
            var failed = artists.Failed > 0 ? $", {artists.Failed:N0} failed" : string.Empty;
            Report("Artist pictures", $"{artists.Artists:N0} artists, {artists.Files:N0} tracks given a picture{without}{lost}{failed}");
        }
    }

    [RelayCommand]
    private void ToggleArtistSort() => SortArtistsByTrackCount = !SortArtistsByTrackCount;

    [RelayCommand]
    private void PlayPause()
    {
        if (PlayingTrack is not null)
            playback.TogglePause();
        else
            Play(SelectedTrack ?? Tracks.FirstOrDefault());
    }

    [RelayCommand]
    private void PlayTrack(TrackViewModel? track) => Play(track ?? SelectedTrack);

    [RelayCommand]
    private void Next() => Advance(1);

    [RelayCommand]
    private void Previous()
    {
        // More than three seconds in, Previous restarts the track; earlier, it goes back one.
        if (Position > 3)
            playback.Seek(0);
        else
            Advance(-1);
    }

    [RelayCommand]
    private void ToggleTheme() => IsLightTheme = !IsLightTheme;

    [RelayCommand]
    private void Rate(StarViewModel? star)
    {
        if (star is null) return;
        var track = star.Track;
        // Clicking the star already set clears the rating.
        var value = track.Stars == star.Value ? Stars.Unrated : star.Value;
        track.Stars = value;
        // Unrated tracks are kept out of the map, matching the 0 default when rows are built.
        if (value == Stars.Unrated) ratings.Remove(track.Track.Id);
        else ratings[track.Track.Id] = value;
        library.SaveRating(track.Track.Id, value);
    }

    /// <summary>
    /// Runs the scan on the server and shows each step's report, then reads the library again.
    /// Pressed while a scan is running, it stops it.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Rescan()
    {
        // Pressed again, the run stops where it is and what it has fetched is kept.
        if (IsScanning)
        {
            Status = "Stopping…";
            // The stop is asked of the server. The run already in progress below clears the
            // scanning state in its own finally.
            try { await library.CancelJobAsync(); }
            catch (Exception error)
            {
                logger.Error(error, error.Message);
                Status = "Unable to stop it: " + error.Message;
            }
            return;
        }

        scanCancellation = new CancellationTokenSource();
        IsScanning = true;
        ScanPercent = 0;
        // Resetting the time shows the first report of this run at once.
        lastProgressShown = DateTime.MinValue;
        ScanReport.Clear();
        ScanReportTitle = "Scanning…";
        ScanReportCurrent = string.Empty;
        ShowScanReport = true;
        // The artwork read so far may be replaced by the run, so it is read again afterwards.
        library.ForgetArtwork();
        try
        {
            // Progress<T> captures the synchronization context it is created on, so OnRunProgress
            // runs on the UI thread and can set bound properties.
            var result = await library.RunAsync(new Progress<RunProgressDto>(OnRunProgress), scanCancellation.Token);
            ShowSteps(result);
            await LoadAsync();
            await LoadTracksAsync();
            // The library is read again before the title is set, so the lists are current once the
            // report says finished.
            ShowReport(result.Cancelled ? "Scan stopped" : "Scan finished");
        }
        catch (OperationCanceledException)
        {
            ShowReport("Scan stopped");
        }
        catch (Exception error)
        {
            logger.Error(error, error.Message);
            Report("Failed", error.Message);
            ShowReport("Scan failed");
        }
        finally
        {
            // The run's state is cleared however it ended.
            scanCancellation?.Dispose();
            scanCancellation = null;
            IsScanning = false;
            ScanPercent = 0;
        }
    }

    /// <summary>
    /// Asks whether something is already running on the server — started before this window was
    /// open — and follows its progress instead of offering to start another one.
    /// </summary>
    public async Task AdoptJobAsync()
    {
        // Nothing is followed while a scan from this window runs, or when the server has no job.
        if (IsScanning || await library.GetJobAsync() is not { } job) return;

        logger.Information($"{job.Kind} has been running on the server since {job.StartedUtc:u}; following it.");
        IsScanning = true;
        ScanReport.Clear();
        ScanReportTitle = "Already running";
        ShowScanReport = true;
        Report(job.Kind, "started before this window was open");
        try
        {
            // Polls once every FollowInterval until the server reports no job.
            while (await library.GetJobAsync() is { } current)
            {
                ScanPercent = current.Total == 0 ? 0 : 100.0 * current.Done / current.Total;
                // When the job names no step, its kind is shown instead.
                Status = ScanReportCurrent = $"{current.Step ?? current.Kind} {current.Done:N0} of {current.Total:N0} — {current.Current}";
                await Task.Delay(FollowInterval);
            }
            Report("Finished", "the run ended; the library has been read again");
            ShowReport("Scan finished");
            await LoadAsync();
        }
        catch (Exception e)
        {
            logger.Debug("Unable to follow the running job: " + e.Message);
            // A job that cannot be followed leaves no half-filled report on screen.
            ShowScanReport = false;
        }
        finally
        {
            IsScanning = false;
            ScanPercent = 0;
        }
    }

    private static readonly TimeSpan FollowInterval = TimeSpan.FromSeconds(1);

    private void Report(string step, string detail) => ScanReport.Add(new ScanReportLine(step, detail));

    private void ShowReport(string title)
    {
        ScanReportTitle = title;
        ScanReportCurrent = string.Empty;
        Status = title;
        // The report stays open only when it has lines to show.
        ShowScanReport = ScanReport.Count > 0;
    }

    [RelayCommand]
    private void DismissScanReport() => ShowScanReport = false;

    /// <summary>Takes the track off the player, and remembers where it was left.</summary>
    [RelayCommand]
    private void Stop()
    {
        // The place is saved before the player is cleared, so it can be taken up later.
        if (PlayingTrack is { } track)
            playbackState.Save(track.Track.Id, Position);
        playback.Stop();
        ClearPlaying();
        IsPlaying = false;
        IsPaused = false;
        Position = 0;
        Duration = 0;
    }

    private void Play(TrackViewModel? track, double startPosition = 0, bool paused = false)
    {
        if (track is null) return;
        if (!track.Exists)
        {
            Status = "Missing on disk: " + track.FileName;
            return;
        }
        // The queue is replaced only when the track comes from the list on screen. When Advance
        // plays from an older queue, that queue and its name stay as they are.
        if (Tracks.Contains(track))
        {
            queue = Tracks.ToList();
            queueName = SelectedName ?? string.Empty;
        }
        // A track that is not in the queue gives -1, and Advance then does nothing.
        queueIndex = queue.IndexOf(track);
        // Every row loses the mark before the new track gets it.
        ClearPlaying();
        track.IsPlaying = true;
        PlayingTrack = track;
        IsPlaying = true;
        IsPaused = paused;
        Position = startPosition;
        Duration = track.Duration;
        // A message from an earlier failure is cleared once a track starts.
        Status = string.Empty;
        playback.Play(library.StreamUri(track.Track.Id).ToString(), startPosition, library.Authorization, paused);
        // The start is saved at once and the throttle restarted, so the first progress tick does
        // not save again.
        playbackState.Save(track.Track.Id, startPosition);
        lastStateSaved = DateTime.UtcNow;
    }

    private void Advance(int step)
    {
        // Nothing has been played from a queue, so there is nothing to step through.
        if (queueIndex < 0) return;
        // Skips past missing and rejected tracks rather than stopping at them, which is what gives the
        // list its floor.
        for (var index = queueIndex + step; index >= 0 && index < queue.Count; index += step)
        {
            if (queue[index].Exists && Wanted(queue[index]))
            {
                Play(queue[index]);
                return;
            }
        }
        // Ran off either end of the queue without finding a playable track.
        Stop();
        Status = step > 0 ? "End of " + queueName : "Start of " + queueName;
    }

    /// <summary>
    /// True when a track clears the rating floor — an unrated track always plays, and a floor of zero
    /// lets everything through.
    /// </summary>
    private bool Wanted(TrackViewModel track)
        => MinimumStars <= 0 || track.Stars == Stars.Unrated || track.Stars >= MinimumStars;

    private void ClearPlaying()
    {
        // Both lists are cleared, since the queue can be a list no longer on screen.
        foreach (var item in queue)
            item.IsPlaying = false;
        foreach (var item in Tracks)
            item.IsPlaying = false;
        PlayingTrack = null;
    }

    /// <summary>
    /// Takes a set of rows' pictures away and releases them on the UI thread, the one that owns them.
    /// The references are cleared before the release is queued.
    /// </summary>
    private static void ReleaseCovers(IEnumerable<TrackViewModel> items)
    {
        var bitmaps = new List<Bitmap>();
        foreach (var item in items)
        {
            if (item.Cover is not { } cover) continue;
            bitmaps.Add(cover);
            // References are dropped before the release is queued, so no row points at a released
            // bitmap.
            item.Cover = null;
        }
        if (bitmaps.Count > 0)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => bitmaps.ForEach(cover => cover.Dispose()),
                Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// While seeking, progress ticks leave Position alone so the slider does not jump back.
    /// </summary>
    public void BeginSeek() => isSeeking = true;

    public void EndSeek()
    {
        // A seek that never began does nothing.
        if (!isSeeking) return;
        isSeeking = false;
        if (PlayingTrack is not null) playback.Seek(Position);
    }

    private void OnProgress(object? sender, PlaybackProgressEventArgs progress)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A duration of 0 means not yet known; the one already held is kept.
            if (progress.Duration > 0) Duration = progress.Duration;
            if (!isSeeking) Position = progress.Position;
            SaveStateThrottled();
        });
    }

    /// <summary>
    /// Where the track is, written at most once every few seconds rather than on every tick.
    /// </summary>
    private void SaveStateThrottled()
    {
        if (PlayingTrack is not { } track) return;
        var now = DateTime.UtcNow;
        // With StateSaveInterval at 5 s, ticks every 100 ms still save only about once every 5 s.
        if (now - lastStateSaved < StateSaveInterval) return;
        lastStateSaved = now;
        playbackState.Save(track.Track.Id, Position);
    }

    private void OnTrackEnded(object? sender, EventArgs e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => Advance(1));

    private void OnPauseChanged(object? sender, bool paused)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => IsPaused = paused);

    private void OnFailed(object? sender, string message)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() => { Status = message; IsPlaying = false; ClearPlaying(); });
}
