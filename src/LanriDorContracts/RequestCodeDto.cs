namespace LanriDor.Contracts;

/// <summary>
/// Request body for requesting a verification code.
/// </summary>
/// <param name="Destination">Email or phone number to send the code to.</param>
public record RequestCodeDto(string Destination);
