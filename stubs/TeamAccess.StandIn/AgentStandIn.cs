// Stand-in for the agent on the remote device. It pairs a controller by its pairing code, answers
// with its status, takes a credential when it has none, and otherwise streams a stand-in screen:
// each frame's bytes name the frame's number and the last input applied. Given the server, it
// enrolls itself, registers its endpoint and serves each offer it claims through the relay.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;
using TeamAccess.Core.Security;

namespace TeamAccess.StandIn;

public sealed class AgentStandIn : IAsyncDisposable
{
    public const string CertificateFile = "agent.pfx";
    private const int ScreenWidth = 1280;
    private const int ScreenHeight = 800;
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan OfferPollInterval = TimeSpan.FromMilliseconds(500);

    private readonly TlsListener listener;
    private readonly X509Certificate2 certificate = StandInCertificate.LoadOrCreate(CertificateFile, "TeamAccess.Agent");
    private readonly bool grantsControl;
    private readonly CancellationTokenSource stop = new();

    public AgentStandIn(string deviceId, string? pairingCode, int port, bool grantsControl, string? credentialRoot = null)
    {
        DeviceId = deviceId;
        PairingCode = pairingCode ?? Core.Security.PairingCode.Generate();
        this.grantsControl = grantsControl;
        Credentials = new AgentCredentialStore(deviceId, credentialRoot);
        listener = new TlsListener(port, certificate, (ssl, _) => ServeAsync(ssl));
    }

    public string DeviceId { get; }

    public string PairingCode { get; }

    public AgentCredentialStore Credentials { get; }

    public int Port => listener.Port;

    public string Fingerprint => CertificateFactory.Fingerprint(certificate);

    public void Start() => listener.Start();

    /// <summary>
    /// Enrolls with the enrollment secret when the store holds no credential, registers this
    /// agent's endpoint, then claims pending offers until disposed.
    /// </summary>
    public async Task ConnectToServerAsync(Uri server, string serverFingerprint, string enrollmentSecret)
    {
        string? credential = Credentials.TryLoad();
        if (credential is null)
        {
            AuthorizationAdminClient admin = new(server, serverFingerprint);
            credential = (await admin.EnrollOrRotateAsync(new EnrollmentRequest(DeviceId, enrollmentSecret), stop.Token)).Credential;
            Credentials.Save(credential);
        }
        SignallingClient signalling = new(server, new DeviceIdentity(DeviceId), DeviceId, Fingerprint, enrollmentSecret, serverFingerprint, credential, "agent");
        DeviceEndpoint[] endpoints = [new(IPAddress.Loopback.ToString(), Port)];
        await signalling.RegisterAsync(endpoints, stop.Token);
        _ = ClaimOffersAsync(signalling, endpoints);
    }

    private async Task ClaimOffersAsync(SignallingClient signalling, DeviceEndpoint[] endpoints)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                if (await signalling.ClaimPendingOfferAsync(endpoints, stop.Token) is { RelayRoute: { } route })
                {
                    _ = ServeRelayAsync(route);
                    continue;
                }
                await Task.Delay(OfferPollInterval, stop.Token);
            }
            catch (Exception) when (!stop.IsCancellationRequested)
            {
                await Task.Delay(OfferPollInterval);
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    private async Task ServeRelayAsync(RelayRoute route)
    {
        try
        {
            await using PinnedRelayConnection connection = await new PinnedRelayConnector(DeviceId).ConnectAsync(route, stop.Token);
            await ServeAsync(connection.Stream);
        }
        catch (Exception)
        {
            // A failed relay session ends only itself.
        }
    }

    private async Task ServeAsync(Stream stream)
    {
        CancellationToken token = stop.Token;
        AuthenticationRequest? request = await JsonLineProtocol.ReadAsync<AuthenticationRequest>(stream, token);
        if (request is null)
        {
            return;
        }
        if (request.Proof != Core.Security.PairingCode.CreateProof(request.Nonce, PairingCode))
        {
            await JsonLineProtocol.WriteAsync(stream, new AuthenticationResponse(false, "The pairing code is wrong."), token);
            return;
        }
        await JsonLineProtocol.WriteAsync(stream, new AuthenticationResponse(true, "Paired."), token);
        await JsonLineProtocol.WriteAsync(stream, new StatusMessage(DeviceId, "TeamAccess stand-in agent", ScreenWidth, ScreenHeight), token);

        if (Credentials.TryLoad() is null)
        {
            CredentialProvisionRequest? provision = await JsonLineProtocol.ReadAsync<CredentialProvisionRequest>(stream, token);
            if (provision is not null)
            {
                Credentials.Save(provision.Credential);
                await JsonLineProtocol.WriteAsync(stream, new CredentialProvisionResponse(true, "The credential is saved."), token);
            }
            return;
        }
        await new Session(stream, grantsControl).RunAsync(token);
    }

    /// <summary>One controller's session: frames out, one per acknowledgement; control, input and side packets in.</summary>
    private sealed class Session(Stream stream, bool grantsControl)
    {
        private readonly SemaphoreSlim writeLock = new(1, 1);
        private readonly SemaphoreSlim acknowledged = new(0);
        private volatile string lastInput = "none";
        private volatile bool controlled;

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            using CancellationTokenSource session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Task frames = SendFramesAsync(session.Token);
            try
            {
                while (await RemoteSessionProtocol.ReadPacketAsync(stream, session.Token) is { } packet)
                {
                    await HandleAsync(packet, session.Token);
                }
            }
            finally
            {
                session.Cancel();
                await frames.ContinueWith(_ => { }, CancellationToken.None);
            }
        }

        private async Task HandleAsync(SessionPacket packet, CancellationToken cancellationToken)
        {
            switch (packet.Kind)
            {
                case SessionPacketKind.FrameAck:
                    acknowledged.Release();
                    break;
                case SessionPacketKind.RemoteControlRequest:
                    controlled = grantsControl && RemoteSessionProtocol.Deserialize<RemoteControlRequest>(packet).Enabled;
                    await WriteAsync(() => RemoteSessionProtocol.WriteControlResponseAsync(stream, new RemoteControlResponse(controlled), cancellationToken), cancellationToken);
                    break;
                case SessionPacketKind.Input:
                    if (controlled)
                    {
                        RemoteInputEvent input = RemoteSessionProtocol.Deserialize<RemoteInputEvent>(packet);
                        lastInput = input.Key is null ? $"{input.Kind} {input.X},{input.Y}" : $"{input.Kind} {input.Key}";
                    }
                    break;
                default:
                    await WriteAsync(() => RemoteSessionProtocol.WritePacketAsync(stream, packet.Kind, packet.Payload, cancellationToken), cancellationToken);
                    break;
            }
        }

        private async Task SendFramesAsync(CancellationToken cancellationToken)
        {
            for (int number = 1; !cancellationToken.IsCancellationRequested; number++)
            {
                byte[] frame = Encoding.UTF8.GetBytes($"frame {number}; input {lastInput}");
                await WriteAsync(() => RemoteSessionProtocol.WriteFrameAsync(stream, frame, cancellationToken), cancellationToken);
                await acknowledged.WaitAsync(cancellationToken);
                await Task.Delay(FrameInterval, cancellationToken);
            }
        }

        private async Task WriteAsync(Func<Task> write, CancellationToken cancellationToken)
        {
            await writeLock.WaitAsync(cancellationToken);
            try
            {
                await write();
            }
            finally
            {
                writeLock.Release();
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Dispose();
        return ValueTask.CompletedTask;
    }
}
