/*
 * Checks the unpaid trial: a sixth new discussion is blocked, but a used one passes even in
 * another letter case, and hand-offs cap at three until bought.
 */
namespace IxteVia.Tests;

public class TrialTests
{
    [Fact]
    public void TrialCountsFiveDiscussionsAndCapsHandOffsUntilBought()
    {
        var used = new[] { "a", "b", "c", "d", "e" };
        Assert.NotNull(ZenrilioTrial.Evaluate(false, used, "f").Blocked);
        Assert.Null(ZenrilioTrial.Evaluate(false, used, "C").Blocked);
        Assert.Null(ZenrilioTrial.Evaluate(true, used, "f").Blocked);
        Assert.Equal(3, ZenrilioTrial.HandOffLimit(false, 10));
        Assert.Equal(10, ZenrilioTrial.HandOffLimit(true, 10));
    }
}
