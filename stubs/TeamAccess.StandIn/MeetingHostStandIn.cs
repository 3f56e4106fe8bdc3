// Stand-in for the server's meeting host: it runs one meeting for every MeetingClient that the
// relay hands it, computing each answer from what the participants send. Slots count from 1; the
// meeting's creator hosts.
using TeamAccess.Core.Meetings;
using TeamAccess.Core.Networking;

namespace TeamAccess.StandIn;

public sealed class MeetingHostStandIn
{
    private const byte CameraAcknowledgement = 1;
    private const byte ScreenAcknowledgement = 2;

    private readonly string hostDeviceId;
    // Control messages are handled one at a time, so every roster goes out in order.
    private readonly SemaphoreSlim turn = new(1, 1);
    private readonly List<Participant> waiting = [];
    private volatile Participant[] present = [];
    private MeetingSettings settings;
    private int nextSlot = 1;
    private int nextWaitingId = 1;
    private int screen;
    private bool recording;

    public MeetingHostStandIn(string hostDeviceId, MeetingSettings settings)
    {
        this.hostDeviceId = hostDeviceId;
        this.settings = settings;
    }

    private sealed class Participant(string deviceId, Stream stream, bool host)
    {
        public string DeviceId { get; } = deviceId;
        public Stream Stream { get; } = stream;
        public bool Host { get; } = host;
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
        public int Slot { get; set; }
        public int WaitingId { get; set; }
        public bool Camera { get; set; }
        public bool Muted { get; set; } = true;
        public bool HandRaised { get; set; }
        public int[] Subscribed { get; set; } = [];
    }

    public async Task RunParticipantAsync(string deviceId, Stream stream, CancellationToken cancellationToken)
    {
        Participant me = new(deviceId, stream, deviceId == hostDeviceId);
        await InTurnAsync(async () =>
        {
            if (settings.WaitingRoom && !me.Host)
            {
                me.WaitingId = nextWaitingId++;
                waiting.Add(me);
                await SendAsync(me, new MeetingServerMessage("waiting"));
            }
            else
            {
                Admit(me);
            }
            await SendRostersAsync();
        });
        try
        {
            while (await RemoteSessionProtocol.ReadPacketAsync(stream, cancellationToken) is { } packet)
            {
                // A participant who waits or was sent away is not heard.
                if (me.Slot == 0)
                {
                    continue;
                }
                if (packet.Kind != SessionPacketKind.MeetingControl)
                {
                    await ForwardAsync(me, packet);
                }
                else if (MeetingJson.Deserialize<MeetingClientMessage>(packet.Payload) is { } message)
                {
                    await InTurnAsync(() => HandleAsync(me, message));
                }
            }
        }
        finally
        {
            await InTurnAsync(async () =>
            {
                if (Leave(me))
                {
                    await SendRostersAsync();
                }
            });
        }
    }

    private async Task InTurnAsync(Func<Task> action)
    {
        await turn.WaitAsync();
        try
        {
            await action();
        }
        finally
        {
            turn.Release();
        }
    }

    private void Admit(Participant participant)
    {
        waiting.Remove(participant);
        participant.Slot = nextSlot++;
        present = [.. present, participant];
    }

    /// <summary>Takes the participant out of the meeting; false when it was already out.</summary>
    private bool Leave(Participant participant)
    {
        bool wasIn = waiting.Remove(participant) || present.Contains(participant);
        present = present.Where(other => other != participant).ToArray();
        if (screen != 0 && screen == participant.Slot)
        {
            screen = 0;
        }
        participant.Slot = 0;
        return wasIn;
    }

