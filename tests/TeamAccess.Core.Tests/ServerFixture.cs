/*
 * Gives one ServerStandIn to each test class through IClassFixture, started before the class's
 * first test and disposed after its last. EnrollAsync enrolls a device through the admin client,
 * then builds a SignallingClient that holds the returned credential.
 */
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;
using TeamAccess.StandIn;

namespace TeamAccess.Core.Tests;

/// <summary>The server stand-in, started in-process on free loopback ports.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string EnrollmentSecret = "enrollment-secret";
    public const string AdministratorSecret = "administrator-secret";

    public ServerStandIn Server { get; } = new(EnrollmentSecret, AdministratorSecret);

    /// <summary>
    /// Builds a new admin client on each access, pinned to the server's certificate.
    /// </summary>
    public AuthorizationAdminClient Admin => new(Server.Address, Server.Fingerprint);

    public Task InitializeAsync() => Server.StartAsync();

    public Task DisposeAsync() => Server.DisposeAsync().AsTask();

    public SignallingClient Client(string deviceId, string credential, string enrollmentSecret = EnrollmentSecret)
        => new(Server.Address, new DeviceIdentity(deviceId), deviceId, "", enrollmentSecret, Server.Fingerprint, credential);

    public async Task<SignallingClient> EnrollAsync(string deviceId)
        => Client(deviceId, (await Admin.EnrollAsync(new EnrollmentRequest(deviceId, EnrollmentSecret))).Credential);
}
