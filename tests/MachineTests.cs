/*
 * Feeds the held item to the machine at (23.5, 0, 0) with F from 2 m; the eat outcome lands
 * between 1 and 2.5 s after the press, emptying hand and slot 0.
 */
using Xunit;

public class MachineTests : World
{
    [Fact]
    public void FeedingTheMachineSpinsAndRunsTheOutcome()
    {
        Only("Eat");
        Run("goto 23 0 -2\nwait 0.2\npress F\nwait 1");
        Assert.DoesNotContain("Автомат съел предмет", Log);
        Run("wait 1.5");
        Assert.Contains("Автомат съел предмет", Log);
        Assert.Null(Me.data.currentItem);
        Assert.True(Me.player.itemSlots[0].IsEmpty());
    }
}
