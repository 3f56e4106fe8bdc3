/*
 * Wraps the team server's administration and enrollment HTTP API in a client that trusts the
 * server only when its TLS certificate matches a pinned SHA-256 fingerprint. The constructor
 * builds one HttpClient with that check, and every method posts a JSON request to a fixed path and
 * decodes the JSON reply. Calls need no particular order, though EnrollOrRotateAsync falls back to
 * RotateAsync on a conflict. Most calls turn a failure status into a descriptive
 * HttpRequestException through EnsureEnrollmentSuccess. Replies that are null or carry a blank
 * code, credential or secret become InvalidDataException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TeamAccess.Core.Protocol;

namespace TeamAccess.Core.Networking;

public sealed class AuthorizationAdminClient
{
    /// <summary>
    /// Built once in the constructor and shared by every call, so each request goes through the
    /// same certificate check.
    /// </summary>
    private readonly HttpClient http;

    public AuthorizationAdminClient(Uri serverAddress, string signallingCertificateFingerprint)
    {
        // The server certificate must hash, via CertificateFactory.Fingerprint, to the configured
        // fingerprint; the configured value is trimmed, its spaces are removed and it is compared
        // case-insensitively, so "ab 12 cd" matches the uppercase "AB12CD". Chain and name errors
        // are tolerated only when TEAMACCESS_ENVIRONMENT equals Development; otherwise there must
        // be none.
        HttpClientHandler handler = new()
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                certificate is not null
                && string.Equals(CertificateFactory.Fingerprint(certificate), signallingCertificateFingerprint.Trim().Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                && (string.Equals(Environment.GetEnvironmentVariable("TEAMACCESS_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase)
                    || errors == SslPolicyErrors.None)
        };
        http = new HttpClient(handler) { BaseAddress = serverAddress };
    }

    /// <summary>
    /// Uses the plain EnsureSuccessStatusCode, so a failure gives a generic HttpRequestException
    /// with no detail text.
    /// </summary>
    public async Task<EnrollmentResponse> EnrollAsync(EnrollmentRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/enroll", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no enrollment credential.");
    }

    /// <summary>
    /// Enrolls the device. If the server answers 409 Conflict (already enrolled), rotates the
    /// device's credential with the same bootstrap secret instead.
    /// </summary>
    public async Task<EnrollmentResponse> EnrollOrRotateAsync(EnrollmentRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/enroll", request, cancellationToken);
        // Checked before EnsureSuccessStatusCode, which would otherwise throw on the 409.
        if (response.StatusCode == HttpStatusCode.Conflict)
            return await RotateAsync(new CredentialRotationRequest(request.DeviceId, request.BootstrapSecret), cancellationToken);
        // Any failure status other than 409 throws here.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no enrollment credential.");
    }

    /// <summary>
    /// Returns the new credential in the same EnrollmentResponse shape that enrollment uses.
    /// </summary>
    public async Task<EnrollmentResponse> RotateAsync(CredentialRotationRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/rotate", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no rotated credential.");
    }

    /// <summary>
    /// Only the status matters here; any reply body is ignored.
    /// </summary>
    public async Task RevokeAsync(RevocationRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/revoke", request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Administrator: creates an Agent enrollment code.
    /// </summary>
    public async Task<AgentEnrollmentCodeResponse> CreateAgentEnrollmentCodeAsync(
        AgentEnrollmentCodeRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/agent-enrollment-code", request, cancellationToken);
        // A failure throws with a message that names this action and the likely cause.
        EnsureEnrollmentSuccess(response, "Creating the Agent enrollment code");
        AgentEnrollmentCodeResponse created = await response.Content.ReadFromJsonAsync<AgentEnrollmentCodeResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no enrollment code.");
        // JSON without a code still deserializes, so a blank code is rejected here rather than
        // passed to the caller.
        if (string.IsNullOrWhiteSpace(created.Code)) throw new InvalidDataException("The server returned an empty enrollment code.");
        return created;
    }

    /// <summary>
    /// Agent: redeems an enrollment code and receives an Agent credential.
    /// </summary>
    public async Task<EnrollmentResponse> ClaimAgentEnrollmentAsync(
        AgentEnrollmentClaimRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/agent/enroll", request, cancellationToken);
        EnsureEnrollmentSuccess(response, "Agent enrollment");
        EnrollmentResponse claimed = await response.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no enrollment credential.");
        // A credential that is missing or only whitespace is treated like no reply at all.
        if (string.IsNullOrWhiteSpace(claimed.Credential)) throw new InvalidDataException("The server returned an empty enrollment credential.");
        return claimed;
    }

    /// <summary>
    /// Reads the team's access list.
    /// </summary>
    public async Task<TeamAccessSnapshot> GetTeamAccessAsync(TeamAccessRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/access/list", request, cancellationToken);
        EnsureEnrollmentSuccess(response, "Reading team access");
        // Only a literal JSON null is rejected; missing fields keep their default values.
        return await response.Content.ReadFromJsonAsync<TeamAccessSnapshot>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no team access data.");
    }

    /// <summary>
    /// Administrator: saves a device's access permissions.
    /// </summary>
    public async Task SetAccessAsync(AccessGrantRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/access/set", request, cancellationToken);
        EnsureEnrollmentSuccess(response, "Saving access");
    }

    /// <summary>
    /// Administrator: changes a device's administrator right.
    /// </summary>
    public async Task SetDeviceAdminAsync(DeviceAdminRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/device-admin", request, cancellationToken);
        EnsureEnrollmentSuccess(response, "Changing administrator rights");
    }

    /// <summary>
    /// A device joins the team with a code and receives a credential.
    /// </summary>
    public async Task<EnrollmentResponse> JoinTeamAsync(TeamJoinRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/team/join", request, cancellationToken);
        EnsureEnrollmentSuccess(response, "Joining the team");
        EnrollmentResponse joined = await response.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no credential.");
        // A blank credential is refused so a caller never stores an empty one.
        if (string.IsNullOrWhiteSpace(joined.Credential)) throw new InvalidDataException("The server returned an empty credential.");
        return joined;
    }

    /// <summary>
    /// Administrator: creates a new team key.
    /// </summary>
    public async Task<TeamKeyResponse> CreateTeamKeyAsync(TeamKeyRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/team-key", request, cancellationToken);
        EnsureEnrollmentSuccess(response, "Creating the team key");
        return await response.Content.ReadFromJsonAsync<TeamKeyResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no team key.");
    }

    public async Task<IReadOnlyList<TeamKeyInfo>> ListTeamKeysAsync(TeamKeyListRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/team-key/list", request, cancellationToken);
        EnsureEnrollmentSuccess(response, "Listing team keys");
        // A JSON null body deserializes to null.
        IReadOnlyList<TeamKeyInfo>? keys = await response.Content.ReadFromJsonAsync<IReadOnlyList<TeamKeyInfo>>(cancellationToken);
        // Callers therefore get an empty list instead of null.
        return keys ?? Array.Empty<TeamKeyInfo>();
    }

    public async Task RevokeTeamKeyAsync(TeamKeyRevokeRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/admin/team-key/revoke", request, cancellationToken);
        EnsureEnrollmentSuccess(response, "Revoking the team key");
    }

    /// <summary>
    /// Returns silently on any 2xx status; otherwise it always throws.
    /// </summary>
    private static void EnsureEnrollmentSuccess(HttpResponseMessage response, string action)
    {
        if (response.IsSuccessStatusCode) return;
        // Only 401, 404, 409 and 400 get specific text; every other failure status gets the
        // generic message.
        string detail = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "the code, key or administrator secret was rejected (invalid, expired, revoked, or already used)",
            HttpStatusCode.NotFound => "this server does not support Agent enrollment codes",
            HttpStatusCode.Conflict => "this device is already enrolled; ask the administrator for a code bound to this device ID",
            HttpStatusCode.BadRequest => "the server rejected the request as invalid",
            _ => "the server returned an error"
        };
        // For example, a 401 while joining gives "Joining the team failed with HTTP 401
        // (Unauthorized): the code, key or administrator secret was rejected (invalid, expired,
        // revoked, or already used)."; the status code is also set on the exception for callers to
        // inspect.
        throw new HttpRequestException($"{action} failed with HTTP {(int)response.StatusCode} ({response.StatusCode}): {detail}.", null, response.StatusCode);
    }

    public async Task<string> RetrieveControllerBootstrapSecretAsync(string deviceId, string code, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("/api/controller/bootstrap", new ControllerBootstrapRequest(deviceId, code), cancellationToken);
        // Unlike the helper above, this path puts the server's raw reply body into the message.
        if (!response.IsSuccessStatusCode)
        {
            string detail = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Bootstrap request failed with HTTP {(int)response.StatusCode} ({response.StatusCode}). Server response: {detail}", null, response.StatusCode);
        }
        ControllerBootstrapResponse result = await response.Content.ReadFromJsonAsync<ControllerBootstrapResponse>(cancellationToken)
            ?? throw new InvalidDataException("The server returned no bootstrap response.");
        // Only the enrollment secret is returned; the rest of the reply is dropped, and a blank
        // secret throws.
        if (string.IsNullOrWhiteSpace(result.EnrollmentSecret)) throw new InvalidDataException("The server returned an empty bootstrap response.");
        return result.EnrollmentSecret;
    }
}
