namespace LanriDor.Contracts;

/// <summary>
/// Represents a user.
/// </summary>
/// <param name="Id">User ID.</param>
/// <param name="DisplayName">Friendly name.</param>
/// <param name="Email">Email address.</param>
/// <param name="Phone">Phone number.</param>
/// <param name="IsAdmin">True if the user holds the Admin role.</param>
/// <param name="CreatedUtc">UTC timestamp when the user was created.</param>
/// <param name="LastSeenUtc">UTC timestamp of the most recent activity; null if never seen.</param>
public record UserDto(
    int Id,
    string DisplayName,
    string Email,
    string Phone,
    bool IsAdmin,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? LastSeenUtc);
