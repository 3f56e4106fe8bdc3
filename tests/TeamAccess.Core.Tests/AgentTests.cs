/*
 * Exercises an agent started in-process on loopback, driven by a ControllerConnector directly and,
 * in one test, through the shared ServerFixture server's relay. Each test gets a fresh agent with
 * its own temporary directory, started in InitializeAsync and disposed in DisposeAsync, while the
 * server is shared by the whole class. Session frames pass through OnFrame, which records them and
 * completes the task that Shown last set up. So a test calls Shown before the action whose frame
 * it waits for.
 */
using System.Security.Authentication;
using System.Text;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;
using TeamAccess.StandIn;

namespace TeamAccess.Core.Tests;

public sealed class AgentTests : IClassFixture<ServerFixture>, IAsyncLifetime
{
    private static readonly DeviceIdentity Controller = new("controller-1");
    private readonly ServerFixture fixture;
    /// <summary>
    /// xUnit builds a new instance of the test class for each test, so each test gets its own agent
    /// and temporary directory, and a credential saved in one test never reaches another.
    /// </summary>
    private readonly AgentStandIn agent = new("agent-1", null, 0, grantsControl: true, Directory.CreateTempSubdirectory().FullName);
    private readonly ControllerConnector connector = new();
    private readonly List<string> frames = [];
    private TaskCompletionSource<string> shown = new();
    private string awaited = "";

    public AgentTests(ServerFixture fixture)
    {
        this.fixture = fixture;
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", "Development");
    }

