// Stand-in for the server's TLS relay: it reads each connection's RelayHello and joins the two
// connections of one session, copying bytes both ways until either side closes.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;

namespace TeamAccess.StandIn;

public sealed class RelayStandIn : IAsyncDisposable
{
    public const string CertificateFile = "relay.pfx";

    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate = StandInCertificate.LoadOrCreate(CertificateFile, "TeamAccess.Server.Relay");
    private readonly Dictionary<string, (Stream Stream, TaskCompletionSource Done)> waiting = [];
    private readonly CancellationTokenSource stop = new();

    public RelayStandIn(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public string Fingerprint => CertificateFactory.Fingerprint(certificate);

    public void Start()
    {
        listener.Start();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop.Token);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using TcpClient owned = client;
        try
        {
            await using SslStream ssl = new(client.GetStream());
            await ssl.AuthenticateAsServerAsync(certificate);
            RelayHello? hello = await JsonLineProtocol.ReadAsync<RelayHello>(ssl, stop.Token);
            if (hello is null)
            {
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
                await done.Task.WaitAsync(stop.Token);
                return;
            }
            try
            {
                await Task.WhenAny(first.Stream.CopyToAsync(ssl, stop.Token), ssl.CopyToAsync(first.Stream, stop.Token));
            }
            finally
            {
                first.Done.TrySetResult();
            }
        }
        catch (Exception)
        {
            // One failed connection ends only itself.
        }
    }

    public ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        return ValueTask.CompletedTask;
    }
}
