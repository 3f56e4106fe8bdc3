// A controller's path through the library, run against the stand-ins (see the README): a team key
// and its bootstrap secret, enrollment, presence, an offer to the agent, and a remote session
// through the pinned relay with remote control and one input event.
using System.Text;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;
using TeamAccess.Core.Security;

string Setting(string name, string? fallback = null)
    => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value
        : fallback ?? throw new InvalidOperationException($"Set {name}.");

Uri server = new(Setting("TEAMACCESS_SERVER", "https://127.0.0.1:5443/"));
// This has no fallback, so the example stops at startup unless the variable is set.
string administratorSecret = Setting("TEAMACCESS_ADMINISTRATOR_SECRET");
string agentDeviceId = Setting("TEAMACCESS_AGENT_DEVICE_ID", "agent-1");
string pairingCode = Setting("TEAMACCESS_AGENT_PAIRING_CODE");
DeviceIdentity controller = new(Setting("TEAMACCESS_CONTROLLER_DEVICE_ID", "controller-1"));
// The fingerprint is read before any call, and both the admin client and the signalling client
// take it as their server pin. A null result stops the run here with setup advice.
string serverPin = DevelopmentCertificatePins.TryGetFingerprint("signalling.pfx")
    ?? throw new InvalidOperationException("No signalling.pfx: set TEAMACCESS_ENVIRONMENT=Development and TEAMACCESS_DEVELOPMENT_ROOT as for the stand-ins.");

AuthorizationAdminClient admin = new(server, serverPin);
// The administrator secret is used only for this call. The team key's Key, not its KeyId, is what
// the next call takes to fetch the controller's enrollment secret.
TeamKeyResponse teamKey = await admin.CreateTeamKeyAsync(new TeamKeyRequest(administratorSecret, "example"));
string enrollmentSecret = await admin.RetrieveControllerBootstrapSecretAsync(controller.DeviceId, teamKey.Key);
Console.WriteLine($"team key {teamKey.KeyId} gave the enrollment secret");

DevelopmentCredentialStore store = new(controller.DeviceId);
// The credential goes through the store and is read back. The null-forgiving TryLoad relies on
// that store returning what Save was just given.
store.Save((await admin.EnrollOrRotateAsync(new EnrollmentRequest(controller.DeviceId, enrollmentSecret))).Credential);
string credential = store.TryLoad()!;
Console.WriteLine($"enrolled {controller.DeviceId}; credential kept in the development store");

// The controller's enrollment secret travels with the credential, and the role is "controller".
SignallingClient signalling = new(server, controller, "Example controller", "", enrollmentSecret, serverPin, credential, "controller");
// The controller registers an empty endpoint list.
await signalling.RegisterAsync([]);
foreach (DevicePresence device in await signalling.ListAsync())
{
    Console.WriteLine($"device {device.DeviceId} ({device.DeviceName}), {device.Endpoints.Count} endpoint(s)");
}

InternetConnectionPlanner planner = new();
// The offer for the agent's device id is used only after RequireAuthenticatedOffer has passed it
// through.
ConnectionOffer offer = planner.RequireAuthenticatedOffer(await signalling.RequestOfferAsync(agentDeviceId));
// SelectRoute is only printed. The next line connects through RelayRoute whatever it picks.
Console.WriteLine($"offer for {offer.DeviceId}: the planner picks {planner.SelectRoute(offer)}; this example takes the relay");

// The null-forgiving RelayRoute assumes the offer carries a relay route. The connection is
// disposed when the program ends.
await using PinnedRelayConnection relay = await new PinnedRelayConnector(controller.DeviceId).ConnectAsync(offer.RelayRoute!);
ControllerConnector connector = new();
using CancellationTokenSource done = new(TimeSpan.FromSeconds(30));
int frames = 0;
try
{
    await connector.ConnectAndStreamOverRelayAsync(
        relay.Stream,
        controller,
        pairingCode,
        status =>
        {
            Console.WriteLine($"status: {status.DeviceName} {status.DeviceId}, screen {status.ScreenWidth}x{status.ScreenHeight}");
            return Task.CompletedTask;
        },
        async frame =>
        {
            string shown = Encoding.UTF8.GetString(frame.Span);
            Console.WriteLine($"frame: {shown}");
            // Frame 1 goes to the else-branch. If its text shows any input, the session is
            // cancelled, otherwise it continues. Frame 2 always asks for remote control and skips
            // that check. From frame 3 on, the first frame whose text no longer ends with "input
            // none" cancels the session, which is how the applied input is seen.
            if (++frames == 2)
            {
                await connector.RequestRemoteControlAsync(new RemoteControlRequest(true));
            }
            else if (!shown.EndsWith("input none"))
            {
                done.Cancel();
            }
        },
        async granted =>
        {
            Console.WriteLine($"remote control granted: {granted}");
            // When control is granted, one pointer move to (100, 200) is sent. A refusal cancels
            // the session at once instead of waiting out the 30 s.
            if (granted)
            {
                await connector.SendInputAsync(new RemoteInputEvent("pointer-move", 100, 200));
            }
            else
            {
                done.Cancel();
            }
        },
        done.Token);
}
catch (OperationCanceledException)
{
}
// The count is printed whether the session ended by cancellation, by timeout or by the stream
// closing.
Console.WriteLine($"session ended after {frames} frames");
