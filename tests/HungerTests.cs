/*
 * Checks HungerState, HudVitals and EatingClock through their public members, with no game
 * session. HungerState is driven by Load, Eat, Exhaust and Tick, and read back through Save.
 * Save's four fields are food, saturation, exhaustion and the tick timer. Ticks runs a stretch of
 * ticks and returns the health change of the last one.
 */
using MineKnuckle;
using Xunit;

/// The rules under the hunger job: the food bar, the eating clock and the hearts.
public class HungerTests
{
    [Fact]
    public void EatingAndLoadingKeepFoodAndSaturationInRange()
    {
        // Food 10 plus a steak's 8 gives 18 with 12.8 saturation. A second steak would reach 26
        // food and 25.6 saturation, and both are held at 20. A full bar then refuses every meal.
        var hunger = HungerState.Load("10|0|0|0");
        Assert.True(hunger.EatSteak());
        Assert.Equal(18, hunger.Food);
        Assert.Equal(12.8f, hunger.Saturation);
        Assert.True(hunger.EatSteak());
        Assert.Equal(20, hunger.Food);
        Assert.Equal(20f, hunger.Saturation);
        Assert.False(hunger.CanEat);
        Assert.False(hunger.EatSteak());
        Assert.False(hunger.EatCake());

        // Zero food, or NaN or infinite saturation, refuses the meal, but a negative saturation
        // still feeds. Food goes 5 + 4 + 2 from the cake to 11, and saturation ends at 5.4, so the
        // -3 took none away. Sprinting needs more than food 5.
        var thin = HungerState.Load("5|5|0|0");
        Assert.False(thin.CanSprint);
        Assert.False(thin.Eat(0, 1f));
        Assert.False(thin.Eat(4, float.NaN));
        Assert.False(thin.Eat(4, float.PositiveInfinity));
        Assert.True(thin.Eat(4, -3f));
        Assert.True(thin.EatCake());
        Assert.Equal("11|5.4|0|0", thin.Save());
        Assert.True(thin.CanSprint);

        // Loading clamps each field to the ranges the runtime keeps; any malformed field gives the defaults.
        Assert.Equal("13|2.1|0.3|7", HungerState.Load("13|2.1|0.3|7").Save());
        // Saturation also stays at or below food, so 30 becomes 20 here, and below, the 2 becomes
        // 0 beside food 0.
        Assert.Equal("20|20|40|79", HungerState.Load("25|30|50|200").Save());
        Assert.Equal("0|0|0|0", HungerState.Load("-3|2|-1|-5").Save());
        foreach (string bad in new[] { "7|x|0|0", "7|1|0", "7|NaN|0|0", "7|1|Infinity|0", "7.5|1|0|0", null })
            Assert.Equal("20|5|0|0", HungerState.Load(bad).Save());
    }

    static float Ticks(HungerState hunger, int count, float health, bool spend = true)
    {
        float last = 0f;
        for (int i = 0; i < count; i++) { last = hunger.Tick(health, spend); if (i < count - 1) Assert.Equal(0f, last); }
        return last;
    }

