// Part of the stand-ins for the server and the agent (see the README): a TLS listener on
// 127.0.0.1 that hands each connection, once authenticated, to its handler.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace TeamAccess.StandIn;

internal sealed class TlsListener : IDisposable
{
    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate;
    private readonly Func<SslStream, CancellationToken, Task> serve;
    private readonly CancellationTokenSource stop = new();

    public TlsListener(int port, X509Certificate2 certificate, Func<SslStream, CancellationToken, Task> serve)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        this.certificate = certificate;
        this.serve = serve;
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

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
            await serve(ssl, stop.Token);
        }
        catch (Exception)
        {
            // A failed connection ends only itself.
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}
