/*
 * Frames session traffic as packets made of a five-byte header, one kind byte and a four-byte
 * payload length, followed by the payload. Both writer and reader enforce a size cap for each
 * kind. Typed writers either serialize JSON or pass raw bytes to WritePacketAsync, which checks
 * the cap and hands off to WritePacketCoreAsync. ReadPacketAsync reverses this, and Deserialize
 * turns a payload back into an object. Empty payloads are rejected on both sides.
 */
using System.Buffers.Binary;
using System.Text.Json;
using TeamAccess.Core.Protocol;

namespace TeamAccess.Core.Networking;

public static class RemoteSessionProtocol
{
    private const int HeaderSize = 5;
    private const int MaxControlPayloadBytes = 64 * 1024;
    private const int MaxFileControlPayloadBytes = 1024 * 1024;
    private const int MaxFileDataPayloadBytes = 128 * 1024;
    private const int MaxClipboardImagePayloadBytes = 8 * 1024 * 1024;
    private const int MaxCallAudioPayloadBytes = 16 * 1024;
    private const int MaxCallVideoPayloadBytes = 512 * 1024;
    private const int MaxCallScreenPayloadBytes = 2 * 1024 * 1024;
    private const int MaxPayloadBytes = 8 * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Unlisted kinds, including Input and the remote-control messages, fall back to the 64 KiB
    /// control cap. The meeting kinds allow one byte more than the matching call kinds, for example
    /// 16385 bytes for MeetingAudio.
    /// </summary>
    private static int MaximumFor(SessionPacketKind kind)
        => kind switch
        {
            SessionPacketKind.Frame => MaxPayloadBytes,
            SessionPacketKind.FileControl => MaxFileControlPayloadBytes,
            SessionPacketKind.FileData => MaxFileDataPayloadBytes,
            SessionPacketKind.Clipboard => MaxFileControlPayloadBytes,
            SessionPacketKind.ClipboardImage => MaxClipboardImagePayloadBytes,
            SessionPacketKind.CallAudio => MaxCallAudioPayloadBytes,
            SessionPacketKind.CallVideo => MaxCallVideoPayloadBytes,
            SessionPacketKind.CallScreen => MaxCallScreenPayloadBytes,
            SessionPacketKind.MeetingAudio => MaxCallAudioPayloadBytes + 1,
            SessionPacketKind.MeetingVideo => MaxCallVideoPayloadBytes + 1,
            SessionPacketKind.MeetingScreen => MaxCallScreenPayloadBytes + 1,
            _ => MaxControlPayloadBytes
        };

    public static Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> frame, CancellationToken cancellationToken)
        => WritePacketAsync(stream, SessionPacketKind.Frame, frame, cancellationToken);

    public static Task WriteInputAsync(Stream stream, RemoteInputEvent input, CancellationToken cancellationToken)
        => WriteJsonAsync(stream, SessionPacketKind.Input, input, cancellationToken);

    public static Task WriteControlRequestAsync(
        Stream stream,
        RemoteControlRequest request,
        CancellationToken cancellationToken)
        => WriteJsonAsync(stream, SessionPacketKind.RemoteControlRequest, request, cancellationToken);

    public static Task WriteControlResponseAsync(
        Stream stream,
        RemoteControlResponse response,
        CancellationToken cancellationToken)
        => WriteJsonAsync(stream, SessionPacketKind.RemoteControlResponse, response, cancellationToken);

    /// <summary>
    /// The ack carries a single byte because both WritePacketAsync and ReadPacketAsync reject
    /// zero-length payloads.
    /// </summary>
    public static Task WriteFrameAckAsync(Stream stream, CancellationToken cancellationToken)
        => WritePacketAsync(stream, SessionPacketKind.FrameAck, new byte[] { 1 }, cancellationToken);

    public static Task WritePacketAsync(
        Stream stream,
        SessionPacketKind kind,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        int maximum = MaximumFor(kind);
        if (payload.Length <= 0 || payload.Length > maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(payload));
        }

        byte[] header = new byte[HeaderSize];
        header[0] = (byte)kind;
        // The length is written with BitConverter, so its byte order is that of the machine. A
        // 10-byte payload of kind k gives the header k followed by the four bytes of 10, and
        // ReadPacketAsync decodes it the same way.
        BitConverter.TryWriteBytes(header.AsSpan(1), payload.Length);
        return WritePacketCoreAsync(stream, header, payload, cancellationToken);
    }

    public static async Task<SessionPacket?> ReadPacketAsync(Stream stream, CancellationToken cancellationToken)
    {
        byte[] header = new byte[HeaderSize];
        // A first read returning zero means the peer closed between packets, and the method
        // returns null. A partial header is completed by ReadExactlyAsync, which instead throws if
        // the stream ends mid-packet.
        int read = await stream.ReadAsync(header, cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }
        await ReadExactlyAsync(stream, header.AsMemory(read), cancellationToken).ConfigureAwait(false);
        SessionPacketKind kind = (SessionPacketKind)header[0];
        int length = BitConverter.ToInt32(header, 1);
        int maximum = MaximumFor(kind);
        // The length is checked against the cap before allocating, so a bad header cannot make the
        // reader allocate more than the kind's cap, which is at most 8 MiB.
        if (length <= 0 || length > maximum)
        {
            throw new InvalidDataException("The remote session packet length is invalid.");
        }
        byte[] payload = new byte[length];
        await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        return new SessionPacket(kind, payload);
    }

    /// <summary>
    /// Throws InvalidDataException when the payload decodes to JSON null. Other malformed JSON
    /// surfaces as the serializer's own exception.
    /// </summary>
    public static T Deserialize<T>(SessionPacket packet)
        => JsonSerializer.Deserialize<T>(packet.Payload, Options)
            ?? throw new InvalidDataException("The remote session packet was invalid.");

    private static Task WriteJsonAsync<T>(
        Stream stream,
        SessionPacketKind kind,
        T value,
        CancellationToken cancellationToken)
        => WritePacketAsync(stream, kind, JsonSerializer.SerializeToUtf8Bytes(value, Options), cancellationToken);

    private static async Task WritePacketCoreAsync(
        Stream stream,
        byte[] header,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        // Payloads up to 4 KiB are copied behind the header into one buffer and sent with a single
        // write. Larger ones are written as header then payload, which avoids the copy. Both paths
        // flush afterwards.
        if (payload.Length <= 4 * 1024)
        {
            byte[] frame = new byte[header.Length + payload.Length];
            header.CopyTo(frame, 0);
            payload.CopyTo(frame.AsMemory(header.Length));
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        }
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // Loops because ReadAsync may return fewer bytes than asked. Each pass shrinks the buffer
        // by what arrived, and a read of zero bytes before the buffer is full throws
        // EndOfStreamException.
        while (!buffer.IsEmpty)
        {
            int read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("The remote session packet was incomplete.");
            }
            buffer = buffer[read..];
        }
    }
}
