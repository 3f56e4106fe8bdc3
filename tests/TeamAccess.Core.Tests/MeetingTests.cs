/*
 * Tests meetings end to end: devices are enrolled on the shared ServerFixture server, a meeting is
 * created through signalling, and each participant's MeetingClient runs over its own relay
 * connection. Once waits for one event value that passes an optional filter. Roster returns the
 * current roster when it already matches, or else waits for the next matching one. MeetAsync joins
 * the host and then the guests one at a time, so the host holds slot 1 and the first guest slot 2,
 * which the tests rely on. The last test writes raw meeting packets onto the far end of a relay to
 * feed a client directly.
 */
using TeamAccess.Core.Meetings;
using TeamAccess.Core.Networking;
using TeamAccess.Core.Protocol;

namespace TeamAccess.Core.Tests;

public sealed class MeetingTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture fixture;

    public MeetingTests(ServerFixture fixture)
    {
        this.fixture = fixture;
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", "Development");
    }

    private static Task<T> Once<T>(Action<Action<T>> subscribe, Func<T, bool>? when = null)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the client's event handler.
        TaskCompletionSource<T> seen = new(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value =>
        {
            // A null filter accepts the first value. TrySetResult ignores any later values, and
            // the handler stays subscribed afterwards.
            if (when?.Invoke(value) ?? true)
            {
                seen.TrySetResult(value);
            }
        });
        // Faults with a TimeoutException after 10 seconds if no matching value arrives.
        return seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static Task<MeetingRoster> Roster(MeetingClient client, Func<MeetingRoster, bool> when)
    {
        Task<MeetingRoster> next = Once<MeetingRoster>(handler => client.RosterChanged += handler, when);
        // The handler is added before the current roster is read, so a roster that arrives between
        // the two steps is still caught by next.
        return client.Roster is { } current && when(current) ? Task.FromResult(current) : next;
    }

    /// <summary>Creates a meeting of the host and its guests, and connects each of them through the relay.</summary>
    private async Task<MeetingClient[]> MeetAsync(string name, MeetingSettings? settings, params string[] guests)
    {
        // For name "flow" and guests "guest" and "viewer" this gives flow-host, flow-guest and
        // flow-viewer, with the host first.
        string[] deviceIds = [name + "-host", .. guests.Select(guest => name + "-" + guest)];
        SignallingClient[] clients = await Task.WhenAll(deviceIds.Select(fixture.EnrollAsync));
        // The host's signalling client creates the meeting and invites every other device id.
        string meetingId = (await clients[0].CreateMeetingAsync(name, deviceIds[1..], settings: settings)).MeetingId;
        List<MeetingClient> meeting = [];
        for (int index = 0; index < clients.Length; index++)
        {
            // Each participant joins through signalling and connects to the relay route it is
            // given, in order.
            PinnedRelayConnection connection = await new PinnedRelayConnector(deviceIds[index]).ConnectAsync(await clients[index].JoinMeetingAsync(meetingId));
            MeetingClient client = new(connection.Stream);
            // Each waits for its first answer, so slots follow the order of joining.
            Task answered = settings?.WaitingRoom == true && index > 0
                ? Once<bool>(handler => client.WaitingForHost += () => handler(true))
                : Roster(client, _ => true);
            // The handlers above are attached before Start, so the first message cannot arrive
            // unobserved. A guest in a waiting room waits for WaitingForHost rather than for a
            // roster.
            client.Start();
            await answered;
            meeting.Add(client);
        }
        return [.. meeting];
    }

    [Fact]
    public async Task ParticipantsSeeEachOtherTalkShareAndAreEndedByTheHost()
    {
        MeetingClient[] meeting = await MeetAsync("flow", null, "guest", "viewer");
        (MeetingClient host, MeetingClient guest, MeetingClient viewer) = (meeting[0], meeting[1], meeting[2]);
        // All three participants appear in the host's roster before the test goes on.
        await Roster(host, roster => roster.Participants.Count == 3);

        // The host handles its messages in order, so the roster with recording on follows the subscription.
        host.SubscribeVideo([2]);
        host.SetRecording(true);
        guest.SetState(cameraOn: true, muted: false);
        // Waits until both the recording flag and the guest's camera state reach the host, so the
        // video subscription sent before them has been handled.
        await Roster(host, roster => roster.Recording && roster.Participants.Any(participant => participant is { Slot: 2, Camera: true, Muted: false }));
        // The second picture goes only once the host has acknowledged the first.
        Task<(int, byte[])> firstPicture = Once<(int, byte[])>(handler => host.VideoReceived += (slot, data) => handler((slot, data)));
        // Filtered on the first byte, so this completes only for the picture [2], while both
        // handlers also see the picture [1].
        Task<(int, byte[])> secondPicture = Once<(int, byte[])>(handler => host.VideoReceived += (slot, data) => handler((slot, data)), picture => picture.Item2[0] == 2);
        guest.SendVideo([1]);
        await firstPicture;
        guest.SendVideo([2]);
        // The picture is tagged with slot 2, the guest's.
        Assert.Equal(2, (await secondPicture).Item1);
        Task<(int, byte[])> audio = Once<(int, byte[])>(handler => viewer.AudioReceived += (slot, data) => handler((slot, data)));
        guest.SendAudio([7, 7]);
        // The viewer receives the guest's audio tagged with slot 2 and with its bytes unchanged;
        // the completed task is awaited twice and gives the same result both times.
        Assert.Equal((2, "7,7"), ((await audio).Item1, string.Join(",", (await audio).Item2)));

        host.RequestScreen(true);
        // Screen holds the slot that is sharing, here 1, the host.
        await Roster(host, roster => roster.Screen == 1);
        Task<int> denied = Once<int>(handler => guest.ScreenRequestDenied += handler);
        guest.RequestScreen(true);
        // While the host shares, the guest's request is denied, and the event carries 1, the slot
        // already sharing.
        Assert.Equal(1, await denied);
        Task<(int, byte[])> screen = Once<(int, byte[])>(handler => viewer.ScreenReceived += (slot, data) => handler((slot, data)));
        host.SendScreen([9]);
        Assert.Equal(1, (await screen).Item1);

        Task<MeetingChatMessage> chat = Once<MeetingChatMessage>(handler => host.ChatReceived += handler);
        Task<string> reaction = Once<string>(handler => viewer.ReactionReceived += (_, emoji) => handler(emoji));
        guest.SendChat("hello");
        guest.SendReaction("+1");
        // Chat arrives tagged with the sender's slot, 2.
        Assert.Equal(new MeetingChatMessage(2, "hello"), await chat);
        Assert.Equal("+1", await reaction);

        guest.SetHandRaised(true);
        await Roster(host, roster => roster.Participants.Any(participant => participant is { Slot: 2, HandRaised: true }));
        Task<int> lowered = Once<int>(handler => guest.HandLowered += handler);
        Task<int> muteRequest = Once<int>(handler => guest.MuteRequested += handler);
        host.LowerHands(0);
        host.MuteParticipant(2);
        // Both events reach the guest carrying 1, the host's slot.
        Assert.Equal((1, 1), (await lowered, await muteRequest));
        // The viewer's roster still has recording on and shows no raised hand once the host has
        // lowered them.
        await Roster(viewer, roster => roster.Recording && !roster.Participants.Any(participant => participant.HandRaised));

        Task<string> ended = Once<string>(handler => viewer.Ended += handler);
        host.EndForEveryone();
        Assert.Equal("The host ended the meeting.", await ended);
    }

    [Fact]
    public async Task HostAdmitsDeniesRemovesAndSetsWhatParticipantsMayDo()
    {
        // Waiting room on and chat off; MeetAsync leaves both guests waiting for the host.
        MeetingClient[] meeting = await MeetAsync("rules", new MeetingSettings(WaitingRoom: true, AllowChat: false), "admitted", "denied");
        (MeetingClient host, MeetingClient admitted, MeetingClient denied) = (meeting[0], meeting[1], meeting[2]);
        // The test relies on Waiting listing the guests in joining order, so Waiting[0] is the
        // guest to admit and Waiting[1] the one to deny.
        MeetingRoster waiting = await Roster(host, roster => roster.Waiting.Count == 2);

        Task<string> deniedReason = Once<string>(handler => denied.Ended += handler);
        host.Admit(waiting.Waiting[0].Id);
        host.Deny(waiting.Waiting[1].Id);
        // Once admitted, the first guest's roster gives it slot 2.
        Assert.Equal(2, (await Roster(admitted, _ => true)).You);
        Assert.Equal("The host did not let you in.", await deniedReason);

        Task<string> notAllowed = Once<string>(handler => admitted.NotAllowed += handler);
        admitted.SendChat("may I?");
        Assert.Equal("The host does not let participants chat.", await notAllowed);
        // A task from Once completes a single time, so a new one is needed for the second refusal.
        notAllowed = Once<string>(handler => admitted.NotAllowed += handler);
        admitted.RemoveParticipant(1);
        // A participant who is not the host asks to remove slot 1 and is refused.
        Assert.Equal("Only the host can do that.", await notAllowed);
        Task<MeetingChatMessage> chat = Once<MeetingChatMessage>(handler => host.ChatReceived += handler);
        host.UpdateSettings(new MeetingSettings(AllowChat: true));
        host.SetRecording(true);
        // Recording is switched on after the settings change and awaited on the admitted client,
        // as a sign that the change has been handled before the next chat is sent.
        await Roster(admitted, roster => roster.Recording);
        admitted.SendChat("now I may");
        Assert.Equal("now I may", (await chat).Text);

        Task<string> removed = Once<string>(handler => admitted.Ended += handler);
        host.RemoveParticipant(2);
        Assert.Equal("The host removed you from the meeting.", await removed);
        // Only the host remains after the removal.
        await Roster(host, roster => roster.Participants.Count == 1);
    }

    [Fact]
    public async Task CameraPicturesDroppedWhileTheCameraIsOffOrForTheirSizeHoldNoLaterPictureBack()
    {
        MeetingClient[] meeting = await MeetAsync("camera", null, "guest");
        (MeetingClient host, MeetingClient guest) = (meeting[0], meeting[1]);
        host.SubscribeVideo([2]);
        host.SetRecording(true);
        // Waiting for the recording flag shows that the video subscription sent before it has been
        // handled.
        await Roster(host, roster => roster.Recording);
        Task<(int, byte[])> first = Once<(int, byte[])>(handler => host.VideoReceived += (slot, data) => handler((slot, data)));
        // Sent while the camera is still off, before SetState turns it on.
        guest.SendVideo([1]);
        guest.SetState(cameraOn: true, muted: true);
        await Roster(host, roster => roster.Participants.Any(participant => participant is { Slot: 2, Camera: true }));
        // Over 512,000 bytes: taken and dropped, so its acknowledgement never comes.
        guest.SendVideo(new byte[600_000]);
        // Keeps sending the picture [2] every 100 ms until a picture arrives. If none does, first
        // times out, counts as completed, and the await below throws.
        while (!first.IsCompleted)
        {
            await Task.Delay(100);
            guest.SendVideo([2]);
        }

        // The first picture to arrive is [2], so neither the one sent with the camera off nor the
        // oversized one was delivered, and neither left an acknowledgement pending that held [2]
        // back.
        Assert.Equal([2], (await first).Item2);
    }

    [Fact]
    public async Task UndecodableMeetingMessageIsIgnoredAndTheMeetingGoesOn()
    {
        SignallingClient controller = await fixture.EnrollAsync("undecodable-controller");
        SignallingClient agent = await fixture.EnrollAsync("undecodable-agent");
        // The agent registers with no endpoints. Its relay end is then used to write meeting
        // packets straight to the client, taking the meeting's far side.
        await agent.RegisterAsync([]);
        ConnectionOffer offer = await controller.RequestOfferAsync("undecodable-agent");
        await using PinnedRelayConnection clientEnd = await new PinnedRelayConnector("undecodable-controller").ConnectAsync(offer.RelayRoute!);
        // The claim is expected to return the offer just requested, so both ends meet in the same
        // relay session.
        await using PinnedRelayConnection hostEnd = await new PinnedRelayConnector("undecodable-agent").ConnectAsync((await agent.ClaimPendingOfferAsync([]))!.RelayRoute!);
        await using MeetingClient client = new(clientEnd.Stream);
        Task<string> ended = Once<string>(handler => client.Ended += handler);
        Task<MeetingRoster> roster = Roster(client, _ => true);
        // Handlers for Ended and for the roster are attached before Start.
        client.Start();

        // A MeetingControl packet whose payload is not JSON.
        await RemoteSessionProtocol.WritePacketAsync(hostEnd.Stream, SessionPacketKind.MeetingControl, "{not json"u8.ToArray(), CancellationToken.None);
        await RemoteSessionProtocol.WritePacketAsync(hostEnd.Stream, SessionPacketKind.MeetingControl,
            MeetingJson.Serialize(new MeetingServerMessage("roster", new MeetingRoster(1, 0, false, [], []))), CancellationToken.None);
        // Packets arrive in order, so getting this roster shows that the broken packet before it
        // was read and skipped without ending the client.
        Assert.Equal(1, (await roster).You);
        // Checked only at this moment: the client has not reported an end by the time the roster
        // arrived.
        Assert.False(ended.IsCompleted);
    }
}
