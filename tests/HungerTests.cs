using MineKnuckle;
using Xunit;

public class HungerTests
{
    [Fact]
    public void EatingFillsFoodAndSaturationStaysUnderFood()
    {
        var hunger = HungerState.Load("10|0|0|0");
        Assert.True(hunger.EatSteak());
        Assert.Equal(18, hunger.Food);
        Assert.Equal(12.8f, hunger.Saturation);
        Assert.False(HungerState.Load("20|5|0|0").CanEat);
    }

    [Fact]
    public void MalformedSaveFallsBackToDefaults()
    {
        var hunger = HungerState.Load("7|x|0|0");
        Assert.Equal(20, hunger.Food);
        Assert.Equal("20|5|0|0", hunger.Save());
    }
}