    [Fact]
    public void TicksSpendExhaustionThenHealOrStarveOnTheirTimers()
    {
        var hunger = HungerState.Load("20|1|0|0");
        // NaN and negative exhaustion are ignored, and exactly 4 is not yet spent. The next 4.5
        // takes 4 from saturation 1. The 4.5 after that takes one food, since saturation is 0.
        // Each time 0.5 is left over.
        hunger.Exhaust(float.NaN); hunger.Exhaust(-1f); hunger.Exhaust(4f);
        hunger.Tick(20f);
        Assert.Equal("20|1|4|0", hunger.Save());
        hunger.Exhaust(0.5f); hunger.Tick(20f);
        hunger.Exhaust(4f); hunger.Tick(20f);
        Assert.Equal("19|0|0.5|0", hunger.Save());
        hunger.Exhaust(100f);
        Assert.Equal(40f, hunger.Exhaustion);

        // Full food with saturation heals every 10 ticks, spending up to 6 saturation as exhaustion.
        var saturated = HungerState.Load("20|3|0|0");
        // Saturation 3 is under the cap of 6, so all 3 becomes exhaustion and the heal is 0.5,
        // half the unit that food 18 gives.
        Assert.Equal(0.5f, Ticks(saturated, 10, 10f));
        Assert.Equal(3f, saturated.Exhaustion);

        // Food 18 heals one unit every 80 ticks for 6 exhaustion; a full-health tick restarts the timer.
        var fed = HungerState.Load("18|0|0|0");
        Ticks(fed, 50, 10f);
        fed.Tick(20f);
        // At 19.5 health the heal shrinks to the missing 0.5 but still costs the full 6.
        Assert.Equal(0.5f, Ticks(fed, 80, 19.5f));
        Assert.Equal(6f, fed.Exhaustion);
        Assert.Equal(1f, Ticks(HungerState.Load("18|0|0|75"), 5, 10f));
        var free = HungerState.Load("18|0|0|0");
        Assert.Equal(1f, Ticks(free, 80, 10f, false));
        Assert.Equal(0f, free.Exhaustion);

        // Starvation hurts every 80 ticks and never below one unit; without spending food it never hurts.
        var empty = HungerState.Load("0|0|0|0");
        Assert.Equal(-1f, Ticks(empty, 80, 10f));
        Assert.Equal(-0.5f, Ticks(empty, 80, 1.5f));
        Assert.Equal(0f, Ticks(empty, 80, 1f));
        Assert.Equal(0f, Ticks(HungerState.Load("0|0|0|0"), 200, 10f, false));
    }

    [Fact]
    public void HeartsRoundUpAndBlinkAfterDamage()
    {
        // 13 of 30 is 8.67 of 20 units, rounded up to 9. 0.1 of 100 still shows 1, excess stops at
        // 20, and NaN health or a zero max shows 0.
        Assert.Equal(9, HungerState.HeartUnits(13f, 30f));
        Assert.Equal(1, HungerState.HeartUnits(0.1f, 100f));
        Assert.Equal(20, HungerState.HeartUnits(150f, 100f));
        Assert.Equal(0, HungerState.HeartUnits(float.NaN, 100f));
        Assert.Equal(0, HungerState.HeartUnits(50f, 0f));

        var vitals = new HudVitals();
        vitals.Advance(0.05f, 20, 20, 5f);
        vitals.Advance(0.05f, 14, 20, 5f);
        Assert.Equal(20, vitals.DisplayHealth);
        Assert.False(vitals.Blink);
        // The drop to 14 shows no blink within 0.05 s but does by 0.2 s, while the shown health
        // stays at 20.
        vitals.Advance(0.15f, 14, 20, 5f);
        Assert.True(vitals.Blink);
        // Healing during the blink shortens it; the shown health catches up after a second unchanged.
        vitals.Advance(0.05f, 16, 20, 5f);
        vitals.Advance(0.55f, 16, 20, 5f);
        Assert.False(vitals.Blink);
        Assert.Equal(20, vitals.DisplayHealth);
        // The heal to 16 came 0.6 s earlier. 0.5 s more passes a second unchanged, so the display
        // falls to 16.
        vitals.Advance(0.5f, 16, 20, 5f);
        Assert.Equal(16, vitals.DisplayHealth);
    }

    [Fact]
    public void EatingTakesOneAndAHalfSecondsHeldWithCappedSteps()
    {
        var clock = new EatingClock();
        Assert.False(clock.Advance(1f, true, true));
        Assert.Equal(0.25f, clock.Elapsed);
        for (int i = 0; i < 5; i++) Assert.False(clock.Advance(0.25f, true, true));
        // A 1 s step counts as 0.25. Six steps make 1.5 s; the seventh reaches 1.75, past the 1.6
        // s portion, and keeps the extra 0.15.
        Assert.True(clock.Advance(0.25f, true, true));
        Assert.Equal(0.15f, clock.Elapsed, 4);
        clock.Advance(-1f, true, true);
        Assert.Equal(0.15f, clock.Elapsed, 4);
        // Clearing either flag returns false and resets the clock to 0.
        Assert.False(clock.Advance(0.1f, true, false));
        Assert.Equal(0f, clock.Elapsed);
        clock.Advance(0.1f, true, true);
        Assert.False(clock.Advance(0.1f, false, true));
        Assert.Equal(0f, clock.Elapsed);
    }
}
