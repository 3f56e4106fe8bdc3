// Stand-in for the server's TLS relay: it reads each connection's RelayHello and joins the two
// connections of one session, copying bytes both ways until either side closes. A meeting's
// session goes to that meeting's host instead.
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;

namespace TeamAccess.StandIn;

public sealed class RelayStandIn : IAsyncDisposable
{
    public const string CertificateFile = "relay.pfx";

    private readonly TlsListener listener;
    private readonly X509Certificate2 certificate = StandInCertificate.LoadOrCreate(CertificateFile, "TeamAccess.Server.Relay");
    private readonly Dictionary<string, (Stream Stream, TaskCompletionSource Done)> waiting = [];
    private readonly Func<string, MeetingHostStandIn?> findMeetingHost;

    public RelayStandIn(int port, Func<string, MeetingHostStandIn?> findMeetingHost)
    {
        listener = new TlsListener(port, certificate, ServeAsync);
        this.findMeetingHost = findMeetingHost;
    }

    public int Port => listener.Port;

    public string Fingerprint => CertificateFactory.Fingerprint(certificate);

    public void Start() => listener.Start();

    private async Task ServeAsync(SslStream ssl, CancellationToken cancellationToken)
    {
        RelayHello? hello = await JsonLineProtocol.ReadAsync<RelayHello>(ssl, cancellationToken);
        if (hello is null)
        {
            return;
        }
        if (findMeetingHost(hello.SessionId) is { } meetingHost)
        {
            await meetingHost.RunParticipantAsync(hello.DeviceId, ssl, cancellationToken);
            return;
        }

        (Stream Stream, TaskCompletionSource Done) first;
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (waiting)
        {
            // The first connection of a session waits for the second, which does the copying.
            if (!waiting.Remove(hello.SessionId, out first))
            {
                waiting[hello.SessionId] = (ssl, done);
            }
        }
        if (first.Stream is null)
        {
            await done.Task.WaitAsync(cancellationToken);
            return;
        }
        try
        {
            await Task.WhenAny(first.Stream.CopyToAsync(ssl, cancellationToken), ssl.CopyToAsync(first.Stream, cancellationToken));
        }
        finally
        {
            first.Done.TrySetResult();
        }
    }

    public ValueTask DisposeAsync()
    {
        listener.Dispose();
        return ValueTask.CompletedTask;
    }
}
