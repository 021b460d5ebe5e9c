// Stand-in for the LanriDor API server: the jobs an admin can start — the rescan with the fill, and the attention sweep.
using System.Text.RegularExpressions;
using LanriDor.Contracts;
using LanriDor.Models;

namespace LanriDor.ApiStandIn;

/// <summary>
/// The rescan and the fill (api/run) and the attention sweep (api/attention), each pausing
/// <see cref="StandInSettings.JobDelayMs"/> over every file.
/// </summary>
public sealed partial class LibraryJobs(Library library, StandInSettings settings)
{
    /// <summary>The last sweep that ran to its end; never swept until then.</summary>
    public AttentionListDto Attention { get; private set; } = new(null, []);

    /// <summary>
    /// Reads the folders again: a file not known before is added, a known one is skipped (read
    /// again if it was written since), one that cannot be read fails. Tracks whose files are gone
    /// are dropped once the whole scan has run. Then the short volumes are filled from the
    /// overflow (<see cref="FillAsync"/>). List and album repairs and artist pictures need online
    /// services, so their results stay null.
    /// </summary>
    public async Task<RunResultDto> RunAsync(Action<RunProgressDto> report, CancellationToken cancellation)
    {
        const string step = "Scan";
        var files = library.Files();
        int added = 0, skipped = 0, failed = 0, done = 0;
        var cancelled = false;
        report(new RunProgressDto(step, 0, files.Count, string.Empty));
        try
        {
            foreach (var (collection, path) in files)
            {
                await PauseAsync(cancellation);
                var known = library.Knows(path);
                if (known && library.IsCurrent(path))
                {
                    skipped++;
                }
                else
                {
                    try
                    {
                        library.Read(collection, path);
                        if (known) skipped++;
                        else added++;
                    }
                    catch (Exception error) when (Library.Unreadable(error))
                    {
                        failed++;
                    }
                }
                report(new RunProgressDto(step, ++done, files.Count, Path.GetRelativePath(collection.FullPath, path)));
            }
            library.KeepOnly(files.Select(file => file.Path));
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }

        var result = new RunResultDto(Scan: new ScanResultDto(added, skipped, failed, cancelled), Cancelled: cancelled);
        if (!cancelled)
        {
            var fill = await FillAsync(report, cancellation);
            result = result with { Fill = fill, Cancelled = fill.Cancelled };
        }
        // The finished steps ride on a last progress report too, as the contract allows.
        report(new RunProgressDto(step, done, files.Count, string.Empty, result));
        return result;
    }

    /// <summary>
    /// Each volume from 1 to <see cref="LanriDorVolume.VolumeCount"/> of each collection shaped by
    /// volumes that holds fewer than <see cref="LanriDorVolume.TrackCount"/> tracks, lowest first,
    /// takes the spare tracks that fit into the numbers of its range that none of its tracks has,
    /// until it is complete or nothing fits. A file that cannot be written counts as failed.
    /// </summary>
    private async Task<FillResultDto> FillAsync(Action<RunProgressDto> report, CancellationToken cancellation)
    {
        const string step = "Fill";
        var volumes = settings.Collections.Where(collection => collection.Shape == CollectionShapes.Volumes)
            .SelectMany(collection => Enumerable.Range(1, LanriDorVolume.VolumeCount).Select(volume => (collection, volume)))
            .ToList();
        int moved = 0, failed = 0, done = 0;
        try
        {
            foreach (var (collection, volume) in volumes)
            {
                cancellation.ThrowIfCancellationRequested();
                var held = library.Tracks(track => track.Collection == collection && track.Volume == volume);
                var free = new Queue<int>(Enumerable.Range((volume - 1) * LanriDorVolume.TrackCount + 1, LanriDorVolume.TrackCount)
                    .Except(held.Select(track => track.Number)));
                // A spare by an artist moved up just now no longer fits.
                var placed = new HashSet<int>();
                foreach (var spare in library.Spares(collection, volume))
                {
                    if (held.Count + placed.Count >= LanriDorVolume.TrackCount || free.Count == 0)
                        break;
                    if (placed.Contains(spare.ArtistId))
                        continue;
                    await PauseAsync(cancellation);
                    if (library.MoveUp(spare, volume, free.Peek()))
                    {
                        free.Dequeue();
                        placed.Add(spare.ArtistId);
                        moved++;
                    }
                    else
                    {
                        failed++;
                    }
                }
                report(new RunProgressDto(step, ++done, volumes.Count, $"{collection.Name}: {LanriDorVolume.Title(volume)}"));
            }
        }
        catch (OperationCanceledException)
        {
            return new FillResultDto(moved, failed, true);
        }
        return new FillResultDto(moved, failed, false);
    }

    /// <summary>
    /// Lists the tracks whose file carries no picture, and those on an album that looks like a
    /// sampler (<see cref="SamplerTitle"/>) of which at most three tracks are here. A sweep that is
    /// cancelled leaves the last full one in place.
    /// </summary>
    public async Task<AttentionResultDto> SweepAsync(Action<AttentionProgressDto> report, CancellationToken cancellation)
    {
        var tracks = library.Tracks(_ => true);
        var albumSizes = tracks.GroupBy(track => track.AlbumId).ToDictionary(album => album.Key, album => album.Count());
        var found = new List<AttentionTrackDto>();
        var cancelled = false;
        report(new AttentionProgressDto(0, tracks.Count, string.Empty));
        try
        {
            for (var index = 0; index < tracks.Count; index++)
            {
                await PauseAsync(cancellation);
                var track = tracks[index];
                // A file that is gone is not one whose cover can be mended.
                var noCover = File.Exists(track.Path) && Library.Picture(track.Path) is null;
                var sampler = albumSizes[track.AlbumId] <= 3 && SamplerTitle().IsMatch(track.Album);
                if (noCover || sampler)
                    found.Add(new AttentionTrackDto(track.Id, track.Title, track.Artist, track.Album, track.Number,
                        track.Volume, track.Collection.Id, noCover, sampler));
                report(new AttentionProgressDto(index + 1, tracks.Count, $"{track.Artist} — {track.Title}"));
            }
            Attention = new AttentionListDto(DateTimeOffset.UtcNow, found.ToArray());
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        return new AttentionResultDto(found.Count, found.Count(track => track.NoCover), found.Count(track => track.SamplerAlbum), cancelled);
    }

    private async Task PauseAsync(CancellationToken cancellation)
    {
        if (settings.JobDelayMs > 0) await Task.Delay(settings.JobDelayMs, cancellation);
        else cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>Album titles that suggest a compilation rather than an artist's own record.</summary>
    [GeneratedRegex(@"\b(hits|best of|greatest|collection|compilation|various|sampler|mix|anthology|essentials?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex SamplerTitle();
}
