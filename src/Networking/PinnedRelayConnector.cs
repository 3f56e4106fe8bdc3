/*
 * Opens a TLS connection to a relay whose certificate is accepted only when its fingerprint
 * matches the one carried by the route, then sends a hello naming this device and the route's
 * session. The returned connection owns both the TCP client and the TLS stream and releases them
 * together, stream first.
 */
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using TeamAccess.Core.Protocol;

namespace TeamAccess.Core.Networking;

public sealed class PinnedRelayConnector
{
    private readonly string deviceId;

    public PinnedRelayConnector(string deviceId)
    {
        this.deviceId = deviceId;
    }

    public async Task<PinnedRelayConnection> ConnectAsync(RelayRoute route, CancellationToken cancellationToken = default)
    {
        TcpClient client = new() { NoDelay = true };
        try
        {
            await client.ConnectAsync(route.Host, route.Port, cancellationToken).ConfigureAwait(false);
            // The callback ignores chain and host-name errors: a certificate passes only if its
            // fingerprint equals route.CertificateFingerprint, compared case-insensitively, and a
            // missing certificate fails.
            SslStream ssl = new(client.GetStream(), leaveInnerStreamOpen: false, (_, certificate, _, _) =>
                certificate is not null && string.Equals(
                    CertificateFactory.Fingerprint(certificate),
                    route.CertificateFingerprint,
                    StringComparison.OrdinalIgnoreCase));
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "TeamAccess.Server.Relay" }, cancellationToken).ConfigureAwait(false);
            await JsonLineProtocol.WriteAsync(ssl, new RelayHello(deviceId, route.SessionId), cancellationToken).ConfigureAwait(false);
            return new PinnedRelayConnection(client, ssl);
        }
        catch
        {
            // A failure in connect, handshake or hello disposes the socket before rethrowing, so
            // the caller never gets or has to clean up a half-opened connection.
            client.Dispose();
            throw;
        }
    }
}

public sealed class PinnedRelayConnection : IAsyncDisposable
{
    private readonly TcpClient client;

    internal PinnedRelayConnection(TcpClient client, SslStream stream)
    {
        this.client = client;
        Stream = stream;
    }

    public SslStream Stream { get; }

    public async ValueTask DisposeAsync()
    {
        await Stream.DisposeAsync().ConfigureAwait(false);
        client.Dispose();
    }
}
