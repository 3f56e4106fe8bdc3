using TeamAccess.Core.Protocol;
using TeamAccess.Core.Security;

namespace TeamAccess.Core.Networking;

public sealed partial class ControllerConnector
{
    /// <summary>
    /// Asks the agent of the running session to let this controller's input through. The answer
    /// arrives through the session's remoteControlStateChanged callback.
    /// </summary>
    public async Task RequestRemoteControlAsync(RemoteControlRequest request, CancellationToken cancellationToken = default)
    {
        await WriteControlAsync(request, cancellationToken);
    }

    /// <summary>
    /// Runs the pairing handshake on an open stream, hands the agent's status to connected, then
    /// reads packets until the stream ends. Each frame is acknowledged after frameReceived returns,
    /// which lets the agent send the next one.
    /// </summary>
    private async Task RunSessionAsync(Stream stream, DeviceIdentity controllerIdentity, string pairingCode, Func<StatusMessage, Task> connected, Func<ReadOnlyMemory<byte>, Task> frameReceived, Func<bool, Task>? remoteControlStateChanged, CancellationToken cancellationToken, Func<SessionPacket, ValueTask>? sidePacketReceived = null)
    {
        string nonce = Guid.NewGuid().ToString("N");
        AuthenticationRequest request = new AuthenticationRequest(controllerIdentity.DeviceId, pairingCode, nonce, PairingCode.CreateProof(nonce, pairingCode));
        await JsonLineProtocol.WriteAsync(stream, request, cancellationToken);
        AuthenticationResponse response = await JsonLineProtocol.ReadAsync<AuthenticationResponse>(stream, cancellationToken) ?? throw new InvalidOperationException("Agent closed the connection.");
        if (!response.Accepted)
        {
            throw new UnauthorizedAccessException(response.Message);
        }

        StatusMessage status = await JsonLineProtocol.ReadAsync<StatusMessage>(stream, cancellationToken) ?? throw new InvalidOperationException("Agent did not return a status.");
        DevelopmentDiagnostics.Write("controller", "session-authenticated");
        await connected(status);

        while (await RemoteSessionProtocol.ReadPacketAsync(stream, cancellationToken) is { } packet)
        {
            switch (packet.Kind)
            {
                case SessionPacketKind.Frame:
                    await frameReceived(packet.Payload);
                    await WriteAckAsync(cancellationToken);
                    break;
                case SessionPacketKind.RemoteControlResponse:
                    bool granted = RemoteSessionProtocol.Deserialize<RemoteControlResponse>(packet).Granted;
                    if (remoteControlStateChanged is not null)
                    {
                        await remoteControlStateChanged(granted);
                    }
                    break;
                default:
                    if (sidePacketReceived is not null)
                    {
                        await sidePacketReceived(packet);
                    }
                    break;
            }
        }
    }
}
