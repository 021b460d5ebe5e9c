// Stand-in for the LanriDor API server: the library, read from the mp3 files in each collection's folder.
using LanriDor.Contracts;
using LanriDor.Models;

namespace LanriDor.ApiStandIn;

/// <summary>One mp3 as its tags were last read.</summary>
public sealed record Track(
    int Id,
    CollectionSettings Collection,
    string Path,
    string Title,
    int ArtistId,
    string Artist,
    int AlbumId,
    string Album,
    int Number,
    short? Disc,
    int Year,
    string Comment,
    double Duration,
    bool HasPicture,
    DateTime Modified)
{
    /// <summary>
    /// The volume the album title names ("LanriDor Vol. 007" is 7); for any other album the
    /// volume the track number falls in (tracks 1–100 are volume 1). 0 when neither says.
    /// </summary>
    public int Volume => LanriDorVolume.Number(Album) is > 0 and var named ? named : LanriDorVolume.Of(Number);

    /// <summary>The path below the collection's folder.</summary>
    public string FileName => System.IO.Path.GetRelativePath(Collection.FullPath, Path);

    /// <summary>The stand-in keeps no MusicBrainz ids, so both are null.</summary>
    public TrackDto ToDto() => new(Id, Number, Disc, Volume, Collection.Id, Title, ArtistId, Artist, null,
        AlbumId, Album, null, FileName, File.Exists(Path));

    public TagDto ToTags() => new(Id, Duration, Year, Comment);
}

/// <summary>
/// The tracks of every collection, with ids that stay the same for the whole run: a track's id
/// goes with its file's path, an artist's with its name (case ignored) and an album's with its
/// artist and title (case ignored). An album belongs to the artist of its tracks, so an album with
/// several artists is several albums.
/// </summary>
public sealed class Library(StandInSettings settings, ILogger<Library> logger)
{
    private readonly object gate = new();
    private readonly Dictionary<string, int> trackIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> artistIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> albumIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, Track> tracks = [];

    /// <summary>The first read at start-up: every file at once, without a job's pauses.</summary>
    public void Load()
    {
        foreach (var (collection, path) in Files())
        {
            try { Read(collection, path); }
            catch (Exception error) when (Unreadable(error))
            {
                logger.LogWarning("Unable to read {Path}: {Message}", path, error.Message);
            }
        }
        logger.LogInformation("Read {Count} tracks from {Collections} collections.", Tracks(_ => true).Count, settings.Collections.Count);
    }

