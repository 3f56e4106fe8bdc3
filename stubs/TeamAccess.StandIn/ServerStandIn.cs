// Stand-in for the server's HTTPS administration and signalling API, with its state in memory.
// It also starts the relay stand-in, whose route it hands out in offers and meeting joins.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TeamAccess.Core.Meetings;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;
using TeamAccess.Core.Security;

namespace TeamAccess.StandIn;

public sealed class ServerStandIn : IAsyncDisposable
{
    public const string CertificateFile = "signalling.pfx";
    private const int TooEarlyStatusCode = 425;
    private static readonly TimeSpan AgentCodeLifetime = TimeSpan.FromMinutes(10);

    private readonly string enrollmentSecret;
    private readonly string administratorSecret;
    private readonly int httpsPort;
    private readonly X509Certificate2 certificate = StandInCertificate.LoadOrCreate(CertificateFile, "TeamAccess.Server");
    private readonly object gate = new();
    private readonly Dictionary<string, string> credentials = [];
    private readonly Dictionary<string, (string DeviceId, DateTimeOffset ExpiresAt)> agentCodes = [];
    private readonly Dictionary<(string Controller, string Target), bool> access = [];
    private readonly HashSet<string> administrators = [];
    private readonly Dictionary<string, (TeamKeyInfo Info, string Key)> teamKeys = [];
    private readonly Dictionary<string, DevicePresence> presence = [];
    private readonly Dictionary<string, Queue<ConnectionOffer>> pendingOffers = [];
    private readonly Dictionary<string, Meeting> meetings = [];
    private readonly Dictionary<string, Queue<MeetingInvite>> pendingInvites = [];
    private WebApplication? app;

    public ServerStandIn(string enrollmentSecret, string administratorSecret, int httpsPort = 0, int relayPort = 0)
    {
        this.enrollmentSecret = enrollmentSecret;
        this.administratorSecret = administratorSecret;
        this.httpsPort = httpsPort;
        Relay = new RelayStandIn(relayPort, FindMeetingHost);
    }

    public RelayStandIn Relay { get; }

    public Uri Address { get; private set; } = new("https://127.0.0.1/");

    public string Fingerprint => CertificateFactory.Fingerprint(certificate);

    private sealed record Meeting(ScheduledMeetingInfo Info, HashSet<string> Invited, MeetingHostStandIn Host, string SessionId, bool Scheduled);

    private MeetingHostStandIn? FindMeetingHost(string sessionId)
    {
        lock (gate)
        {
            return meetings.Values.FirstOrDefault(meeting => meeting.SessionId == sessionId)?.Host;
        }
    }

