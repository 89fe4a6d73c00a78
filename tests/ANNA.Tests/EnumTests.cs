namespace ANNA.Tests;

public class SmokeTests
{
    [Fact]
    public void InterviewSessionRuns()
    {
        var session = new InterviewSession();
        session.Submit("Kopfschmerzen seit gestern.");
        Assert.True(session.NeedsDecision);
    }
}