    /// <summary>
    /// The mp3 files below each collection's folder, collection by collection in path order. A
    /// folder that is not there holds none; a file below two collections' folders counts once.
    /// </summary>
    public List<(CollectionSettings Collection, string Path)> Files()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var files = new List<(CollectionSettings, string)>();
        foreach (var collection in settings.Collections)
        {
            if (!Directory.Exists(collection.FullPath)) continue;
            var mp3s = Directory.EnumerateFiles(collection.FullPath, "*", new EnumerationOptions { RecurseSubdirectories = true })
                .Where(path => System.IO.Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal);
            files.AddRange(mp3s.Where(seen.Add).Select(path => (collection, path)));
        }
        return files;
    }

    /// <summary>Whether the file is in the library already.</summary>
    public bool Knows(string path)
    {
        lock (gate)
            return trackIds.TryGetValue(path, out var id) && tracks.ContainsKey(id);
    }

    /// <summary>Whether the file is in the library and has not been written since it was read.</summary>
    public bool IsCurrent(string path)
    {
        lock (gate)
            return trackIds.TryGetValue(path, out var id) && tracks.TryGetValue(id, out var track)
                && track.Modified == File.GetLastWriteTimeUtc(path);
    }

    /// <summary>
    /// Reads one file's tags into the library, under the id its path had before. Throws what
    /// TagLibSharp throws for a file it cannot read (see <see cref="Unreadable"/>).
    /// </summary>
    public Track Read(CollectionSettings collection, string path)
    {
        using var file = TagLib.File.Create(path);
        var tag = file.Tag;
        var artist = (tag.FirstPerformer ?? tag.FirstAlbumArtist ?? string.Empty).Trim();
        var album = (tag.Album ?? string.Empty).Trim();
        var title = string.IsNullOrWhiteSpace(tag.Title) ? System.IO.Path.GetFileNameWithoutExtension(path) : tag.Title.Trim();
        lock (gate)
        {
            var track = new Track(
                IdOf(trackIds, path), collection, path, title,
                IdOf(artistIds, artist), artist,
                IdOf(albumIds, artist + '\u001f' + album), album,
                (int)tag.Track, tag.Disc > 0 ? (short)tag.Disc : null, (int)tag.Year, tag.Comment ?? string.Empty,
                file.Properties?.Duration.TotalSeconds ?? 0, tag.Pictures.Length > 0, File.GetLastWriteTimeUtc(path));
            tracks[track.Id] = track;
            return track;
        }
    }

    /// <summary>
    /// Writes an edit into the file's tags — title, artist, album, year, comment and, when the edit
    /// carries one, the front cover — and reads the file again, so a renamed artist or album may
    /// come back under another id. The MusicBrainz ids of the edit are not written.
    /// </summary>
    public Track Write(Track track, TrackEditDto edit)
    {
        using (var file = TagLib.File.Create(track.Path))
        {
            // An mp3 with only an ID3v1 tag gets an ID3v2 one, the kind that holds a picture.
            file.GetTag(TagLib.TagTypes.Id3v2, create: true);
            var tag = file.Tag;
            tag.Title = edit.Title.Trim();
            tag.Performers = [edit.Artist.Trim()];
            tag.Album = string.IsNullOrWhiteSpace(edit.Album) ? null : edit.Album.Trim();
            tag.Year = (uint)Math.Max(0, edit.Year);
            tag.Comment = string.IsNullOrEmpty(edit.Comment) ? null : edit.Comment;
            if (edit.Artwork is { Length: > 0 } artwork)
            {
                var cover = new TagLib.Picture(new TagLib.ByteVector(artwork))
                {
                    Type = TagLib.PictureType.FrontCover,
                    MimeType = Pictures.MimeType(artwork),
                };
                tag.Pictures = [cover, .. tag.Pictures.Where(picture => picture.Type != TagLib.PictureType.FrontCover)];
            }
            file.Save();
        }
        return Read(track.Collection, track.Path);
    }

    /// <summary>
    /// The spare tracks of a collection shaped by volumes — those on a volume past
    /// <see cref="LanriDorVolume.VolumeCount"/> — that fit the volume, being by an artist with no
    /// track on it yet. Lowest volume first, then lowest number.
    /// </summary>
    public List<Track> Spares(CollectionSettings collection, int volume)
    {
        var artists = Tracks(track => track.Collection == collection && track.Volume == volume).Select(track => track.ArtistId).ToHashSet();
        return Tracks(track => track.Collection == collection && track.Volume > LanriDorVolume.VolumeCount && !artists.Contains(track.ArtistId))
            .OrderBy(track => track.Volume)
            .ToList();
    }

    /// <summary>
    /// Moves a spare track up into a volume: its album becomes the volume's title and its track
    /// number the place it takes, and the file is read again. False when the file cannot be written.
    /// </summary>
    public bool MoveUp(Track spare, int volume, int number)
    {
        try
        {
            using (var file = TagLib.File.Create(spare.Path))
            {
                file.Tag.Album = LanriDorVolume.Title(volume);
                file.Tag.Track = (uint)number;
                file.Save();
            }
            Read(spare.Collection, spare.Path);
            return true;
        }
        catch (Exception error) when (Unreadable(error))
        {
            logger.LogWarning("Unable to move {Path} up into volume {Volume}: {Message}", spare.Path, volume, error.Message);
            return false;
        }
    }

    /// <summary>What TagLibSharp or the file system throws for a file that cannot be read.</summary>
    public static bool Unreadable(Exception error) =>
        error is IOException or UnauthorizedAccessException or TagLib.CorruptFileException or TagLib.UnsupportedFormatException;

    public Track? Find(int id)
    {
        lock (gate)
            return tracks.GetValueOrDefault(id);
    }

    public void Forget(int id)
    {
        lock (gate)
            tracks.Remove(id);
    }

    /// <summary>Drops the tracks whose files a full scan no longer found.</summary>
    public void KeepOnly(IEnumerable<string> paths)
    {
        var found = new HashSet<string>(paths, StringComparer.Ordinal);
        lock (gate)
            foreach (var gone in tracks.Values.Where(track => !found.Contains(track.Path)).ToList())
                tracks.Remove(gone.Id);
    }

    /// <summary>The tracks that meet the condition, by number, then title.</summary>
    public List<Track> Tracks(Func<Track, bool> where)
    {
        lock (gate)
            return tracks.Values.Where(where)
                .OrderBy(track => track.Number)
                .ThenBy(track => track.Title, StringComparer.OrdinalIgnoreCase)
                .ThenBy(track => track.Id)
                .ToList();
    }

    public List<CollectionDto> Collections()
    {
        var tracks = Tracks(_ => true);
        return settings.Collections
            .Select(collection => new CollectionDto(collection.Id, collection.Name, collection.Type, collection.FullPath,
                tracks.Count(track => track.Collection == collection), collection.Shape))
            .ToList();
    }

    /// <summary>The volumes that hold tracks; tracks in no volume (0) are left out.</summary>
    public List<VolumeDto> Volumes(int? collection) =>
        Tracks(track => In(track, collection) && track.Volume > 0)
            .GroupBy(track => track.Volume)
            .OrderBy(volume => volume.Key)
            .Select(volume => new VolumeDto(volume.Key, volume.Count()))
            .ToList();

    /// <summary>Each artist under the spelling of its first track.</summary>
    public List<ArtistDto> Artists(int? collection) =>
        Tracks(track => In(track, collection))
            .GroupBy(track => track.ArtistId)
            .Select(artist => new ArtistDto(artist.Key, artist.First().Artist, artist.Count()))
            .OrderBy(artist => artist.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The albums the tracks that meet the condition are on; an album's year is its latest track's.</summary>
    public List<AlbumDto> Albums(Func<Track, bool> where) =>
        Tracks(where)
            .GroupBy(track => track.AlbumId)
            .Select(album => new AlbumDto(album.Key, album.First().Album, album.First().ArtistId, album.First().Artist,
                album.Max(track => track.Year), album.Count()))
            .OrderBy(album => album.Artist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(album => album.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Whether the track is in the collection asked for, or any when none is.</summary>
    public static bool In(Track track, int? collection) => collection is null || track.Collection.Id == collection;

    /// <summary>
    /// The picture a file carries: its front cover, else the first it has. Null for none, or
    /// when the file cannot be read.
    /// </summary>
    public static byte[]? Picture(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path, TagLib.ReadStyle.None);
            var pictures = file.Tag.Pictures;
            var chosen = pictures.FirstOrDefault(picture => picture.Type == TagLib.PictureType.FrontCover) ?? pictures.FirstOrDefault();
            return chosen?.Data.Data;
        }
        catch (Exception error) when (Unreadable(error))
        {
            return null;
        }
    }

    /// <summary>The first track of the album that carries a picture, and that picture.</summary>
    public byte[]? AlbumPicture(int albumId) =>
        Tracks(track => track.AlbumId == albumId && track.HasPicture)
            .Select(track => Picture(track.Path))
            .FirstOrDefault(picture => picture is not null);

    private static int IdOf(Dictionary<string, int> ids, string key) =>
        ids.TryGetValue(key, out var id) ? id : ids[key] = ids.Count + 1;
}
