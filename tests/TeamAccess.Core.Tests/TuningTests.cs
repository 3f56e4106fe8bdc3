/*
 * Tests the stream tuner, the development-only diagnostics writer and the picture channel. A local
 * clock or a captured sink makes their timing and output repeatable.
 */
using TeamAccess.Core.Calls;
using TeamAccess.Core.Networking;

namespace TeamAccess.Core.Tests;

public sealed class TuningTests
{
    [Fact]
    public void TunerDegradesOnAGrowingQueueAndRecoversWhenItDrains()
    {
        long now = 0;
        // The lambda captures now, so each later assignment moves the tuner's clock without real
        // waiting.
        StreamTuner tuner = new(() => now);
        tuner.OnAcknowledged(10);
        // Quality drops twice, then the width steps down.
        for (int step = 1; step <= 3; step++)
        {
            now = 1200 * step;
            tuner.OnAcknowledged(1000);
        }
        Assert.Equal((960, 600, 40), (tuner.MaxWidth, tuner.MaxHeight, tuner.Quality));

        // After 4000 ms more and two small acknowledgements, quality rises from 40 to 45.
        now += 4000;
        tuner.OnAcknowledged(10);
        tuner.OnAcknowledged(10);
        Assert.Equal(45, tuner.Quality);
    }

    [Fact]
    public void DiagnosticsAreSilentOutsideDevelopmentAndNameOnlyTheExceptionType()
    {
        List<string> lines = [];
        // Sink is static, so it is reset to null below to keep other tests from writing into this
        // list.
        DevelopmentDiagnostics.Sink = lines.Add;
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", "Production");
        DevelopmentDiagnostics.Write("controller", "hidden");
        Environment.SetEnvironmentVariable("TEAMACCESS_ENVIRONMENT", "Development");
        DevelopmentDiagnostics.Write("controller", "failed", new IOException("secret detail"));
        DevelopmentDiagnostics.Sink = null;
        // The Production call adds nothing, and the Development line keeps the exception type but
        // not its message.
        Assert.Equal(["controller:failed exception=IOException"], lines);
    }

    [Fact]
    public void PictureChannelKeepsTheFreshestPictureAndOneOutUntilAcknowledged()
    {
        PictureChannel channel = new(VideoLadder.MeetingCamera);
        channel.SetPeerAcknowledges(true);
        channel.Submit([1]);
        // The second submission replaces the first, so only [2] waits to be sent.
        channel.Submit([2]);
        Assert.Equal([2], channel.TakeForSending());
        channel.Submit([3]);
        // [2] is still unacknowledged, so [3] is held back.
        Assert.Null(channel.TakeForSending());
        channel.OnAcknowledged();
        // Discard drops the held [3], leaving nothing to send.
        channel.Discard();
        Assert.Null(channel.TakeForSending());
    }

    [Fact]
    public void PictureChannelStepsDownWhenAcknowledgementsAreSlowAndUpWhenQuick()
    {
        long now = 0;
        PictureChannel channel = new(VideoLadder.Screen, () => now);
        channel.SetPeerAcknowledges(true);
        // Sends one picture at sentAt and acknowledges it the given milliseconds later.
        void RoundTrip(long sentAt, long milliseconds)
        {
            now = sentAt;
            channel.Submit([1]);
            channel.TakeForSending();
            now += milliseconds;
            channel.OnAcknowledged();
        }

        RoundTrip(1000, 400);
        Assert.Equal(VideoLadder.Screen.Steps[1], channel.Settings);
        // Quick, but within the cooldown after the last step.
        RoundTrip(2000, 1);
        Assert.Equal(VideoLadder.Screen.Steps[1], channel.Settings);
        // At 4400, 3000 ms after the change at 1400, the quick acknowledgement moves the settings
        // to Steps[2].
        RoundTrip(4400, 1);
        Assert.Equal(VideoLadder.Screen.Steps[2], channel.Settings);
    }
}
