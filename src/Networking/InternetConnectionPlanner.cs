/*
 * Validates a connection offer and then chooses how to reach the device. SelectRoute does no
 * checks of its own, so it should only receive an offer that has passed RequireAuthenticatedOffer.
 */
using TeamAccess.Core.Protocol;

namespace TeamAccess.Core.Networking;

public sealed class InternetConnectionPlanner
{
    /// <summary>
    /// Returns the same offer instance unchanged if it has a device ID, at least one route, and a
    /// fingerprint for any relay route; otherwise it throws InvalidDataException.
    /// </summary>
    public ConnectionOffer RequireAuthenticatedOffer(ConnectionOffer offer)
    {
        if (string.IsNullOrWhiteSpace(offer.DeviceId))
        {
            throw new InvalidDataException("The connection offer has no device ID.");
        }
        if (offer.DirectEndpoint is null && offer.RelayRoute is null)
        {
            throw new InvalidDataException("The connection offer has no route.");
        }
        if (offer.RelayRoute is not null && string.IsNullOrWhiteSpace(offer.RelayRoute.CertificateFingerprint))
        {
            throw new InvalidDataException("Relay routes require a pinned certificate fingerprint.");
        }
        return offer;
    }

    /// <summary>
    /// The direct route is chosen whenever one is present, even if a relay route is also offered.
    /// </summary>
    public ConnectionRoute SelectRoute(ConnectionOffer offer)
        => offer.DirectEndpoint is not null ? ConnectionRoute.Direct : ConnectionRoute.Relay;
}
