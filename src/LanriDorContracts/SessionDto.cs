namespace LanriDor.Contracts;

/// <summary>
/// Represents the current user's authentication state.
/// </summary>
/// <param name="Authenticated">True when the user is signed in.</param>
/// <param name="DisplayName">Friendly name, or null when not authenticated.</param>
/// <param name="IsAdmin">True when the signed-in user holds the Admin role.</param>
public record SessionDto(
    bool Authenticated,
    string? DisplayName,
    bool IsAdmin);
