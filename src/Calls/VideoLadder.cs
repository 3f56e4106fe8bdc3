namespace TeamAccess.Core.Calls;

/// <summary>A picture's largest size and its JPEG quality.</summary>
public sealed record VideoSettings(int MaxWidth, int MaxHeight, int Quality);

/// <summary>
/// The steps, smallest first, that one kind of picture moves along as the peer's
/// acknowledgements come slower or quicker. Start is the step a new channel begins on.
/// </summary>
public sealed record VideoLadder(IReadOnlyList<VideoSettings> Steps, int Start)
{
    public static VideoLadder MeetingCamera { get; } = new(
        [new(320, 180, 45), new(480, 270, 55), new(640, 360, 60), new(960, 540, 65), new(1280, 720, 70)], 2);

    public static VideoLadder Screen { get; } = new(
        [new(960, 600, 50), new(1280, 800, 55), new(1600, 1000, 60), new(1920, 1200, 65)], 2);
}
