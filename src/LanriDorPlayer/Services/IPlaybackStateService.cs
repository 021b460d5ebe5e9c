/*
 * Loads and saves a track id paired with a playback position. LoadAsync takes an optional
 * collection id, and its nullable tuple lets it report that no pair exists. Save returns void, so
 * it cannot be awaited.
 */
using System.Threading.Tasks;

namespace LanriDor.Player.Services;

public interface IPlaybackStateService
{
    /// <summary>Получить сохранённую позицию.</summary>
    Task<(int trackId, double position)?> LoadAsync(int? collectionId = null);

    /// <summary>Сохранить позицию.</summary>
    void Save(int trackId, double position);
}
