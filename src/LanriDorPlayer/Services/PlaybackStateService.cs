/*
 * Passes playback position saving and loading straight through to the library service, turning a
 * loaded record into a track id and position in seconds.
 */
using System.Threading.Tasks;

namespace LanriDor.Player.Services;

/// <inheritdoc />
public class PlaybackStateService : IPlaybackStateService
{
    private ILibraryService library;

    public PlaybackStateService(ILibraryService library) => this.library = library;

    /// <inheritdoc />
    public async Task<(int trackId, double position)?> LoadAsync(int? collectionId = null)
    {
        var playback = await library.GetPlaybackAsync(collectionId);
        // A missing record becomes null rather than a default tuple, so callers can tell nothing
        // was saved.
        return playback is null ? null : (playback.TrackId, playback.Position);
    }

    /// <inheritdoc />
    public void Save(int trackId, double position) => library.SavePlayback(trackId, position);
}
