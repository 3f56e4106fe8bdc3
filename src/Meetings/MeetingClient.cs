using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;
using TeamAccess.Core.Calls;
using TeamAccess.Core.Networking;

namespace TeamAccess.Core.Meetings;

/// <summary>
/// One participant's end of the meeting. Opening the session is only the beginning: who else is
/// here changes while it runs — people come in, leave, and switch their camera on and off.
/// </summary>
public sealed class MeetingClient : IAsyncDisposable, IScreenSink
{
    // A backlog of audio is never worth sending — keep only the freshest frames.
    // Video obeys the same rule through PictureChannel.
    private const int MaxQueuedAudioFrames = 12;
    private const int MaxCameraBytes = 512_000;
    private const int MaxScreenBytes = 1_843_200;

    private readonly Stream stream;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Wake-ups coalesce: one pending signal is enough, because the writer drains every queue
    /// before waiting again, so a dropped write loses nothing.
    /// </summary>
    private readonly Channel<bool> signal = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    private readonly ConcurrentQueue<MeetingClientMessage> outgoingControl = new();
    private readonly ConcurrentQueue<byte[]> outgoingAudio = new();
    private readonly PictureChannel camera = new(VideoLadder.MeetingCamera);
    private readonly PictureChannel screen = new(VideoLadder.Screen);
    private readonly object gate = new();

    private MeetingRoster? roster;
    private bool localCamera;
    private volatile bool ended;
    private int disposed;
    private Task? reader;
    private Task? writer;

    public MeetingClient(Stream stream)
    {
        this.stream = stream;

        // The other side acknowledges every picture, so each picture channel adapts its size by itself.
        camera.SetPeerAcknowledges(true);
        screen.SetPeerAcknowledges(true);
    }

    /// <summary>Who is here. Null until the host's first answer arrives.</summary>
    public MeetingRoster? Roster
    {
        get
        {
            lock (gate)
            {
                return roster;
            }
        }
    }

    /// <summary>This client's slot, assigned by the host: 0 until the roster first arrives.</summary>
    public int MySlot => Roster?.You ?? 0;

    public bool IsSharingScreen
    {
        get
        {
            var current = Roster;
            // A screen slot of 0 means nobody is sharing. Until a roster arrives this is false, so
            // no screen picture is sent.
            return current is { Screen: not 0 } && current.Screen == current.You;
        }
    }

    /// <summary>The camera picture channel's adaptive settings (size, quality).</summary>
    public VideoSettings VideoSettings => camera.Settings;

    /// <summary>The screen picture channel's adaptive settings.</summary>
    public VideoSettings ScreenSettings => screen.Settings;

    public event Action<MeetingRoster>? RosterChanged;
    public event Action<int, byte[]>? AudioReceived;
    public event Action<int, byte[]>? VideoReceived;
    public event Action<int, byte[]>? ScreenReceived;
    public event Action<int>? ScreenRequestDenied;
    public event Action<MeetingChatMessage>? ChatReceived;
    /// <summary>The host asks this participant to mute; the argument says who asked.</summary>
    public event Action<int>? MuteRequested;
    public event Action? WaitingForHost;
    public event Action<int, string>? ReactionReceived;
    public event Action<string>? NotAllowed;
    public event Action<int>? HandLowered;
    public event Action<string>? Ended;

    public void Start()
    {
        // Calling Start again does not start second loops.
        reader ??= Task.Run(ReadLoopAsync);
        writer ??= Task.Run(WriteLoopAsync);
    }

    /// <summary>Turns the camera on or off. Switching the camera off sheds a queued still, so a
    /// participant who switched off is not left transmitting frames taken before.</summary>
    public void SetState(bool cameraOn, bool muted)
    {
        // Held together with the check in SendVideo, so a frame is not accepted against a stale
        // camera state.
        lock (gate)
        {
            localCamera = cameraOn;
            if (!cameraOn)
            {
                camera.Discard();
            }
        }

        // The state message goes out on every call, even when nothing changed.
        Queue(new MeetingClientMessage("state", cameraOn, muted));
    }

    /// <summary>Turns this device's screen broadcast on or off. Like the camera, an off-switch
    /// sheds a queued still rather than letting it go out a moment after the button was pressed.</summary>
    public void RequestScreen(bool on)
    {
        if (!on)
        {
            screen.Discard();
        }

        Queue(new MeetingClientMessage("screen", false, false, on));
    }

    public void SubscribeVideo(IEnumerable<int> slots)
    {
        // A null collection is sent as null.
        Queue(new MeetingClientMessage("subscribe", false, false, false, slots?.ToArray()));
    }

