namespace TeamAccess.Core.Calls;

/// <summary>
/// Carries one kind of picture to the peer. Only the freshest picture waits: a new one replaces one
/// not yet taken. When the peer acknowledges, at most one picture is out until its
/// acknowledgement, or until that acknowledgement is overdue and counted as a slow one. The smoothed
/// acknowledgement time moves Settings down the ladder when slow and back up when quick, each after
/// a cooldown, like StreamTuner. Submit, TakeForSending and
/// OnAcknowledged may run on different threads.
/// </summary>
public sealed class PictureChannel
{
    private const double SlowAcknowledgementMs = 250;
    private const double QuickAcknowledgementMs = 80;
    private const long StepDownCooldownMs = 1000;
    private const long StepUpCooldownMs = 3000;
    private const long OverdueAcknowledgementMs = 1000;

    private readonly VideoLadder ladder;
    private readonly Func<long> clockMs;
    private readonly object gate = new();
    private byte[]? pending;
    private bool peerAcknowledges;
    private bool outstanding;
    private long sentAtMs;
    private double acknowledgementMs = -1;
    private long lastChangeMs;
    private int step;

    public PictureChannel(VideoLadder ladder, Func<long>? clockMs = null)
    {
        this.ladder = ladder;
        this.clockMs = clockMs ?? (() => Environment.TickCount64);
        step = ladder.Start;
        // Counting from construction, the first step down waits 1 s and the first step up 3 s.
        lastChangeMs = this.clockMs();
    }

    public VideoSettings Settings
    {
        get
        {
            lock (gate)
            {
                return ladder.Steps[step];
            }
        }
    }

    public void SetPeerAcknowledges(bool acknowledges)
    {
        lock (gate)
        {
            peerAcknowledges = acknowledges;
            outstanding = false;
        }
    }

    public void Submit(byte[] picture)
    {
        lock (gate)
        {
            pending = picture;
        }
    }

    /// <summary>Drops the picture waiting to be taken, if any.</summary>
    public void Discard()
    {
        lock (gate)
        {
            pending = null;
        }
    }

    /// <summary>
    /// Null when nothing waits, or while the picture sent before is not yet acknowledged and its
    /// acknowledgement is not yet overdue.
    /// </summary>
    public byte[]? TakeForSending()
    {
        lock (gate)
        {
            if (pending is null)
            {
                return null;
            }

            if (peerAcknowledges && outstanding)
            {
                if (clockMs() - sentAtMs < OverdueAcknowledgementMs)
                {
                    return null;
                }

                // The picture was dropped or its acknowledgement lost: the wait counts as a slow one.
                CountAcknowledgement();
            }

            byte[] picture = pending;
            pending = null;
            if (peerAcknowledges)
            {
                outstanding = true;
                sentAtMs = clockMs();
            }

            return picture;
        }
    }

    public void OnAcknowledged()
    {
        lock (gate)
        {
            if (outstanding)
            {
                CountAcknowledgement();
            }
        }
    }

    private void CountAcknowledgement()
    {
        outstanding = false;
        long now = clockMs();
        // Each acknowledgement counts 30%; the first is taken whole.
        double latency = now - sentAtMs;
        acknowledgementMs = acknowledgementMs < 0 ? latency : (acknowledgementMs * 0.7) + (latency * 0.3);
        if (acknowledgementMs > SlowAcknowledgementMs && step > 0 && now - lastChangeMs >= StepDownCooldownMs)
        {
            step--;
            lastChangeMs = now;
            // Times measured at the old size no longer count.
            acknowledgementMs = -1;
        }
        else if (acknowledgementMs < QuickAcknowledgementMs && step < ladder.Steps.Count - 1 && now - lastChangeMs >= StepUpCooldownMs)
        {
            step++;
            lastChangeMs = now;
            acknowledgementMs = -1;
        }
    }
}