    private async Task HandleAsync(Participant me, MeetingClientMessage message)
    {
        if (message.Type is "mute" or "remove" or "end" or "recording" or "lower-hands" or "settings" or "admit" or "deny" && !me.Host)
        {
            await SendAsync(me, new MeetingServerMessage("not-allowed", Reason: "Only the host can do that."));
            return;
        }
        Participant? target = present.FirstOrDefault(participant => participant.Slot == message.Slot);
        switch (message.Type)
        {
            case "state":
                me.Camera = message.Camera;
                if (!message.Muted && me.Muted && !me.Host && !settings.AllowUnmute)
                {
                    await SendAsync(me, new MeetingServerMessage("not-allowed", Reason: "The host does not let participants unmute."));
                }
                else
                {
                    me.Muted = message.Muted;
                }
                break;
            case "screen" when !message.On:
                if (screen == me.Slot)
                {
                    screen = 0;
                }
                break;
            case "screen" when screen != 0 && screen != me.Slot:
                await SendAsync(me, new MeetingServerMessage("screen-denied", By: screen));
                return;
            case "screen" when !me.Host && !settings.AllowScreenShare:
                await SendAsync(me, new MeetingServerMessage("not-allowed", Reason: "The host does not let participants share their screen."));
                return;
            case "screen":
                screen = me.Slot;
                break;
            case "subscribe":
                me.Subscribed = message.Slots ?? [];
                return;
            case "chat" when !me.Host && !settings.AllowChat:
                await SendAsync(me, new MeetingServerMessage("not-allowed", Reason: "The host does not let participants chat."));
                return;
            case "chat":
                await SendAllAsync(present, new MeetingServerMessage("chat", Chat: new MeetingChatMessage(me.Slot, message.Text ?? "")));
                return;
            case "reaction":
                await SendAllAsync(present.Where(other => other != me), new MeetingServerMessage("reaction", By: me.Slot, Emoji: message.Text));
                return;
            case "hand":
                me.HandRaised = message.On;
                break;
            case "lower-hands":
                foreach (Participant raised in present.Where(other => other.HandRaised && (message.Slot == 0 || other.Slot == message.Slot)))
                {
                    raised.HandRaised = false;
                    await SendAsync(raised, new MeetingServerMessage("hand-lowered", By: me.Slot));
                }
                break;
            case "mute" when target is not null:
                await SendAsync(target, new MeetingServerMessage("mute-request", By: me.Slot));
                return;
            case "remove" when target is not null:
                await SendAwayAsync(target, "The host removed you from the meeting.");
                break;
            case "end":
                foreach (Participant participant in present.Concat(waiting).ToArray())
                {
                    await SendAwayAsync(participant, "The host ended the meeting.");
                }
                return;
            case "recording":
                recording = message.On;
                break;
            case "settings":
                settings = message.Settings ?? settings;
                return;
            case "admit" or "deny":
                Participant? waiter = waiting.FirstOrDefault(participant => participant.WaitingId == message.Slot);
                if (waiter is null)
                {
                    return;
                }
                if (message.Type == "admit")
                {
                    Admit(waiter);
                }
                else
                {
                    await SendAwayAsync(waiter, "The host did not let you in.");
                }
                break;
            default:
                return;
        }
        await SendRostersAsync();
    }

    private async Task SendAwayAsync(Participant participant, string reason)
    {
        Leave(participant);
        await SendAsync(participant, new MeetingServerMessage("ended", Reason: reason));
        await participant.Stream.DisposeAsync();
    }

    /// <summary>Audio goes to the others, camera pictures to those subscribed to the sender, the screen to all.</summary>
    private async Task ForwardAsync(Participant me, SessionPacket packet)
    {
        byte[] payload = [(byte)me.Slot, .. packet.Payload];
        Participant[] others = present.Where(other => other != me).ToArray();
        switch (packet.Kind)
        {
            case SessionPacketKind.MeetingAudio:
                await SendAllAsync(others, packet.Kind, payload);
                break;
            case SessionPacketKind.MeetingVideo:
                await SendAllAsync(others.Where(other => other.Subscribed.Contains(me.Slot)), packet.Kind, payload);
                await SendPacketAsync(me, SessionPacketKind.MeetingAck, [CameraAcknowledgement]);
                break;
            case SessionPacketKind.MeetingScreen:
                if (screen == me.Slot)
                {
                    await SendAllAsync(others, packet.Kind, payload);
                }
                await SendPacketAsync(me, SessionPacketKind.MeetingAck, [ScreenAcknowledgement]);
                break;
        }
    }

    private async Task SendRostersAsync()
    {
        MeetingRoster roster = new(0, screen, recording,
            present.Select(participant => new MeetingParticipant(participant.Slot, participant.DeviceId, participant.Host, participant.Camera, participant.Muted, participant.HandRaised)).ToArray(),
            waiting.Select(participant => new MeetingWaitingParticipant(participant.WaitingId, participant.DeviceId)).ToArray());
        foreach (Participant participant in present)
        {
            await SendAsync(participant, new MeetingServerMessage("roster", roster with { You = participant.Slot }));
        }
    }

    private Task SendAllAsync(IEnumerable<Participant> participants, MeetingServerMessage message)
        => SendAllAsync(participants, SessionPacketKind.MeetingControl, MeetingJson.Serialize(message));

    private async Task SendAllAsync(IEnumerable<Participant> participants, SessionPacketKind kind, byte[] payload)
    {
        foreach (Participant participant in participants)
        {
            await SendPacketAsync(participant, kind, payload);
        }
    }

    private Task SendAsync(Participant participant, MeetingServerMessage message)
        => SendPacketAsync(participant, SessionPacketKind.MeetingControl, MeetingJson.Serialize(message));

    private static async Task SendPacketAsync(Participant participant, SessionPacketKind kind, byte[] payload)
    {
        await participant.WriteLock.WaitAsync();
        try
        {
            await RemoteSessionProtocol.WritePacketAsync(participant.Stream, kind, payload, CancellationToken.None);
        }
        catch (Exception)
        {
            // A participant whose connection failed leaves when its own reader ends.
        }
        finally
        {
            participant.WriteLock.Release();
        }
    }
}
