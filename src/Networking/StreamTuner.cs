namespace TeamAccess.Core.Networking;

/// <summary>Adjusts a JPEG stream's resolution and quality from the connection's measured
/// queue delay — multi-step, reacting in seconds rather than a frame.</summary>
public sealed class StreamTuner
{
    private const int MinimumQuality = 25;
    private const int MaximumQuality = 65;
    private const double DegradeQueueMs = 220;
    private const double RecoverQueueMs = 70;
    private const long DegradeCooldownMs = 1200;
    private const long RecoverCooldownMs = 4000;
    private static readonly int[] Widths = [640, 800, 960, 1280, 1600];

    private readonly Func<long> clockMs;
    private double queueMs;
    private long lastChangeMs;
    private int widthIndex = 3; // start optimistic
    private int quality = 50;
    private double baselineMs = double.MaxValue;

    public StreamTuner(Func<long>? clockMs = null)
    {
        this.clockMs = clockMs ?? (() => Environment.TickCount64);
        // Counting from construction, the first degrade waits 1.2 s and the first recovery waits 4
        // s.
        lastChangeMs = this.clockMs();
    }

    public int MaxWidth => Widths[widthIndex];
    /// <summary>
    /// The box is always 16:10. For example, a width of 1280 gives a height of 800.
    /// </summary>
    public int MaxHeight => MaxWidth * 5 / 8;
    public int Quality => quality;
    public double QueueMs => queueMs;

    /// <summary>Every received acknowledgement carries the sender's transmission time; the gap above
    /// the best time seen is the sender's growing queue.</summary>
    public void OnAcknowledged(double latencyMs)
    {
        if (latencyMs < 0)
        {
            return;
        }

        // The best latency creeps up 0.5 ms per acknowledgement so that a lasting route change is
        // adopted. A lower sample replaces it at once.
        baselineMs = Math.Min(latencyMs, baselineMs + 0.5);
        var delay = Math.Max(0, latencyMs - baselineMs);
        // Each sample counts 30%. For example, a queue of 100 followed by a delay of 0 gives 70. A
        // queue at 0 takes the next delay whole.
        queueMs = queueMs <= 0 ? delay : (queueMs * 0.7) + (delay * 0.3);

        var now = clockMs();
        if (queueMs > DegradeQueueMs && now - lastChangeMs >= DegradeCooldownMs)
        {
            // Quality drops first. Only at 30 or below does the width step down, restarting
            // quality at 40.
            if (quality > 30)
            {
                quality = Math.Max(MinimumQuality, quality - 10);
            }
            else if (widthIndex > 0)
            {
                widthIndex--;
                quality = 40;
            }

            lastChangeMs = now;
            // 132 sits between 70 and 220, so the next acknowledgement can neither degrade again
            // nor recover.
            queueMs = 132; // one corrective step, not an oscillation trigger
            return;
        }

        if (queueMs < RecoverQueueMs && now - lastChangeMs >= RecoverCooldownMs)
        {
            if (quality < MaximumQuality)
            {
                quality = Math.Min(MaximumQuality, quality + 5);
            }
            else if (widthIndex < Widths.Length - 1)
            {
                widthIndex++;
                quality = 50;
            }

            // The cooldown restarts even when both settings are already at their limit.
            lastChangeMs = now;
        }
    }
}
