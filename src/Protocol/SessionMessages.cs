namespace TeamAccess.Core.Protocol;

public sealed record DeviceIdentity(string DeviceId);

/// <summary>
/// The controller's first line to an agent: who it is, and a proof of the pairing code over a
/// fresh nonce.
/// </summary>
public sealed record AuthenticationRequest(string DeviceId, string PairingCode, string Nonce, string Proof);

public sealed record AuthenticationResponse(bool Accepted, string Message);

/// <summary>
/// The agent's first line after it accepts a controller: who it is and what its screen shows.
/// </summary>
public sealed record StatusMessage(string DeviceId, string DeviceName, int ScreenWidth, int ScreenHeight);

public sealed record CredentialProvisionRequest(string Credential);

public sealed record CredentialProvisionResponse(bool Saved, string Message);

/// <summary>
/// Pointer and key input. Kind is "pointer-move", "pointer-down", "pointer-up", "key-down" or
/// "key-up".
/// </summary>
public sealed record RemoteInputEvent(string Kind, int X = 0, int Y = 0, int Button = 0, string? Key = null);

/// <summary>Asks the agent to let this controller's input through (Enabled) or to stop it.</summary>
public sealed record RemoteControlRequest(bool Enabled);

public sealed record RemoteControlResponse(bool Granted);
