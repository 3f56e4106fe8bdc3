// Starts the stand-ins for the programs the library talks to, on 127.0.0.1: the server (HTTPS
// API, relay and meeting host) and an agent. Every port and secret is a setting (see the README).
using System.Security.Cryptography;
using TeamAccess.StandIn;

string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

string enrollmentSecret = Setting("TEAMACCESS_ENROLLMENT_SECRET", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
string administratorSecret = Setting("TEAMACCESS_ADMINISTRATOR_SECRET", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));

await using ServerStandIn server = new(
    enrollmentSecret,
    administratorSecret,
    int.Parse(Setting("TEAMACCESS_STANDIN_HTTPS_PORT", "5443")),
    int.Parse(Setting("TEAMACCESS_STANDIN_RELAY_PORT", "5444")));
await server.StartAsync();

Console.WriteLine($"server:      {server.Address} (pin {server.Fingerprint})");
Console.WriteLine($"relay:       127.0.0.1:{server.Relay.Port} (pin {server.Relay.Fingerprint})");
await using AgentStandIn agent = new(
    Setting("TEAMACCESS_AGENT_DEVICE_ID", "agent-1"),
    Environment.GetEnvironmentVariable("TEAMACCESS_AGENT_PAIRING_CODE"),
    int.Parse(Setting("TEAMACCESS_STANDIN_AGENT_PORT", "5445")),
    bool.Parse(Setting("TEAMACCESS_AGENT_GRANTS_CONTROL", "true")),
    // The server keeps its state in memory, so each run's agent starts with an empty store.
    Directory.CreateTempSubdirectory("teamaccess-agent-").FullName);
agent.Start();
// Without the server, an agent with no credential waits for a controller to provision one.
if (bool.Parse(Setting("TEAMACCESS_AGENT_USES_SERVER", "true")))
{
    await agent.ConnectToServerAsync(server.Address, server.Fingerprint, enrollmentSecret);
}

Console.WriteLine($"agent:       127.0.0.1:{agent.Port} (pin {agent.Fingerprint}), device id {agent.DeviceId}, pairing code {agent.PairingCode}");
Console.WriteLine($"enrollment secret:    {enrollmentSecret}");
Console.WriteLine($"administrator secret: {administratorSecret}");
Console.WriteLine("Press Ctrl+C to stop.");
await server.WaitForShutdownAsync();