    public async Task StartAsync()
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate)));
        app = builder.Build();
        MapAdministration(app);
        MapSignalling(app);
        MapMeetings(app);
        Relay.Start();
        await app.StartAsync();
        Address = new Uri(app.Urls.First());
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => app!.WaitForShutdownAsync();

    private static string NewSecret() => RandomNumberGenerator.GetHexString(32, lowercase: true);

    private IResult Locked(Func<IResult> handler)
    {
        lock (gate)
        {
            return handler();
        }
    }

    private IResult Administrator(string secret, Func<IResult> handler)
        => secret == administratorSecret ? Locked(handler) : Results.Unauthorized();

    private IResult Issue(string deviceId)
    {
        string credential = NewSecret();
        credentials[deviceId] = credential;
        return Results.Ok(new EnrollmentResponse(credential));
    }

    private void MapAdministration(WebApplication web)
    {
        web.MapPost("/api/admin/enroll", (EnrollmentRequest request) => request.BootstrapSecret != enrollmentSecret
            ? Results.Unauthorized()
            : Locked(() => credentials.ContainsKey(request.DeviceId) ? Results.Conflict() : Issue(request.DeviceId)));
        web.MapPost("/api/admin/rotate", (CredentialRotationRequest request) => request.BootstrapSecret != enrollmentSecret
            ? Results.Unauthorized()
            : Locked(() => credentials.ContainsKey(request.DeviceId) ? Issue(request.DeviceId) : Results.NotFound()));
        web.MapPost("/api/admin/revoke", (RevocationRequest request) => Administrator(request.AdministratorSecret,
            () => credentials.Remove(request.DeviceId) ? Results.Ok() : Results.NotFound()));

        web.MapPost("/api/admin/agent-enrollment-code", (AgentEnrollmentCodeRequest request) => Administrator(request.AdministratorSecret, () =>
        {
            string code = RandomNumberGenerator.GetHexString(12, lowercase: true);
            DateTimeOffset expiresAt = DateTimeOffset.UtcNow + AgentCodeLifetime;
            agentCodes[code] = (request.DeviceId, expiresAt);
            return Results.Ok(new AgentEnrollmentCodeResponse(code, expiresAt));
        }));
        web.MapPost("/api/agent/enroll", (AgentEnrollmentClaimRequest request) => Locked(() =>
        {
            if (!agentCodes.TryGetValue(request.Code, out var bound) || bound.DeviceId != request.DeviceId || bound.ExpiresAt < DateTimeOffset.UtcNow)
            {
                return Results.Unauthorized();
            }
            if (credentials.ContainsKey(request.DeviceId))
            {
                return Results.Conflict();
            }
            agentCodes.Remove(request.Code);
            return Issue(request.DeviceId);
        }));

        web.MapPost("/api/admin/access/list", (TeamAccessRequest request) => Administrator(request.AdministratorSecret, () =>
            Results.Ok(new TeamAccessSnapshot(
                access.Select(grant => new AccessGrant(grant.Key.Controller, grant.Key.Target, grant.Value)).ToArray(),
                administrators.Order().ToArray()))));
        web.MapPost("/api/admin/access/set", (AccessGrantRequest request) => Administrator(request.AdministratorSecret, () =>
        {
            access[(request.ControllerDeviceId, request.TargetDeviceId)] = request.Allowed;
            return Results.Ok();
        }));
        web.MapPost("/api/admin/device-admin", (DeviceAdminRequest request) => Administrator(request.AdministratorSecret, () =>
        {
            _ = request.Administrator ? administrators.Add(request.DeviceId) : administrators.Remove(request.DeviceId);
            return Results.Ok();
        }));

        web.MapPost("/api/admin/team-key", (TeamKeyRequest request) => Administrator(request.AdministratorSecret, () =>
        {
            TeamKeyInfo info = new(Guid.NewGuid().ToString("N"), request.Name, DateTimeOffset.UtcNow, false);
            string key = NewSecret();
            teamKeys[info.KeyId] = (info, key);
            return Results.Ok(new TeamKeyResponse(info.KeyId, key));
        }));
        web.MapPost("/api/admin/team-key/list", (TeamKeyListRequest request) => Administrator(request.AdministratorSecret,
            () => Results.Ok(teamKeys.Values.Select(entry => entry.Info).ToArray())));
        web.MapPost("/api/admin/team-key/revoke", (TeamKeyRevokeRequest request) => Administrator(request.AdministratorSecret, () =>
        {
            if (!teamKeys.TryGetValue(request.KeyId, out var entry))
            {
                return Results.NotFound();
            }
            teamKeys[request.KeyId] = (entry.Info with { Revoked = true }, entry.Key);
            return Results.Ok();
        }));
        web.MapPost("/api/team/join", (TeamJoinRequest request) => Locked(() =>
            IsLiveTeamKey(request.TeamKey) ? Issue(request.DeviceId) : Results.Unauthorized()));
        web.MapPost("/api/controller/bootstrap", (ControllerBootstrapRequest request) => Locked(() =>
            IsLiveTeamKey(request.Code)
                ? Results.Ok(new ControllerBootstrapResponse(enrollmentSecret))
                : Results.Text("The team key is unknown or revoked.", statusCode: StatusCodes.Status401Unauthorized)));
    }

    private bool IsLiveTeamKey(string key) => teamKeys.Values.Any(entry => entry.Key == key && !entry.Info.Revoked);

    /// <summary>The device must be enrolled under this credential and prove the enrollment secret.</summary>
    private IResult Signalling(string deviceId, string nonce, string proof, string credential, Func<IResult> handler)
        => Locked(() => credentials.TryGetValue(deviceId, out string? known) && known == credential
            && SignallingAuthenticator.Verify(deviceId, nonce, proof, enrollmentSecret)
                ? handler()
                : Results.Unauthorized());

    private IResult Signalling(SignallingHello hello, Func<IResult> handler)
        => Signalling(hello.DeviceId, hello.Nonce, hello.Proof, hello.Credential, handler);

    private void MapSignalling(WebApplication web)
    {
        web.MapPost("/api/devices/register", (SignallingHello hello) => Signalling(hello, () =>
        {
            DevicePresence registered = new(hello.DeviceId, hello.DeviceName, hello.CertificateFingerprint, hello.Endpoints, DateTimeOffset.UtcNow);
            presence[hello.DeviceId] = registered;
            return Results.Ok(registered);
        }));
        web.MapPost("/api/devices/list", (SignallingHello hello) => Signalling(hello, () => Results.Ok(presence.Values.ToArray())));

        web.MapPost("/api/connections/offers", (ConnectionRequest request) => Signalling(request.DeviceId, request.Nonce, request.Proof, request.Credential, () =>
        {
            if (!presence.TryGetValue(request.TargetDeviceId, out DevicePresence? target))
            {
                return Results.NotFound();
            }
            if (access.TryGetValue((request.DeviceId, request.TargetDeviceId), out bool allowed) && !allowed)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            RelayRoute route = RouteTo(Guid.NewGuid().ToString("N"));
            presence.TryGetValue(request.DeviceId, out DevicePresence? requester);
            Enqueue(pendingOffers, request.TargetDeviceId, new ConnectionOffer(
                request.DeviceId, requester?.CertificateFingerprint ?? "", requester?.Endpoints.FirstOrDefault(), route));
            return Results.Ok(new ConnectionOffer(target.DeviceId, target.CertificateFingerprint, target.Endpoints.FirstOrDefault(), route));
        }));
        web.MapPost("/api/connections/pending", (SignallingHello hello) => Signalling(hello, () => OkOrJsonNull(Dequeue(pendingOffers, hello.DeviceId))));
    }

    private RelayRoute RouteTo(string sessionId) => new(IPAddress.Loopback.ToString(), Relay.Port, sessionId, Relay.Fingerprint);

    private static void Enqueue<T>(Dictionary<string, Queue<T>> queues, string deviceId, T item)
    {
        if (!queues.TryGetValue(deviceId, out Queue<T>? queue))
        {
            queues[deviceId] = queue = new Queue<T>();
        }
        queue.Enqueue(item);
    }

    /// <summary>Nothing pending is answered with the JSON literal null.</summary>
    private static IResult OkOrJsonNull(object? value) => value is null ? Results.Text("null", "application/json") : Results.Ok(value);

    private static T? Dequeue<T>(Dictionary<string, Queue<T>> queues, string deviceId) where T : class
        => queues.TryGetValue(deviceId, out Queue<T>? queue) && queue.TryDequeue(out T? item) ? item : null;

    private void MapMeetings(WebApplication web)
    {
        web.MapPost("/api/meetings/create", (MeetingCreateRequest request) => Signalling(request.Hello,
            () => Results.Ok(new MeetingCreateResponse(Open(request.Hello.DeviceId, request.Title, null, 0, request.Invites, request.Settings).Info.MeetingId))));
        web.MapPost("/api/meetings/schedule", (MeetingScheduleRequest request) => Signalling(request.Hello,
            () => Results.Ok(Open(request.Hello.DeviceId, request.Title, request.StartsAt, request.DurationMinutes, request.Invites, request.Settings).Info)));
        web.MapPost("/api/meetings/scheduled", (SignallingHello hello) => Signalling(hello, () => Results.Ok(meetings.Values
            .Where(meeting => meeting.Scheduled && (meeting.Info.HostDeviceId == hello.DeviceId || meeting.Invited.Contains(hello.DeviceId)))
            .Select(meeting => meeting.Info).ToArray())));
        web.MapPost("/api/meetings/invite", (MeetingInviteRequest request) => Signalling(request.Hello, () => HostOnly(request.Hello, request.MeetingId, meeting =>
            Results.Ok(new MeetingInviteResponse(Invite(meeting, request.DeviceIds))))));
        web.MapPost("/api/meetings/schedule/cancel", (MeetingCancelRequest request) => Signalling(request.Hello, () => HostOnly(request.Hello, request.MeetingId, meeting =>
        {
            meetings.Remove(meeting.Info.MeetingId);
            return Results.Ok();
        })));
        web.MapPost("/api/meetings/join", (MeetingJoinRequest request) => Signalling(request.Hello, () =>
        {
            if (!meetings.TryGetValue(request.MeetingId, out Meeting? meeting))
            {
                return Results.NotFound();
            }
            if (meeting.Info.HostDeviceId != request.Hello.DeviceId && !meeting.Invited.Contains(request.Hello.DeviceId))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            if (meeting.Scheduled && DateTimeOffset.UtcNow < meeting.Info.StartsAt)
            {
                return Results.Text(meeting.Info.StartsAt.ToString("O"), statusCode: TooEarlyStatusCode);
            }
            return Results.Ok(RouteTo(meeting.SessionId));
        }));
        web.MapPost("/api/meetings/pending", (SignallingHello hello) => Signalling(hello, () => OkOrJsonNull(Dequeue(pendingInvites, hello.DeviceId))));
    }

    private Meeting Open(string hostDeviceId, string title, DateTimeOffset? startsAt, int durationMinutes, string[] invites, MeetingSettings? settings)
    {
        ScheduledMeetingInfo info = new(Guid.NewGuid().ToString("N"), title, startsAt ?? DateTimeOffset.UtcNow, durationMinutes, hostDeviceId);
        Meeting meeting = new(info, [], new MeetingHostStandIn(hostDeviceId, settings ?? new MeetingSettings()), Guid.NewGuid().ToString("N"), startsAt is not null);
        meetings[info.MeetingId] = meeting;
        Invite(meeting, invites);
        return meeting;
    }

    /// <summary>Returns the ids newly invited; each of them gets a pending invite.</summary>
    private string[] Invite(Meeting meeting, string[] deviceIds)
    {
        string[] invited = deviceIds.Where(id => id != meeting.Info.HostDeviceId && meeting.Invited.Add(id)).ToArray();
        foreach (string deviceId in invited)
        {
            Enqueue(pendingInvites, deviceId, new MeetingInvite(meeting.Info.MeetingId, meeting.Info.Title, meeting.Info.HostDeviceId));
        }
        return invited;
    }

    private IResult HostOnly(SignallingHello hello, string meetingId, Func<Meeting, IResult> handler)
        => !meetings.TryGetValue(meetingId, out Meeting? meeting) ? Results.NotFound()
            : meeting.Info.HostDeviceId != hello.DeviceId ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : handler(meeting);

    public async ValueTask DisposeAsync()
    {
        await Relay.DisposeAsync();
        if (app is not null)
        {
            await app.DisposeAsync();
        }
    }
}
