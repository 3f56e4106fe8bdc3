/*
 * Each remote-session packet is a kind byte, taken from this enum, paired with its payload bytes.
 */
namespace TeamAccess.Core.Networking;

/// <summary>The kind byte that leads every remote-session packet.</summary>
public enum SessionPacketKind : byte
{
    /// <summary>
    /// Values count up from 1, so Input is 2 and MeetingAck is 17. Inserting or reordering a member
    /// changes the kind bytes.
    /// </summary>
    Frame = 1,
    Input,
    RemoteControlRequest,
    RemoteControlResponse,
    FrameAck,
    FileControl,
    FileData,
    Clipboard,
    ClipboardImage,
    CallAudio,
    CallVideo,
    CallScreen,
    MeetingControl,
    MeetingAudio,
    MeetingVideo,
    MeetingScreen,
    MeetingAck
}

public sealed record SessionPacket(SessionPacketKind Kind, byte[] Payload);
