/*
 * Checks the session-packet, screen-frame and JSON-line formats against in-memory streams. Values
 * written one after another are read back in the same order. The tests also cover the size limits
 * for packets and lines, and the exceptions thrown when a stream ends too early.
 */
using System.Text;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;

// The tests switch TEAMACCESS_ENVIRONMENT, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeamAccess.Core.Tests;

public sealed class ProtocolTests
{
    [Fact]
    public async Task PacketsFramesAndJsonLinesRoundTrip()
    {
        MemoryStream stream = new();
        await RemoteSessionProtocol.WriteInputAsync(stream, new RemoteInputEvent("key-down", Key: "A"), default);
        await ScreenFrameProtocol.WriteFrameAsync(stream, new byte[5000], default);
        await JsonLineProtocol.WriteAsync(stream, new RelayHello("d1", "s1"), default);
        // Rewinds so that reading starts at the first byte written; the three readers then consume
        // the stream in the order it was written.
        stream.Position = 0;

        SessionPacket? input = await RemoteSessionProtocol.ReadPacketAsync(stream, default);
        Assert.Equal(SessionPacketKind.Input, input!.Kind);
        Assert.Equal("A", RemoteSessionProtocol.Deserialize<RemoteInputEvent>(input).Key);
        Assert.Equal(5000, (await ScreenFrameProtocol.ReadFrameAsync(stream, default))!.Length);
        Assert.Equal(new RelayHello("d1", "s1"), await JsonLineProtocol.ReadAsync<RelayHello>(stream, default));
        // At a clean end of the stream, with no header byte left, the read returns null rather
        // than throwing, unlike a stream that ends inside a header.
        Assert.Null(await RemoteSessionProtocol.ReadPacketAsync(stream, default));
    }

    [Fact]
    public async Task PacketOverItsKindsLimitIsRefusedOnWriteAndOnRead()
    {
        // 16 * 1024 + 1 is 16,385 bytes, one over the CallAudio limit. Stream.Null discards
        // anything written, so only the size check matters here.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => RemoteSessionProtocol.WritePacketAsync(Stream.Null, SessionPacketKind.CallAudio, new byte[16 * 1024 + 1], default));
        // Meeting audio carries the sender's slot, so it may be one byte longer.
        await RemoteSessionProtocol.WritePacketAsync(Stream.Null, SessionPacketKind.MeetingAudio, new byte[16 * 1024 + 1], default);

        // An input packet announcing 65,537 bytes, one over the control limit.
        MemoryStream oversized = new([(byte)SessionPacketKind.Input, 1, 0, 1, 0]);
        // The header is a kind byte followed by a four-byte little-endian length, so 1, 0, 1, 0
        // gives 1 + 65,536 = 65,537. No payload follows, so getting InvalidDataException rather
        // than EndOfStreamException shows the length is refused from the header alone.
        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteSessionProtocol.ReadPacketAsync(oversized, default));
    }

    [Fact]
    public async Task StreamEndingInsideAHeaderOrPayloadThrows()
    {
        // Only two of the five header bytes are present, so the stream ends inside the header.
        await Assert.ThrowsAsync<EndOfStreamException>(
            () => RemoteSessionProtocol.ReadPacketAsync(new MemoryStream([(byte)SessionPacketKind.Input, 3]), default));
        // A full header announcing 3 bytes, followed by only 1.
        await Assert.ThrowsAsync<EndOfStreamException>(
            () => RemoteSessionProtocol.ReadPacketAsync(new MemoryStream([(byte)SessionPacketKind.Input, 3, 0, 0, 0, 1]), default));
    }

    [Fact]
    public async Task JsonLineOverTheLimitOrCutShortThrows()
    {
        // 65,537 characters plus the newline; the exception message must mention the maximum.
        MemoryStream longLine = new(Encoding.UTF8.GetBytes(new string('a', 65537) + "\n"));
        InvalidDataException tooLong = await Assert.ThrowsAsync<InvalidDataException>(() => JsonLineProtocol.ReadRawLineAsync(longLine, default));
        Assert.Contains("maximum", tooLong.Message);

        // Valid JSON but with no newline, so the line never ends and is reported as incomplete
        // rather than parsed.
        MemoryStream partial = new(Encoding.UTF8.GetBytes("{\"deviceId\":\"d1\"}"));
        InvalidDataException cut = await Assert.ThrowsAsync<InvalidDataException>(() => JsonLineProtocol.ReadAsync<RelayHello>(partial, default));
        Assert.Contains("incomplete", cut.Message);
    }
}