    public void SendChat(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            Queue(new MeetingClientMessage("chat", false, false, false, null, text));
        }
    }

    public void MuteParticipant(int slot)
    {
        Queue(new MeetingClientMessage("mute", false, false, false, null, null, slot));
    }

    // ------------------------------------------------------------------ meeting controls

    /// <summary>The host removes another participant; to end the meeting for everyone, call
    /// <see cref="EndForEveryone"/>.</summary>
    public void RemoveParticipant(int slot)
        => Queue(new MeetingClientMessage("remove", false, false, false, null, null, slot));

    /// <summary>The host starts or stops recording.</summary>
    public void SetRecording(bool on)
        => Queue(new MeetingClientMessage("recording", false, false, on));

    /// <summary>Raises or lowers this participant's hand.</summary>
    public void SetHandRaised(bool raised)
        => Queue(new MeetingClientMessage("hand", false, false, raised));

    /// <summary><paramref name="slot"/> 0 lowers everyone.</summary>
    public void LowerHands(int slot)
        => Queue(new MeetingClientMessage("lower-hands", false, false, false, null, null, slot));

    /// <summary>A reaction, carried to the others by the host.</summary>
    public void SendReaction(string emoji)
        => Queue(new MeetingClientMessage("reaction", false, false, false, null, emoji));

    /// <summary>Host only.</summary>
    public void UpdateSettings(MeetingSettings settings)
        => Queue(new MeetingClientMessage("settings", false, false, false, null, null, 0, settings));

    /// <summary>Host only: let a waiting participant in.</summary>
    public void Admit(int waitingId)
        => Queue(new MeetingClientMessage("admit", false, false, false, null, null, waitingId));

    /// <summary>Host only: refuse a waiting participant.</summary>
    public void Deny(int waitingId)
        => Queue(new MeetingClientMessage("deny", false, false, false, null, null, waitingId));

    public void EndForEveryone()
    {
        Queue(new MeetingClientMessage("end"));
    }

    public void SendAudio(byte[] frame)
    {
        if (frame.Length == 0 || ended)
        {
            return;
        }

        outgoingAudio.Enqueue(frame);
        // The oldest frames are dropped until at most 12 remain. TryDequeue stops the loop if
        // another thread emptied the queue first.
        while (outgoingAudio.Count > MaxQueuedAudioFrames && outgoingAudio.TryDequeue(out _))
        {
        }

        Signal();
    }

    public void SendVideo(byte[] jpeg)
    {
        if (jpeg.Length == 0 || ended)
        {
            return;
        }

        lock (gate)
        {
            if (!localCamera)
            {
                return; // the camera is off; nothing leaves the device
            }

            camera.Submit(jpeg);
        }

        Signal();
    }

    public void SendScreen(byte[] jpeg)
    {
        // Frames are accepted only while the roster names this client as the one sharing.
        if (jpeg.Length == 0 || ended || !IsSharingScreen)
        {
            return;
        }

        screen.Submit(jpeg);
        Signal();
    }

    private void Queue(MeetingClientMessage message)
    {
        outgoingControl.Enqueue(message);
        Signal();
    }

    private void Signal() => signal.Writer.TryWrite(true);

    private async Task ReadLoopAsync()
    {
        var reason = "The connection to the meeting was lost.";
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // A null packet is the end of the stream; the reason stays "connection lost".
                var packet = await RemoteSessionProtocol.ReadPacketAsync(stream, stop.Token);
                if (packet is null)
                {
                    break;
                }

                if (Handle(packet, out var endReason))
                {
                    reason = endReason ?? reason;
                    return;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ObjectDisposedException or OperationCanceledException or SocketException)
        {
        }
        finally
        {
            // Set before Ended runs, so senders called from a handler already drop their frames.
            // Cancelling also stops the writer.
            ended = true;
            stop.Cancel();
            Ended?.Invoke(reason);
        }
    }

    private bool Handle(SessionPacket packet, out string? endReason)
    {
        endReason = null;
        switch (packet.Kind)
        {
            case SessionPacketKind.MeetingControl:
            {
                // Undecodable messages and unknown types are ignored.
                var message = MeetingJson.Deserialize<MeetingServerMessage>(packet.Payload);
                if (message is null)
                {
                    break;
                }

                if (message.Type == "roster" && message.Roster is { } next)
                {
                    lock (gate)
                    {
                        roster = next;
                    }

                    // Raised outside the lock on the reader task. A slow handler delays every
                    // later packet.
                    RosterChanged?.Invoke(next);
                }
                else if (message.Type == "screen-denied")
                {
                    ScreenRequestDenied?.Invoke(message.By);
                }
                else if (message.Type == "chat" && message.Chat is { } line)
                {
                    ChatReceived?.Invoke(line);
                }
                else if (message.Type == "mute-request")
                {
                    MuteRequested?.Invoke(message.By);
                }
                else if (message.Type == "hand-lowered")
                {
                    HandLowered?.Invoke(message.By);
                }
                else if (message.Type == "waiting")
                {
                    WaitingForHost?.Invoke();
                }
                else if (message.Type == "reaction" && message.Emoji is { Length: > 0 } emoji)
                {
                    ReactionReceived?.Invoke(message.By, emoji);
                }
                else if (message.Type == "not-allowed")
                {
                    NotAllowed?.Invoke(message.Reason ?? "The host's rules do not allow that.");
                }
                else if (message.Type == "ended")
                {
                    endReason = message.Reason ?? "The meeting has ended.";
                    return true;
                }

                break;
            }
            case SessionPacketKind.MeetingAudio:
                if (packet.Payload.Length > 1)
                {
                    // The first byte is the sending participant's slot, the rest is the data. A
                    // payload of one byte or less carries nothing and is dropped.
                    AudioReceived?.Invoke(packet.Payload[0], packet.Payload[1..]);
                }

                break;
            case SessionPacketKind.MeetingVideo:
                if (packet.Payload.Length > 1)
                {
                    VideoReceived?.Invoke(packet.Payload[0], packet.Payload[1..]);
                }

                break;
            case SessionPacketKind.MeetingScreen:
                if (packet.Payload.Length > 1)
                {
                    ScreenReceived?.Invoke(packet.Payload[0], packet.Payload[1..]);
                }

                break;
            case SessionPacketKind.MeetingAck:
                // The first byte says which picture is acknowledged: 1 the camera, 2 the screen.
                if (packet.Payload.Length != 0)
                {
                    if (packet.Payload[0] == 1)
                    {
                        camera.OnAcknowledged();
                    }
                    else if (packet.Payload[0] == 2)
                    {
                        screen.OnAcknowledged();
                    }

                    // Wakes the writer, since an acknowledgement can change what TakeForSending
                    // hands out.
                    Signal();
                }

                break;
        }

        return false;
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            // Each pass restarts at control, so control and audio always go before any picture.
            // Screen goes before camera. The pass ends when every queue is empty.
            await foreach (var _ in signal.Reader.ReadAllAsync(stop.Token))
            {
                while (!stop.IsCancellationRequested)
                {
                    if (outgoingControl.TryDequeue(out var message))
                    {
                        await RemoteSessionProtocol.WritePacketAsync(
                            stream, SessionPacketKind.MeetingControl, MeetingJson.Serialize(message), stop.Token);
                        continue;
                    }

                    if (outgoingAudio.TryDequeue(out var audio))
                    {
                        await RemoteSessionProtocol.WritePacketAsync(
                            stream, SessionPacketKind.MeetingAudio, audio, stop.Token);
                        continue;
                    }

                    // Screen first: it is the content being collaborated on.
                    var screenFrame = screen.TakeForSending();
                    if (screenFrame is not null)
                    {
                        // An oversized frame has already been taken, so it is dropped rather than
                        // sent.
                        if (screenFrame.Length <= MaxScreenBytes)
                        {
                            await RemoteSessionProtocol.WritePacketAsync(
                                stream, SessionPacketKind.MeetingScreen, screenFrame, stop.Token);
                        }

                        continue;
                    }

                    var frame = camera.TakeForSending();
                    if (frame is null)
                    {
                        break;
                    }

                    // Camera frames over 512,000 bytes are dropped the same way.
                    if (frame.Length <= MaxCameraBytes)
                    {
                        await RemoteSessionProtocol.WritePacketAsync(stream, SessionPacketKind.MeetingVideo, frame, stop.Token);
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException or SocketException or InvalidOperationException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later and concurrent calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        stop.Cancel();

        // The stream goes first: a reader already blocked inside ReadPacketAsync may not see
        // cancellation, so the stream has to close under it before the join below can complete.
        try
        {
            await stream.DisposeAsync();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }

        try
        {
            // Either task is null if Start was never called.
            await Task.WhenAll(reader ?? Task.CompletedTask, writer ?? Task.CompletedTask);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }

        // Disposed only after both loops have finished, so neither touches the token source
        // afterwards.
        stop.Dispose();
    }
}