    public Task InitializeAsync()
    {
        agent.Start();
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => agent.DisposeAsync().AsTask();

    /// <summary>Records each frame and completes the awaited task once a frame contains the awaited text.</summary>
    private Task OnFrame(ReadOnlyMemory<byte> frame)
    {
        string text = Encoding.UTF8.GetString(frame.Span);
        frames.Add(text);
        // Only the text set by the latest Shown call is matched, and only against frames arriving
        // after that call; a frame recorded earlier never completes the new task.
        if (text.Contains(awaited))
        {
            shown.TrySetResult(text);
        }
        return Task.CompletedTask;
    }

    private Task<string> Shown(string text)
    {
        awaited = text;
        shown = new TaskCompletionSource<string>();
        // Faults with a TimeoutException if no matching frame arrives within 10 seconds, so a
        // missing frame fails the test instead of hanging it.
        return shown.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ConnectAsyncReturnsTheAgentsStatusAndAWrongCodeItsMessage()
    {
        StatusMessage status = await connector.ConnectAsync("127.0.0.1", agent.Port, agent.Fingerprint, Controller, agent.PairingCode, default);
        Assert.Equal("agent-1", status.DeviceId);
        // Picks a six-digit code that is sure to differ from the agent's own.
        string wrongCode = agent.PairingCode == "123456" ? "654321" : "123456";
        UnauthorizedAccessException refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => connector.ConnectAsync("127.0.0.1", agent.Port, agent.Fingerprint, Controller, wrongCode, default));
        // The agent's refusal surfaces as an UnauthorizedAccessException carrying its message,
        // while the first call with the right code succeeds on the same connector.
        Assert.Equal("The pairing code is wrong.", refused.Message);
    }

    [Fact]
    public async Task ProvisionedCredentialIsKeptByTheAgent()
    {
        CredentialProvisionResponse response = await connector.ProvisionCredentialAsync(
            "127.0.0.1", agent.Port, agent.Fingerprint, Controller, agent.PairingCode, "agent-credential", default);
        Assert.True(response.Saved);
        Assert.Equal("agent-credential", agent.Credentials.TryLoad());
    }

    [Fact]
    public async Task DirectSessionAcknowledgesFramesAppliesInputOnceGrantedAndEchoesSidePackets()
    {
        agent.Credentials.Save("agent-credential");
        TaskCompletionSource<bool> granted = new();
        TaskCompletionSource<SessionPacket> echoed = new();
        using CancellationTokenSource end = new();
        // Set up before connecting, so the second frame cannot be missed; reaching it shows the
        // stream is running before any input is sent.
        Task<string> second = Shown("frame 2;");
        // The grant callback completes granted with the state it receives, so the assertion below
        // requires the first reported state to be true; the side-packet callback completes echoed
        // with the first packet the agent sends back.
        Task session = connector.ConnectAndStreamAsync("127.0.0.1", agent.Port, agent.Fingerprint, Controller, agent.PairingCode,
            _ => Task.CompletedTask, OnFrame, state => Task.FromResult(granted.TrySetResult(state)), end.Token,
            packet => new ValueTask(Task.FromResult(echoed.TrySetResult(packet))));
        await second;

        // Input before remote control is granted is not applied.
        await connector.SendInputAsync(new RemoteInputEvent("pointer-move", 10, 20));
        await connector.RequestRemoteControlAsync(new RemoteControlRequest(true));
        Assert.True(await granted.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Task<string> moved = Shown("input pointer-move 30,40");
        await connector.SendInputAsync(new RemoteInputEvent("pointer-move", 30, 40));
        await moved;
        await connector.SendPacketAsync(SessionPacketKind.Clipboard, "copied"u8.ToArray());
        SessionPacket echo = await echoed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((SessionPacketKind.Clipboard, "copied"), (echo.Kind, Encoding.UTF8.GetString(echo.Payload)));

        end.Cancel();
        // Cancelling ends the session task with an OperationCanceledException or a subclass such
        // as TaskCanceledException, both of which ThrowsAnyAsync accepts.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => session);
        // The first frame reports no input, and no recorded frame mentions the coordinates sent
        // before control was granted.
        Assert.StartsWith("frame 1; input none", frames[0]);
        Assert.DoesNotContain(frames, frame => frame.Contains("10,20"));
    }

    [Fact]
    public async Task RelaySessionRunsOnceTheAgentClaimsTheOffer()
    {
        // The agent connects to the server with the enrollment secret, so that the offer requested
        // below for agent-1 can reach it.
        await agent.ConnectToServerAsync(fixture.Server.Address, fixture.Server.Fingerprint, ServerFixture.EnrollmentSecret);
        SignallingClient signalling = await fixture.EnrollAsync("relay-controller");
        ConnectionOffer offer = await signalling.RequestOfferAsync("agent-1");
        // The test expects this offer to carry a relay route; the controller's end of that relay
        // is then handed to the connector as a plain stream.
        await using PinnedRelayConnection relay = await new PinnedRelayConnector("relay-controller").ConnectAsync(offer.RelayRoute!);

        using CancellationTokenSource end = new();
        TaskCompletionSource<StatusMessage> connected = new();
        Task<string> second = Shown("frame 2;");
        Task session = connector.ConnectAndStreamOverRelayAsync(relay.Stream, Controller, agent.PairingCode,
            status => Task.FromResult(connected.TrySetResult(status)), OnFrame, cancellationToken: end.Token);
        // The second frame arriving shows that the agent claimed the offer and joined the same
        // relay session.
        await second;
        Assert.Equal("agent-1", (await connected.Task).DeviceId);
        end.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => session);
    }

    [Fact]
    public async Task AgentWithAnotherCertificateIsRefusedAndNoSessionMeansNotConnected()
    {
        // The pin of a freshly made certificate cannot match the agent's, so the TLS handshake is
        // refused.
        string otherPin = CertificateFactory.Fingerprint(CertificateFactory.CreateEphemeral("other"));
        await Assert.ThrowsAsync<AuthenticationException>(
            () => connector.ConnectAsync("127.0.0.1", agent.Port, otherPin, Controller, agent.PairingCode, default));
        // The failed connect left no session, so sending input throws InvalidOperationException
        // with this message.
        InvalidOperationException notConnected = await Assert.ThrowsAsync<InvalidOperationException>(
            () => connector.SendInputAsync(new RemoteInputEvent("key-down", Key: "A")));
        Assert.Equal("Remote control is not connected.", notConnected.Message);
    }
}
