/*
 * Talks to the signalling server over JSON POST endpoints to register and list devices, request
 * and claim connection offers, and create, schedule, invite to, join, list, cancel and claim
 * meetings. Each request embeds a SignallingHello or a ConnectionRequest. Each of these is built
 * with a fresh random nonce, a proof from SignallingAuthenticator over the device id, that nonce
 * and the enrollment secret, and the device credential and role. Responses go through
 * EnsureSuccessStatusCode, so a non-success status throws HttpRequestException, except for the
 * not-yet-started case in JoinMeetingAsync. One HttpClient per instance serves every call.
 */
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TeamAccess.Core.Meetings;
using TeamAccess.Core.Protocol;
using TeamAccess.Core.Security;

namespace TeamAccess.Core.Networking;

public sealed class SignallingClient
{
    /// <summary>
    /// HTTP 425 Too Early, which JoinMeetingAsync reads as a meeting that has not begun, with the
    /// start time in the body.
    /// </summary>
    private const int TooEarlyStatusCode = 425;

    private readonly HttpClient http;
    private readonly DeviceIdentity identity;
    private readonly string deviceName;
    private readonly string certificateFingerprint;
    private readonly string enrollmentSecret;
    private readonly string deviceCredential;
    private readonly string deviceRole;

    public SignallingClient(
        Uri serverAddress,
        DeviceIdentity identity,
        string deviceName,
        string certificateFingerprint,
        string enrollmentSecret,
        string signallingCertificateFingerprint = "",
        string deviceCredential = "",
        string deviceRole = "")
    {
        var handler = new HttpClientHandler();
        // With no pinned fingerprint the handler keeps its default certificate validation. With
        // one, the certificate must match the pinned value after trimming and removing spaces,
        // ignoring case. Outside Development the usual TLS policy checks must also pass. With
        // TEAMACCESS_ENVIRONMENT set to Development, only the fingerprint decides.
        if (!string.IsNullOrWhiteSpace(signallingCertificateFingerprint))
        {
            bool development = string.Equals(
                Environment.GetEnvironmentVariable("TEAMACCESS_ENVIRONMENT"),
                "Development",
                StringComparison.OrdinalIgnoreCase);
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                certificate is not null
                && string.Equals(
                    CertificateFactory.Fingerprint(certificate),
                    signallingCertificateFingerprint.Trim().Replace(" ", ""),
                    StringComparison.OrdinalIgnoreCase)
                && (development || errors == SslPolicyErrors.None);
        }
        // serverAddress is the base for the relative endpoint paths used by every call.
        http = new HttpClient(handler) { BaseAddress = serverAddress };
        this.identity = identity;
        this.deviceName = deviceName;
        this.certificateFingerprint = certificateFingerprint;
        this.enrollmentSecret = enrollmentSecret;
        this.deviceCredential = deviceCredential;
        this.deviceRole = deviceRole;
    }

