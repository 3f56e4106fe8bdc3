/*
 * Opens controller-side sessions to an agent and authenticates each one with a pairing code before
 * any other exchange. The transport is either TCP with TLS pinned to an expected certificate
 * fingerprint, or a relay stream that is already secured. ConnectAsync and
 * ProvisionCredentialAsync are one-shot exchanges whose connection is disposed when they return.
 * The two streaming entry points instead publish their stream in activeStream for the whole
 * session. The send methods write to that shared stream under writeLock so concurrent callers
 * cannot interleave messages, and they throw InvalidOperationException when no session is active.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TeamAccess.Core.Protocol;
using TeamAccess.Core.Security;

namespace TeamAccess.Core.Networking;

public sealed partial class ControllerConnector
{
    /// <summary>
    /// Holds the stream of the session being streamed. ConnectAndStreamCoreAsync sets it right
    /// after creating the SslStream, and ConnectAndStreamOverRelayAsync sets it on entry. Every
    /// write helper reads it, and it is reset to null in a finally block when either streaming
    /// entry point exits.
    /// </summary>
    private Stream? activeStream;

    /// <summary>
    /// Connects, authenticates and returns the agent's first status message, then disposes the
    /// connection. A rejection throws UnauthorizedAccessException carrying the agent's message, and
    /// an agent that closes before replying causes InvalidOperationException.
    /// </summary>
    public async Task<StatusMessage> ConnectAsync(string host, int port, string expectedFingerprint, DeviceIdentity controllerIdentity, string pairingCode, CancellationToken cancellationToken)
    {
        using TcpClient client = new TcpClient();
        await client.ConnectAsync(host, port, cancellationToken);
        using SslStream ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "TeamAccess.Agent",
            RemoteCertificateValidationCallback = delegate(object _, X509Certificate? certificate, X509Chain? _, SslPolicyErrors _)
            {
                // The certificate is accepted only on a fingerprint match, and the chain policy
                // errors are not consulted. The expected value is trimmed and has internal spaces
                // removed, then compared case-insensitively, so "AB CD" matches a computed "abcd".
                return certificate != null && string.Equals(CertificateFactory.Fingerprint(certificate), expectedFingerprint.Trim().Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
            }
        }, cancellationToken);

        // Each attempt gets a fresh nonce of 32 hex digits without hyphens, and
        // PairingCode.CreateProof combines it with the pairing code, so every request carries a
        // different proof.
        string nonce = Guid.NewGuid().ToString("N");
        AuthenticationRequest request = new AuthenticationRequest(controllerIdentity.DeviceId, pairingCode, nonce, PairingCode.CreateProof(nonce, pairingCode));
        await JsonLineProtocol.WriteAsync(ssl, request, cancellationToken);
        // ReadAsync returns null only when the stream ends cleanly before the first byte of the
        // reply; that case is turned into an exception here.
        AuthenticationResponse response = await JsonLineProtocol.ReadAsync<AuthenticationResponse>(ssl, cancellationToken) ?? throw new InvalidOperationException("Agent closed the connection.");
        if (!response.Accepted)
        {
            throw new UnauthorizedAccessException(response.Message);
        }

        // After accepting authentication the agent sends one status line, and that line is this
        // method's result.
        return await JsonLineProtocol.ReadAsync<StatusMessage>(ssl, cancellationToken) ?? throw new InvalidOperationException("Agent did not return a status.");
    }

    /// <summary>
    /// Performs the same handshake and authentication as ConnectAsync, then sends one credential
    /// and returns the agent's acknowledgement.
    /// </summary>
    public async Task<CredentialProvisionResponse> ProvisionCredentialAsync(string host, int port, string expectedFingerprint, DeviceIdentity controllerIdentity, string pairingCode, string credential, CancellationToken cancellationToken)
    {
        using TcpClient client = new TcpClient();
        await client.ConnectAsync(host, port, cancellationToken);
        using SslStream ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "TeamAccess.Agent",
            RemoteCertificateValidationCallback = delegate(object _, X509Certificate? certificate, X509Chain? _, SslPolicyErrors _)
            {
                return certificate is not null && string.Equals(CertificateFactory.Fingerprint(certificate), expectedFingerprint.Trim().Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
            }
        }, cancellationToken);

        string nonce = Guid.NewGuid().ToString("N");
        AuthenticationRequest request = new AuthenticationRequest(controllerIdentity.DeviceId, pairingCode, nonce, PairingCode.CreateProof(nonce, pairingCode));
        await JsonLineProtocol.WriteAsync(ssl, request, cancellationToken);
        AuthenticationResponse response = await JsonLineProtocol.ReadAsync<AuthenticationResponse>(ssl, cancellationToken) ?? throw new InvalidOperationException("Agent closed the connection.");
        if (!response.Accepted)
        {
            throw new UnauthorizedAccessException(response.Message);
        }

        // The status line must be read and discarded here so that the next line read is the
        // provisioning acknowledgement.
        _ = await JsonLineProtocol.ReadAsync<StatusMessage>(ssl, cancellationToken) ?? throw new InvalidOperationException("Agent did not return a status.");
        await JsonLineProtocol.WriteAsync(ssl, new CredentialProvisionRequest(credential), cancellationToken);
        return await JsonLineProtocol.ReadAsync<CredentialProvisionResponse>(ssl, cancellationToken) ?? throw new InvalidOperationException("Agent closed the connection before acknowledging the credential.");
    }

    // Reads the agent's status and then frames from one authenticated TCP/TLS connection.
    public async Task ConnectAndStreamAsync(string host, int port, string expectedFingerprint, DeviceIdentity controllerIdentity, string pairingCode, Func<StatusMessage, Task> connected, Func<ReadOnlyMemory<byte>, Task> frameReceived, Func<bool, Task>? remoteControlStateChanged = null, CancellationToken cancellationToken = default, Func<SessionPacket, ValueTask>? sidePacketReceived = null)
    {
        try
        {
            await ConnectAndStreamCoreAsync(host, port, expectedFingerprint, controllerIdentity, pairingCode, connected, frameReceived, remoteControlStateChanged, cancellationToken, sidePacketReceived);
        }
        finally
        {
            // Clearing the field here rather than in the core method covers failures at every
            // step, including the TCP connect and the TLS handshake. Later SendInputAsync calls
            // then throw InvalidOperationException instead of using a disposed stream.
            activeStream = null;
        }
    }

    private async Task ConnectAndStreamCoreAsync(string host, int port, string expectedFingerprint, DeviceIdentity controllerIdentity, string pairingCode, Func<StatusMessage, Task> connected, Func<ReadOnlyMemory<byte>, Task> frameReceived, Func<bool, Task>? remoteControlStateChanged, CancellationToken cancellationToken, Func<SessionPacket, ValueTask>? sidePacketReceived)
    {
        DevelopmentDiagnostics.Write("controller", "tcp-connect-start");
        using TcpClient client = new TcpClient();
        await client.ConnectAsync(host, port, cancellationToken);
        DevelopmentDiagnostics.Write("controller", "tcp-connected");
        using SslStream ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        // The stream is published before the handshake and stays in place through RunSessionAsync.
        // The using declarations dispose the SslStream and TcpClient when this method returns, and
        // the caller's finally then clears the field.
        activeStream = ssl;
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "TeamAccess.Agent",
            RemoteCertificateValidationCallback = delegate(object _, X509Certificate? certificate, X509Chain? _, SslPolicyErrors _)
            {
                return certificate != null && string.Equals(CertificateFactory.Fingerprint(certificate), expectedFingerprint.Trim().Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
            }
        }, cancellationToken);
        DevelopmentDiagnostics.Write("controller", "tls-authenticated");
        // RunSessionAsync receives the authenticated stream and every callback. The relay path
        // calls it with the same arguments, so both transports share one session flow.
        await RunSessionAsync(ssl, controllerIdentity, pairingCode, connected, frameReceived, remoteControlStateChanged, cancellationToken, sidePacketReceived);
    }

    // Internet sessions run inside the relay-validated TLS stream. No second transport is opened.
    public async Task ConnectAndStreamOverRelayAsync(Stream secureRelayStream, DeviceIdentity controllerIdentity, string pairingCode, Func<StatusMessage, Task> connected, Func<ReadOnlyMemory<byte>, Task> frameReceived, Func<bool, Task>? remoteControlStateChanged = null, CancellationToken cancellationToken = default, Func<SessionPacket, ValueTask>? sidePacketReceived = null)
    {
        try
        {
            // The caller owns the relay stream: this method never disposes it, only publishes it
            // for the write helpers and forgets it on exit.
            activeStream = secureRelayStream;
            DevelopmentDiagnostics.Write("controller", "relay-stream-start");
            await RunSessionAsync(secureRelayStream, controllerIdentity, pairingCode, connected, frameReceived, remoteControlStateChanged, cancellationToken, sidePacketReceived);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only the four listed exception types are logged, and they are rethrown unchanged;
            // any other exception type propagates without a diagnostic.
            DevelopmentDiagnostics.Write("controller", "session-failure", exception);
            throw;
        }
        finally
        {
            activeStream = null;
        }
    }

    public async Task SendInputAsync(RemoteInputEvent input, CancellationToken cancellationToken = default)
    {
        await WriteControlAsync(input, cancellationToken);
    }

    /// <summary>
    /// Every write helper follows the same pattern. It captures activeStream before waiting on the
    /// lock and throws if no session exists, then holds writeLock for exactly one protocol write.
    /// </summary>
    private async Task WriteControlAsync(RemoteInputEvent input, CancellationToken cancellationToken)
    {
        Stream ssl = activeStream ?? throw new InvalidOperationException("Remote control is not connected.");
        await writeLock.WaitAsync(cancellationToken);
        try
        {
            await RemoteSessionProtocol.WriteInputAsync(ssl, input, cancellationToken);
        }
        finally
        {
            writeLock.Release();
        }
    }

    public async Task SendPacketAsync(SessionPacketKind kind, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
    {
        Stream ssl = activeStream ?? throw new InvalidOperationException("Remote control is not connected.");
        await writeLock.WaitAsync(cancellationToken);
        try
        {
            await RemoteSessionProtocol.WritePacketAsync(ssl, kind, payload, cancellationToken);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Writes a frame acknowledgement under the same lock as input and packets, so an
    /// acknowledgement never lands inside another message.
    /// </summary>
    private async Task WriteAckAsync(CancellationToken cancellationToken)
    {
        Stream ssl = activeStream ?? throw new InvalidOperationException("Remote control is not connected.");
        await writeLock.WaitAsync(cancellationToken);
        try
        {
            await RemoteSessionProtocol.WriteFrameAckAsync(ssl, cancellationToken);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Overload for control requests; the compiler picks it or the input overload by the argument's
    /// type.
    /// </summary>
    private async Task WriteControlAsync(RemoteControlRequest request, CancellationToken cancellationToken)
    {
        Stream ssl = activeStream ?? throw new InvalidOperationException("Remote control is not connected.");
        await writeLock.WaitAsync(cancellationToken);
        try
        {
            await RemoteSessionProtocol.WriteControlRequestAsync(ssl, request, cancellationToken);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// A single permit allows at most one write at a time. WaitAsync honours the caller's token, so
    /// a cancelled wait throws before the try block and no Release runs.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
}
