using TeamAccess.Core.Meetings;

namespace TeamAccess.Core.Tests;

public sealed class MeetingTests
{
    [Fact]
    public void UndecodableMeetingMessageGivesNull()
    {
        Assert.Null(MeetingJson.Deserialize<MeetingServerMessage>("{not json"u8.ToArray()));
    }
}
