// Starts the stand-ins for the programs the library talks to, on 127.0.0.1: the server (HTTPS
// API, relay and meeting host) and an agent. Every port and secret is a setting (see the README).
using TeamAccess.StandIn;

string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

string enrollmentSecret = Setting("TEAMACCESS_ENROLLMENT_SECRET", Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));
string administratorSecret = Setting("TEAMACCESS_ADMINISTRATOR_SECRET", Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));

await using ServerStandIn server = new(
    enrollmentSecret,
    administratorSecret,
    int.Parse(Setting("TEAMACCESS_STANDIN_HTTPS_PORT", "5443")),
    int.Parse(Setting("TEAMACCESS_STANDIN_RELAY_PORT", "5444")));
await server.StartAsync();

Console.WriteLine($"server:      {server.Address} (pin {server.Fingerprint})");
Console.WriteLine($"relay:       127.0.0.1:{server.Relay.Port} (pin {server.Relay.Fingerprint})");
Console.WriteLine($"enrollment secret:    {enrollmentSecret}");
Console.WriteLine($"administrator secret: {administratorSecret}");
Console.WriteLine("Press Ctrl+C to stop.");
await server.WaitForShutdownAsync();