    /// <summary>
    /// Announces this device and its reachable endpoints. A success response whose body is JSON
    /// null throws InvalidDataException rather than returning null.
    /// </summary>
    public async Task<DevicePresence> RegisterAsync(IReadOnlyList<DeviceEndpoint> endpoints, CancellationToken cancellationToken = default)
    {
        var hello = CreateHello(endpoints);
        using var response = await http.PostAsJsonAsync("/api/devices/register", hello, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DevicePresence>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The signalling server returned no device presence.");
    }

    public async Task<IReadOnlyList<DevicePresence>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Sends a hello with no endpoints. A JSON null body is returned as an empty list.
        using var response = await http.PostAsJsonAsync("/api/devices/list", CreateHello([]), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<DevicePresence>>(cancellationToken).ConfigureAwait(false) ?? [];
    }

    public async Task<ConnectionOffer> RequestOfferAsync(string targetDeviceId, CancellationToken cancellationToken = default)
    {
        // Builds a ConnectionRequest instead of a hello, with its own nonce and proof, and names
        // the target device.
        string nonce = Guid.NewGuid().ToString("N");
        var request = new ConnectionRequest(
            identity.DeviceId,
            targetDeviceId,
            nonce,
            SignallingAuthenticator.CreateProof(identity.DeviceId, nonce, enrollmentSecret),
            deviceCredential,
            deviceRole);
        using var response = await http.PostAsJsonAsync("/api/connections/offers", request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ConnectionOffer>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The signalling server returned no connection offer.");
    }

    /// <summary>
    /// Returns null when the server answers with a JSON null body, unlike RequestOfferAsync, which
    /// throws in that case.
    /// </summary>
    public async Task<ConnectionOffer?> ClaimPendingOfferAsync(IReadOnlyList<DeviceEndpoint> endpoints, CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync("/api/connections/pending", CreateHello(endpoints), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ConnectionOffer>(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// settings may be null and is passed through as is. The invite ids are copied into an array
    /// before sending.
    /// </summary>
    public async Task<MeetingCreateResponse> CreateMeetingAsync(
        string title,
        IEnumerable<string> inviteDeviceIds,
        CancellationToken cancellationToken = default,
        MeetingSettings? settings = null)
    {
        using var response = await http.PostAsJsonAsync(
            "/api/meetings/create",
            new MeetingCreateRequest(CreateHello([]), title, inviteDeviceIds.ToArray(), settings),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MeetingCreateResponse>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The server returned no meeting.");
    }

    public async Task<IReadOnlyList<string>> InviteToMeetingAsync(
        string meetingId,
        IEnumerable<string> deviceIds,
        CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync(
            "/api/meetings/invite",
            new MeetingInviteRequest(CreateHello([]), meetingId, deviceIds.ToArray()),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Returns the device ids the server reports as invited, or an empty list when the body or
        // its Invited list is null.
        return (await response.Content.ReadFromJsonAsync<MeetingInviteResponse>(cancellationToken).ConfigureAwait(false))?.Invited ?? [];
    }

    public async Task<RelayRoute> JoinMeetingAsync(string meetingId, CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync(
            "/api/meetings/join",
            new MeetingJoinRequest(CreateHello([]), meetingId),
            cancellationToken).ConfigureAwait(false);

        // Only a 425 whose body parses as a date and time becomes MeetingNotStartedException
        // carrying that start time. A 425 with any other body falls through to
        // EnsureSuccessStatusCode and throws HttpRequestException.
        if ((int)response.StatusCode == TooEarlyStatusCode
            && DateTimeOffset.TryParse(await response.Content.ReadAsStringAsync(cancellationToken), out var startsAt))
        {
            throw new MeetingNotStartedException(startsAt);
        }

        response.EnsureSuccessStatusCode();
        // On success the body is a RelayRoute, the type PinnedRelayConnector.ConnectAsync takes.
        return await response.Content.ReadFromJsonAsync<RelayRoute>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The server returned no route to the meeting.");
    }

    /// <summary>
    /// Unlike CreateMeetingAsync, settings comes before the cancellation token here.
    /// durationMinutes and startsAt are sent without any local check.
    /// </summary>
    public async Task<ScheduledMeetingInfo> ScheduleMeetingAsync(
        string title,
        DateTimeOffset startsAt,
        int durationMinutes,
        IEnumerable<string> inviteDeviceIds,
        MeetingSettings? settings = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync(
            "/api/meetings/schedule",
            new MeetingScheduleRequest(CreateHello([]), title, startsAt, durationMinutes, inviteDeviceIds.ToArray(), settings),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ScheduledMeetingInfo>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The server returned no meeting.");
    }

    public async Task<IReadOnlyList<ScheduledMeetingInfo>> ListScheduledMeetingsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync("/api/meetings/scheduled", CreateHello([]), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<ScheduledMeetingInfo>>(cancellationToken).ConfigureAwait(false)
            ?? [];
    }

    public async Task CancelScheduledMeetingAsync(string meetingId, CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync(
            "/api/meetings/schedule/cancel",
            new MeetingCancelRequest(CreateHello([]), meetingId),
            cancellationToken).ConfigureAwait(false);
        // Only the status is checked; any response body is ignored.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns null rather than throwing when the server sends a JSON null body.
    /// </summary>
    public async Task<MeetingInvite?> ClaimMeetingInviteAsync(CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync("/api/meetings/pending", CreateHello([]), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MeetingInvite>(cancellationToken).ConfigureAwait(false);
    }

    private SignallingHello CreateHello(IReadOnlyList<DeviceEndpoint> endpoints)
    {
        // A new nonce per request gives each proof a distinct input, even for identical calls made
        // back to back.
        string nonce = Guid.NewGuid().ToString("N");
        return new SignallingHello(
            identity.DeviceId,
            deviceName,
            certificateFingerprint,
            nonce,
            SignallingAuthenticator.CreateProof(identity.DeviceId, nonce, enrollmentSecret),
            endpoints,
            deviceCredential,
            deviceRole);
    }
}
