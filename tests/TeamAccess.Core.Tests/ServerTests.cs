/*
 * Tests the server through its admin and signalling clients: enrollment and rotation, agent
 * enrollment codes, access grants, team keys, offers and the relay, certificate pinning, and
 * meetings. Each test uses device ids of its own, because the ServerFixture server and its state
 * are shared by the whole class. A refusal is checked either by the HTTP status that StatusOf
 * takes from the thrown HttpRequestException or by the specific exception the client throws.
 */
using System.Net;
using System.Security.Authentication;
using TeamAccess.Core.Meetings;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;
using static TeamAccess.Core.Tests.ServerFixture;

namespace TeamAccess.Core.Tests;

public sealed class ServerTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture fixture;

    public ServerTests(ServerFixture fixture)
    {
        this.fixture = fixture;
        // The stand-in's certificate is self-signed, which the clients accept in Development only.
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", "Development");
    }

    /// <summary>
    /// Fails the test if the call succeeds; otherwise returns the status code of the
    /// HttpRequestException it threw.
    /// </summary>
    private static async Task<HttpStatusCode?> StatusOf(Func<Task> call)
        => (await Assert.ThrowsAsync<HttpRequestException>(call)).StatusCode;

    [Fact]
    public async Task EnrollRotateAndRevokeDecideWhichCredentialSignallingAccepts()
    {
        EnrollmentRequest enrollment = new("enrolled-1", EnrollmentSecret);
        string first = (await fixture.Admin.EnrollAsync(enrollment)).Credential;
        // A successful list shows that signalling accepts the first credential.
        await fixture.Client("enrolled-1", first).ListAsync();
        // Enrolling the same device a second time is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await StatusOf(() => fixture.Admin.EnrollAsync(enrollment)));

        // Already enrolled, so the device's credential is rotated and the old one stops working.
        string second = (await fixture.Admin.EnrollOrRotateAsync(enrollment)).Credential;
        // After the rotation, the first credential is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusOf(() => fixture.Client("enrolled-1", first).ListAsync()));
        // The current credential with a wrong enrollment secret is refused too, so the client's
        // enrollment secret is checked alongside its credential.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusOf(() => fixture.Client("enrolled-1", second, "wrong secret").ListAsync()));
        await fixture.Client("enrolled-1", second).ListAsync();

        await fixture.Admin.RevokeAsync(new RevocationRequest(AdministratorSecret, "enrolled-1"));
        // After revocation, even the rotated credential gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusOf(() => fixture.Client("enrolled-1", second).ListAsync()));
    }

    [Fact]
    public async Task AgentEnrollmentCodeIsClaimedOnceAndByItsOwnDevice()
    {
        // The code is created for the device agent-code-1.
        string code = (await fixture.Admin.CreateAgentEnrollmentCodeAsync(new AgentEnrollmentCodeRequest(AdministratorSecret, "agent-code-1"))).Code;
        HttpRequestException refused = await Assert.ThrowsAsync<HttpRequestException>(
            () => fixture.Admin.ClaimAgentEnrollmentAsync(new AgentEnrollmentClaimRequest("agent-code-2", code)));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // When claimed by another device id, the code is refused with 401 and this explanatory
        // message.
        Assert.StartsWith("Agent enrollment failed with HTTP 401 (Unauthorized): the code, key or administrator secret was rejected", refused.Message);

        string credential = (await fixture.Admin.ClaimAgentEnrollmentAsync(new AgentEnrollmentClaimRequest("agent-code-1", code))).Credential;
        await fixture.Client("agent-code-1", credential).ListAsync();
        // The code works only once: a second claim by its own device is also refused.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusOf(() => fixture.Admin.ClaimAgentEnrollmentAsync(new AgentEnrollmentClaimRequest("agent-code-1", code))));
    }

    [Fact]
    public async Task TeamAccessKeepsGrantsAndAdministratorsAndRefusesAnOfferSetOff()
    {
        SignallingClient controller = await fixture.EnrollAsync("access-controller");
        await (await fixture.EnrollAsync("access-agent")).RegisterAsync([]);
        // The last value of the grant is false, and the test expects an offer from this controller
        // to that agent to be refused.
        await fixture.Admin.SetAccessAsync(new AccessGrantRequest(AdministratorSecret, "access-controller", "access-agent", false));
        await fixture.Admin.SetDeviceAdminAsync(new DeviceAdminRequest(AdministratorSecret, "access-controller", true));

        TeamAccessSnapshot snapshot = await fixture.Admin.GetTeamAccessAsync(new TeamAccessRequest(AdministratorSecret));
        Assert.Contains(new AccessGrant("access-controller", "access-agent", false), snapshot.Grants);
        // The snapshot lists the grant exactly as it was set and the controller as an
        // administrator.
        Assert.Contains("access-controller", snapshot.Administrators);
        // Even as an administrator, the controller gets 403 for the offer.
        Assert.Equal(HttpStatusCode.Forbidden, await StatusOf(() => controller.RequestOfferAsync("access-agent")));
    }

    [Fact]
    public async Task TeamKeyBootstrapsAndJoinsUntilRevoked()
    {
        TeamKeyResponse key = await fixture.Admin.CreateTeamKeyAsync(new TeamKeyRequest(AdministratorSecret, "laptops"));
        // With the key, a controller can fetch the enrollment secret for its bootstrap.
        Assert.Equal(EnrollmentSecret, await fixture.Admin.RetrieveControllerBootstrapSecretAsync("team-1", key.Key));
        string credential = (await fixture.Admin.JoinTeamAsync(new TeamJoinRequest("team-1", key.Key))).Credential;
        await fixture.Client("team-1", credential).ListAsync();

        await fixture.Admin.RevokeTeamKeyAsync(new TeamKeyRevokeRequest(AdministratorSecret, key.KeyId));
        // The revoked key stays in the list, marked as revoked.
        Assert.Contains(await fixture.Admin.ListTeamKeysAsync(new TeamKeyListRequest(AdministratorSecret)), info => info.KeyId == key.KeyId && info.Revoked);
        HttpRequestException bootstrap = await Assert.ThrowsAsync<HttpRequestException>(() => fixture.Admin.RetrieveControllerBootstrapSecretAsync("team-1", key.Key));
        // The client's error message ends with the server's own reason.
        Assert.EndsWith("Server response: The team key is unknown or revoked.", bootstrap.Message);
        // A device id that has not joined yet is refused once the key is revoked.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusOf(() => fixture.Admin.JoinTeamAsync(new TeamJoinRequest("team-2", key.Key))));
    }

    [Fact]
    public async Task RegisteredDeviceIsListedAndOfferedOnceToBothSidesOverOneRelay()
    {
        SignallingClient controller = await fixture.EnrollAsync("offer-controller");
        SignallingClient agent = await fixture.EnrollAsync("offer-agent");
        // Registers one endpoint on port 7000, which the controller's listing then shows as the
        // agent's only endpoint.
        await agent.RegisterAsync([new DeviceEndpoint("127.0.0.1", 7000)]);
        Assert.Contains(await controller.ListAsync(), device => device.DeviceId == "offer-agent" && device.Endpoints.Single().Port == 7000);

        InternetConnectionPlanner planner = new();
        // The offer to the controller has the agent's endpoint, and the planner picks Direct for
        // it.
        ConnectionOffer offer = planner.RequireAuthenticatedOffer(await controller.RequestOfferAsync("offer-agent"));
        Assert.Equal(ConnectionRoute.Direct, planner.SelectRoute(offer));
        ConnectionOffer pending = planner.RequireAuthenticatedOffer((await agent.ClaimPendingOfferAsync([]))!);
        // The agent's pending offer names the controller, and the planner picks Relay for it.
        Assert.Equal(("offer-controller", ConnectionRoute.Relay), (pending.DeviceId, planner.SelectRoute(pending)));
        // A pending offer is handed out only once; claiming again gives null.
        Assert.Null(await agent.ClaimPendingOfferAsync([]));

        await using PinnedRelayConnection first = await new PinnedRelayConnector("offer-controller").ConnectAsync(offer.RelayRoute!);
        await using PinnedRelayConnection second = await new PinnedRelayConnector("offer-agent").ConnectAsync(pending.RelayRoute!);
        await first.Stream.WriteAsync("hello"u8.ToArray());
        byte[] received = new byte[5];
        await second.Stream.ReadExactlyAsync(received);
        // The bytes written on the controller's connection arrive on the agent's, so both routes
        // lead into one relay session.
        Assert.Equal("hello"u8.ToArray(), received);
    }

    [Fact]
    public async Task ServerOrRelayWithAnotherCertificateIsRefused()
    {
        string otherPin = CertificateFactory.Fingerprint(CertificateFactory.CreateEphemeral("other"));
        await Assert.ThrowsAsync<HttpRequestException>(
            () => new AuthorizationAdminClient(fixture.Server.Address, otherPin).EnrollAsync(new EnrollmentRequest("pin-1", EnrollmentSecret)));
        // The relay's real port with a wrong pin, so the TLS handshake fails with
        // AuthenticationException.
        RelayRoute route = new("127.0.0.1", fixture.Server.Relay.Port, "session", otherPin);
        await Assert.ThrowsAsync<AuthenticationException>(() => new PinnedRelayConnector("pin-1").ConnectAsync(route));
    }

    [Fact]
    public async Task MeetingIsJoinedByItsHostAndInviteesOnly()
    {
        SignallingClient host = await fixture.EnrollAsync("meeting-host");
        SignallingClient guest = await fixture.EnrollAsync("meeting-guest");
        SignallingClient outsider = await fixture.EnrollAsync("meeting-outsider");
        string meetingId = (await host.CreateMeetingAsync("Standup", ["meeting-guest"])).MeetingId;
        // Inviting a guest who is already invited together with a new device returns only the
        // newly invited meeting-late.
        Assert.Equal(["meeting-late"], await host.InviteToMeetingAsync(meetingId, ["meeting-guest", "meeting-late"]));

        Assert.Equal(new MeetingInvite(meetingId, "Standup", "meeting-host"), await guest.ClaimMeetingInviteAsync());
        // The guest claims its invite once; a second claim gives null.
        Assert.Null(await guest.ClaimMeetingInviteAsync());
        // Host and guest are given the same relay session.
        Assert.Equal((await host.JoinMeetingAsync(meetingId)).SessionId, (await guest.JoinMeetingAsync(meetingId)).SessionId);
        // A device that is neither the host nor invited gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, await StatusOf(() => outsider.JoinMeetingAsync(meetingId)));
    }

    [Fact]
    public async Task ScheduledMeetingIsListedRefusedBeforeItsStartAndCancelled()
    {
        SignallingClient host = await fixture.EnrollAsync("schedule-host");
        SignallingClient guest = await fixture.EnrollAsync("schedule-guest");
        // One hour ahead, so joining now is too early.
        DateTimeOffset startsAt = DateTimeOffset.UtcNow.AddHours(1);
        ScheduledMeetingInfo scheduled = await host.ScheduleMeetingAsync("Review", startsAt, 30, ["schedule-guest"]);
        // The invited guest sees the scheduled meeting in its list.
        Assert.Equal([scheduled], await guest.ListScheduledMeetingsAsync());

        MeetingNotStartedException early = await Assert.ThrowsAsync<MeetingNotStartedException>(() => guest.JoinMeetingAsync(scheduled.MeetingId));
        // The exception carries the start time given when the meeting was scheduled.
        Assert.Equal(startsAt, early.StartsAt);
        // Only the host may cancel, so the guest gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, await StatusOf(() => guest.CancelScheduledMeetingAsync(scheduled.MeetingId)));
        await host.CancelScheduledMeetingAsync(scheduled.MeetingId);
        // After the host cancels, the meeting no longer appears in the host's own list.
        Assert.Empty(await host.ListScheduledMeetingsAsync());
    }
}
