namespace LanriDor.Player.Services;

/// <summary>Where a signed-in token is kept between runs</summary>
public interface ISessionStore
{
    /// <summary>
    /// Returns null when there is no token to load.
    /// </summary>
    string? Load();
    void Save(string token);
    void Clear();
}
