/*
 * Reads and writes screen frames over the shared session packet stream, and rejects any other
 * packet kind on read.
 */
namespace TeamAccess.Core.Networking;

/// <summary>
/// Compatibility wrapper for the unified remote-session packet stream.
/// </summary>
public static class ScreenFrameProtocol
{
    public const int MaxFrameBytes = 8 * 1024 * 1024;

    public static Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> frame, CancellationToken cancellationToken)
        => RemoteSessionProtocol.WriteFrameAsync(stream, frame, cancellationToken);

    /// <summary>
    /// Returns null when the stream ends cleanly before a new packet starts. A packet of any kind
    /// other than Frame throws InvalidDataException instead of being skipped.
    /// </summary>
    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var packet = await RemoteSessionProtocol.ReadPacketAsync(stream, cancellationToken).ConfigureAwait(false);
        if (packet is null)
        {
            return null;
        }
        if (packet.Kind != SessionPacketKind.Frame)
        {
            throw new InvalidDataException("The remote session packet was not a screen frame.");
        }
        return packet.Payload;
    }
}
