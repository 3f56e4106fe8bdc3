using System.Text.Json;

namespace TeamAccess.Core.Meetings;

/// <summary>The host's rules: a waiting room, and what participants other than the host may do.</summary>
public sealed record MeetingSettings(
    bool WaitingRoom = false,
    bool AllowScreenShare = true,
    bool AllowChat = true,
    bool AllowUnmute = true);

public sealed class MeetingNotStartedException : Exception
{
    public MeetingNotStartedException(DateTimeOffset startsAt)
        : base($"The meeting starts at {startsAt:u}.")
    {
        StartsAt = startsAt;
    }

    public DateTimeOffset StartsAt { get; }
}

public sealed record MeetingParticipant(int Slot, string DeviceId, bool Host, bool Camera, bool Muted, bool HandRaised);

/// <summary>A participant the host has not let in yet, named by the id that Admit and Deny take.</summary>
public sealed record MeetingWaitingParticipant(int Id, string DeviceId);

/// <summary>
/// Who is here, as the host sees it for one participant: You is that participant's slot, Screen the
/// slot sharing its screen (0 = nobody).
/// </summary>
public sealed record MeetingRoster(
    int You,
    int Screen,
    bool Recording,
    IReadOnlyList<MeetingParticipant> Participants,
    IReadOnlyList<MeetingWaitingParticipant> Waiting);

public sealed record MeetingChatMessage(int From, string Text);

/// <summary>A participant's message to the host; Type names it, the other fields carry its values.</summary>
public sealed record MeetingClientMessage(
    string Type,
    bool Camera = false,
    bool Muted = false,
    bool On = false,
    int[]? Slots = null,
    string? Text = null,
    int Slot = 0,
    MeetingSettings? Settings = null);

/// <summary>The host's message to a participant; By is the slot of the participant it concerns.</summary>
public sealed record MeetingServerMessage(
    string Type,
    MeetingRoster? Roster = null,
    int By = 0,
    MeetingChatMessage? Chat = null,
    string? Emoji = null,
    string? Reason = null);

public static class MeetingJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>Returns null for a payload that does not decode.</summary>
    public static T? Deserialize<T>(byte[] payload)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(payload, Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
