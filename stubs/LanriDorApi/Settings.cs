// Stand-in for the LanriDor API server: the settings it runs from (standin.json by default).
using LanriDor.Contracts;

namespace LanriDor.ApiStandIn;

/// <summary>
/// Everything the stand-in serves comes from here and from the mp3 files in the collections'
/// folders. Bound from the settings file, then from the environment and the command line, so
/// <c>--JobDelayMs 0</c> or <c>--Collections:0:Folder /tmp/lib</c> override the file.
/// </summary>
public sealed class StandInSettings
{
    public List<ListenerSettings> Listeners { get; set; } = [];

    public List<CollectionSettings> Collections { get; set; } = [];

    /// <summary>Whether api/lookup/cover answers with pictures; api/artwork tells the player.</summary>
    public bool CoverLookups { get; set; } = true;

    /// <summary>The max-age, in seconds, sent with every picture.</summary>
    public int CacheSeconds { get; set; } = 60;

    /// <summary>How long a job takes over each file, so its progress and a cancel can be seen.</summary>
    public int JobDelayMs { get; set; } = 50;

    public int CodeMinutes { get; set; } = 10;

    public int TokenDays { get; set; } = 30;

    /// <summary>
    /// Makes every collection folder absolute, relative to the folder the settings file lies in,
    /// and refuses settings the player could not work with.
    /// </summary>
    public void Resolve(string settingsFolder)
    {
        string[] shapes = [CollectionShapes.Volumes, CollectionShapes.Albums, CollectionShapes.Flat];
        foreach (var collection in Collections)
        {
            if (string.IsNullOrWhiteSpace(collection.Folder))
                throw new InvalidOperationException($"Collection {collection.Id} ({collection.Name}) names no Folder.");
            if (!shapes.Contains(collection.Shape))
                throw new InvalidOperationException(
                    $"Collection {collection.Id} ({collection.Name}) has Shape \"{collection.Shape}\"; it must be one of {string.Join(", ", shapes)}.");
            collection.FullPath = Path.GetFullPath(Path.Combine(settingsFolder, collection.Folder));
        }
        if (Collections.GroupBy(collection => collection.Id).FirstOrDefault(same => same.Count() > 1) is { } twice)
            throw new InvalidOperationException($"Two collections have the id {twice.Key}.");
    }
}

/// <summary>Someone who may sign in with a code sent to their e-mail address or phone.</summary>
public sealed class ListenerSettings
{
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
}

/// <summary>A folder of mp3 files, read recursively, served as one collection.</summary>
public sealed class CollectionSettings
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "music";

    /// <summary>Relative to the settings file's folder, or absolute.</summary>
    public string Folder { get; set; } = string.Empty;

    /// <summary>One of <see cref="CollectionShapes"/>.</summary>
    public string Shape { get; set; } = CollectionShapes.Volumes;

    /// <summary>The folder made absolute by <see cref="StandInSettings.Resolve"/>.</summary>
    public string FullPath { get; set; } = string.Empty;
}
