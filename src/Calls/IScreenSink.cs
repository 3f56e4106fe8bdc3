namespace TeamAccess.Core.Calls;

/// <summary>Where a screen source hands each captured picture.</summary>
public interface IScreenSink
{
    void SendScreen(byte[] jpeg);
}
