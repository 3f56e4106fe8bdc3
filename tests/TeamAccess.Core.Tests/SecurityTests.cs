/*
 * Checks the security helpers without a server: pairing codes and their proofs, signalling proofs,
 * certificates kept on disk and found by their pin, and the credential stores.
 * TEAMACCESS_ENVIRONMENT and TEAMACCESS_DEVELOPMENT_ROOT are process-wide, so each test that
 * depends on them sets them itself rather than relying on the order of tests.
 */
using System.Security.Cryptography;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Security;

namespace TeamAccess.Core.Tests;

public sealed class SecurityTests
{
    [Fact]
    public void PairingCodeHasSixDigitsAndItsProofDependsOnTheCode()
    {
        string code = PairingCode.Generate();
        Assert.True(PairingCode.IsValid(code));
        // A letter makes a six-character code invalid.
        Assert.False(PairingCode.IsValid("12345a"));
        Assert.Equal(PairingCode.CreateProof("nonce", code), PairingCode.CreateProof("nonce", code));
        // The same nonce and code give the same proof. A different code, chosen so that it never
        // equals the generated one, gives a different proof.
        Assert.NotEqual(PairingCode.CreateProof("nonce", code), PairingCode.CreateProof("nonce", code == "123456" ? "654321" : "123456"));
    }

    [Fact]
    public void SignallingProofVerifiesOnlyForItsOwnSecret()
    {
        string proof = SignallingAuthenticator.CreateProof("d1", "c9", "secret");
        Assert.True(SignallingAuthenticator.Verify("d1", "c9", proof, "secret"));
        Assert.False(SignallingAuthenticator.Verify("d1", "c9", proof, "other secret"));
        // A proof that is not Base64 makes Verify return false rather than throw.
        Assert.False(SignallingAuthenticator.Verify("d1", "c9", "not base64!", "secret"));
    }

    [Fact]
    public void CertificateIsLoadedAgainWithItsFingerprintAndPinnedOnlyInDevelopment()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(root, "agent.pfx");
        using var created = CertificateFactory.LoadOrCreatePersistent(path, DevelopmentCertificatePins.Password, "agent-1");
        // The file exists now, so this call loads it; the equal fingerprints below show that the
        // subject "ignored" has no effect.
        using var loaded = CertificateFactory.LoadOrCreatePersistent(path, DevelopmentCertificatePins.Password, "ignored");
        string fingerprint = CertificateFactory.Fingerprint(created);
        Assert.Equal(fingerprint, CertificateFactory.Fingerprint(loaded));

        Environment.SetEnvironmentVariable("TEAMACCESS_DEVELOPMENT_ROOT", root);
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", "Production");
        // The pin is looked up by file name under TEAMACCESS_DEVELOPMENT_ROOT, and only while the
        // environment is Development.
        Assert.Null(DevelopmentCertificatePins.TryGetFingerprint("agent.pfx"));
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", "Development");
        Assert.Equal(fingerprint, DevelopmentCertificatePins.TryGetFingerprint("agent.pfx"));
    }

    [Fact]
    public void EachStoreKeepsACredentialAndADamagedFileThrows()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", "Development");
        Environment.SetEnvironmentVariable("TEAMACCESS_DEVELOPMENT_ROOT", root);
        AgentCredentialStore agent = new("pc 01/a", root);
        DeviceCredentialStore device = new("main", root);
        DevelopmentCredentialStore development = new("controller");
        // Each store starts empty, so load gives null, and afterwards load returns what was saved.
        foreach ((Action<string> save, Func<string?> load) in new (Action<string>, Func<string?>)[]
                 { (agent.Save, agent.TryLoad), (device.Save, device.TryLoad), (development.Save, development.TryLoad) })
        {
            Assert.Null(load());
            save("credential-1");
            Assert.Equal("credential-1", load());
        }

        // The test expects the agent store to name its file after the device id with the space and
        // the slash removed, so "pc 01/a" becomes pc01a.dat.
        string file = Path.Combine(root, "pc01a.dat");
        byte[] bytes = File.ReadAllBytes(file);
        // Flipping the lowest bit of the last byte damages the file, and loading it must then
        // throw a CryptographicException or a subclass rather than return a value.
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.ThrowsAny<CryptographicException>(() => agent.TryLoad());
    }

    [Fact]
    public void DevelopmentStoreIsRefusedOutsideDevelopment()
    {
        // Passing null removes the variable, so the environment is not Development.
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", null);
        Assert.Throws<InvalidOperationException>(() => new DevelopmentCredentialStore("controller"));
    }
}
