/*
 * Request and response records for administration: device enrollment and credential rotation,
 * revocation, one-time agent enrollment codes, access grants and administrators, team keys, and
 * controller bootstrap. Every record that carries AdministratorSecret carries it as its first
 * field. The remaining requests carry a DeviceId with a bootstrap secret, code or team key.
 */
namespace TeamAccess.Core.Protocol;

/// <summary>
/// This has the same fields as CredentialRotationRequest. The example sends it to
/// EnrollOrRotateAsync and saves the returned Credential.
/// </summary>
public sealed record EnrollmentRequest(string DeviceId, string BootstrapSecret);

public sealed record EnrollmentResponse(string Credential);

public sealed record CredentialRotationRequest(string DeviceId, string BootstrapSecret);

public sealed record RevocationRequest(string AdministratorSecret, string DeviceId);

/// <summary>Administrator: a one-time code that enrolls the named device only.</summary>
public sealed record AgentEnrollmentCodeRequest(string AdministratorSecret, string DeviceId);

public sealed record AgentEnrollmentCodeResponse(string Code, DateTimeOffset ExpiresAt);

public sealed record AgentEnrollmentClaimRequest(string DeviceId, string Code);

public sealed record TeamAccessRequest(string AdministratorSecret);

/// <summary>
/// Each grant names one controller, one target device and an Allowed flag. AccessGrantRequest
/// carries the same three fields behind the administrator secret.
/// </summary>
public sealed record AccessGrant(string ControllerDeviceId, string TargetDeviceId, bool Allowed);

public sealed record TeamAccessSnapshot(IReadOnlyList<AccessGrant> Grants, IReadOnlyList<string> Administrators);

public sealed record AccessGrantRequest(string AdministratorSecret, string ControllerDeviceId, string TargetDeviceId, bool Allowed);

public sealed record DeviceAdminRequest(string AdministratorSecret, string DeviceId, bool Administrator);

/// <summary>
/// A device id paired with a team key, the Key of a TeamKeyResponse rather than its KeyId.
/// </summary>
public sealed record TeamJoinRequest(string DeviceId, string TeamKey);

public sealed record TeamKeyRequest(string AdministratorSecret, string Name);

/// <summary>
/// KeyId names the key in listings and revocation. Key is the value the example passes on to fetch
/// a controller's enrollment secret.
/// </summary>
public sealed record TeamKeyResponse(string KeyId, string Key);

/// <summary>
/// A listing entry carries no Key, only the id, name, creation time and whether it is revoked.
/// </summary>
public sealed record TeamKeyInfo(string KeyId, string Name, DateTimeOffset CreatedAt, bool Revoked);

public sealed record TeamKeyListRequest(string AdministratorSecret);

/// <summary>
/// Revocation names the key by KeyId.
/// </summary>
public sealed record TeamKeyRevokeRequest(string AdministratorSecret, string KeyId);

public sealed record ControllerBootstrapRequest(string DeviceId, string Code);

public sealed record ControllerBootstrapResponse(string EnrollmentSecret);
