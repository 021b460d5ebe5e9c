namespace LanriDor.Contracts;

/// <summary>
/// Request body for verifying a code.
/// </summary>
/// <param name="Destination">Email or phone number the code was sent to.</param>
/// <param name="Code">Verification code.</param>
public record CodeDto(string Destination, string Code);
