/*
 * Records exchanged with the signalling server: device presence, connection requests and the
 * offers they yield, relay routes, and meeting creation, invitation, joining, scheduling and
 * cancellation. Each meeting request embeds a whole SignallingHello, so it carries the same id,
 * nonce, proof, credential and role as the other signalling calls.
 */
using TeamAccess.Core.Meetings;

namespace TeamAccess.Core.Protocol;

public sealed record DeviceEndpoint(string Host, int Port);

/// <summary>
/// The example prints each listed device's id, name and number of endpoints.
/// </summary>
public sealed record DevicePresence(
    string DeviceId,
    string DeviceName,
    string CertificateFingerprint,
    IReadOnlyList<DeviceEndpoint> Endpoints,
    DateTimeOffset LastSeen);

/// <summary>
/// Every signalling call carries the device's id, a fresh nonce with its proof, and the device's
/// credential and role.
/// </summary>
public sealed record SignallingHello(
    string DeviceId,
    string DeviceName,
    string CertificateFingerprint,
    string Nonce,
    string Proof,
    IReadOnlyList<DeviceEndpoint> Endpoints,
    string Credential,
    string Role);

/// <summary>
/// This carries the same proof fields as SignallingHello, but it names a TargetDeviceId and carries
/// no endpoints, name or fingerprint. The example's role is "controller".
/// </summary>
public sealed record ConnectionRequest(
    string DeviceId,
    string TargetDeviceId,
    string Nonce,
    string Proof,
    string Credential,
    string Role);

/// <summary>
/// PinnedRelayConnector takes the whole route, and SessionId with CertificateFingerprint travel
/// with the relay's host and port.
/// </summary>
public sealed record RelayRoute(string Host, int Port, string SessionId, string CertificateFingerprint);

/// <summary>
/// Pairs the device's id with the relay session it belongs to.
/// </summary>
public sealed record RelayHello(string DeviceId, string SessionId);

/// <summary>
/// How to reach the named device: directly, pinned by its certificate fingerprint, or through the
/// relay.
/// </summary>
public sealed record ConnectionOffer(
    string DeviceId,
    string CertificateFingerprint,
    DeviceEndpoint? DirectEndpoint,
    RelayRoute? RelayRoute);

/// <summary>
/// One member for each way an offer can be reached, its DirectEndpoint or its RelayRoute.
/// </summary>
public enum ConnectionRoute
{
    Direct,
    Relay
}

/// <summary>
/// Settings may be null. MeetingSettings itself defaults to no waiting room, with screen sharing,
/// chat and unmuting allowed.
/// </summary>
public sealed record MeetingCreateRequest(SignallingHello Hello, string Title, string[] Invites, MeetingSettings? Settings);

public sealed record MeetingCreateResponse(string MeetingId);

public sealed record MeetingInviteRequest(SignallingHello Hello, string MeetingId, string[] DeviceIds);

public sealed record MeetingInviteResponse(IReadOnlyList<string> Invited);

public sealed record MeetingJoinRequest(SignallingHello Hello, string MeetingId);

/// <summary>
/// Unlike MeetingCreateRequest, this fixes a start time and a length in minutes.
/// </summary>
public sealed record MeetingScheduleRequest(
    SignallingHello Hello,
    string Title,
    DateTimeOffset StartsAt,
    int DurationMinutes,
    string[] Invites,
    MeetingSettings? Settings);

public sealed record ScheduledMeetingInfo(
    string MeetingId,
    string Title,
    DateTimeOffset StartsAt,
    int DurationMinutes,
    string HostDeviceId);

/// <summary>
/// A meeting is cancelled by its MeetingId, behind the caller's hello.
/// </summary>
public sealed record MeetingCancelRequest(SignallingHello Hello, string MeetingId);

public sealed record MeetingInvite(string MeetingId, string Title, string HostDeviceId);
