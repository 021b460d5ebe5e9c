namespace LanriDor.Contracts;

/// <summary>
/// Request body for editing a user.
/// </summary>
/// <param name="DisplayName">Friendly name.</param>
/// <param name="Email">Email address.</param>
/// <param name="Phone">Phone number.</param>
/// <param name="IsAdmin">True to grant Admin role.</param>
public record UserEditDto(
    string DisplayName,
    string Email,
    string Phone,
    bool IsAdmin);
