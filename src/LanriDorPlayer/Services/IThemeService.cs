namespace LanriDor.Player.Services;

/// <summary>Which of the two colour palettes the window is using</summary>
public enum ThemeChoice
{
    /// <summary>
    /// Dark is listed first, so default(ThemeChoice) is Dark, and reordering changes that default.
    /// </summary>
    Dark,
    Light
}

/// <summary>
/// Chooses the colours the window is drawn with.
/// </summary>
public interface IThemeService
{
    ThemeChoice Current { get; }

    /// <summary>Apply whatever is remembered from the last run</summary>
    void Initialize();

    /// <summary>The player's choice now: remember it and recolour the windows that are open</summary>
    void Apply(ThemeChoice choice);
}
