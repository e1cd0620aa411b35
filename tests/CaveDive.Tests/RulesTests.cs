/*
 * Pins the rule helpers that need no files, network or real clock. It covers Score's target and
 * star counts, the order and timing of HouseAds, and the steps of Coach and its Changed event. It
 * also covers picking treasures, wreck hulls, and reading the update file and comparing versions.
 * Times and elapsed seconds are passed in as plain values, so every case is fixed by its inputs.
 */
using System.Windows;
using CaveDive.Ads;

namespace CaveDive.Tests;

public class ScoreTests
{
    [Fact]
    public void TargetRoundsUpToFiveSeconds()
    {
        // (100/50 + 100/50) * 2 + 6 = 14, up to 15
        Assert.Equal(15, Score.Target(100, 50, 1));
        // Whatever the sum comes to, the target always lands on a multiple of five.
        Assert.Equal(0, Score.Target(0, 50, 1) % 5);
    }

    [Fact]
    public void StarsForFinishingKeepingAThirdAndBeatingTheTarget()
    {
        // An unfinished dive earns nothing, even with full air and a time far under the target.
        // Finishing earns one star, and keeping ThirdOfAir earns a second. With 50 air kept and a
        // time of 100 against a target of 100, all three are given.
        Assert.Equal(0, Score.Stars(false, 100, 1, 100));
        Assert.Equal(1, Score.Stars(true, 10, 200, 100));
        Assert.Equal(2, Score.Stars(true, Score.ThirdOfAir, 200, 100));
        Assert.Equal(3, Score.Stars(true, 50, 100, 100));
    }
}

public class HouseAdTests
{
    static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0);

    [Fact]
    public void NextWrapsAroundAndStartsAtTheFirst()
    {
        // The value -1 stands for nothing shown yet, so Next starts at index 0. The last index
        // wraps back to 0, and any other index moves on by one, as 2 does to 3.
        Assert.Equal(0, HouseAds.Next(-1));
        Assert.Equal(0, HouseAds.Next(HouseAds.All.Length - 1));
        Assert.Equal(3, HouseAds.Next(2));
    }

    [Fact]
    public void MayShowOnlyOnAQuietSign()
    {
        // A show is allowed only when the second flag is true and the other three are false.
        // Setting the first, third or fourth flag forbids it, and so does clearing the second.
        Assert.True(HouseAds.MayShow(false, true, false, false));
        Assert.False(HouseAds.MayShow(true, true, false, false));
        Assert.False(HouseAds.MayShow(false, false, false, false));
        Assert.False(HouseAds.MayShow(false, true, true, false));
        Assert.False(HouseAds.MayShow(false, true, false, true));
    }

    [Fact]
    public void CommercialWaitsForTheCardAndItsTurn()
    {
        var old = Now.AddHours(-1);
        // Either earlier time being five seconds ago blocks a commercial, while an hour-old pair
        // with no stored time allows one. A stored time three minutes ahead blocks it until that
        // time is reached, and one a minute past allows it.
        Assert.False(HouseAds.CommercialDue(Now, Now.AddSeconds(-5), old, null));
        Assert.False(HouseAds.CommercialDue(Now, old, Now.AddSeconds(-5), null));
        Assert.True(HouseAds.CommercialDue(Now, old, old, null));
        Assert.False(HouseAds.CommercialDue(Now, old, old, Now.AddMinutes(3)));
        Assert.True(HouseAds.CommercialDue(Now, old, old, Now.AddMinutes(-1)));
        // a stored time further off than any gap is stale (the clock moved back)
        Assert.True(HouseAds.CommercialDue(Now, old, old, Now.AddHours(2)));
    }

    [Fact]
    public void NextCommercialComesSoonerAfterOneWatched()
    {
        // The flag picks the gap added to now: true adds CommercialGap and false adds ClosedGap.
        Assert.Equal(Now + HouseAds.CommercialGap, HouseAds.NextCommercial(Now, true));
        Assert.Equal(Now + HouseAds.ClosedGap, HouseAds.NextCommercial(Now, false));
    }
}

public class CoachTests
{
    [Fact]
    public void StepsThroughTheLessonAndRaisesChangedOncePerStep()
    {
        // One second with the second flag set keeps Swim, and 0.6 s more moves the coach to
        // Faster. The changes counted are into Faster, into Air, the step after AirFor, and done
        // after GoalFor; Skip raises none once the lesson is done.
        var coach = new Coach();
        int changes = 0;
        coach.Changed += () => changes++;
        coach.Update(1.0, true, false);
        Assert.Equal(Coach.Steps.Swim, coach.Step);
        coach.Update(0.6, true, false);
        Assert.Equal(Coach.Steps.Faster, coach.Step);
        coach.Update(0.5, true, true);
        Assert.Equal(Coach.Steps.Air, coach.Step);
        coach.Update(Coach.AirFor, false, false);
        coach.Update(Coach.GoalFor, false, false);
        Assert.True(coach.IsDone);
        coach.Skip();
        Assert.Equal(4, changes);
    }

    [Fact]
    public void AnIdlePlayerIsMovedOnAfterTheGiveUpTime()
    {
        var coach = new Coach();
        // Spending SwimGivesUp seconds without input still moves Swim on, and FasterGivesUp moves
        // Faster on even while the player swims.
        coach.Update(Coach.SwimGivesUp, false, false);
        Assert.Equal(Coach.Steps.Faster, coach.Step);
        coach.Update(Coach.FasterGivesUp, true, false);
        Assert.Equal(Coach.Steps.Air, coach.Step);
    }
}

public class TreasureAndWreckTests
{
    [Fact]
    public void PickNeverRepeatsTheLastTreasure()
    {
        // Two hundred draws make a chance repeat unlikely to slip past, so Pick must leave out the
        // treasure it is given.
        for (int i = 0; i < 200; i++) Assert.NotEqual(Treasure.Lamp, Treasures.Pick(Treasure.Lamp));
        Assert.Equal("the lamp", Treasures.Of(Treasure.Lamp).Name);
        // A value outside the enum falls back to the ammonite's text.
        Assert.Equal("The ammonite is up!", Treasures.Of((Treasure)99).Up);
    }

    [Fact]
    public void AWreckHoldsItsFindsInsideItsHull()
    {
        var wreck = Wrecks.Build(new Point(500, 500), 400, 100, 300, new Random(4));
        Assert.Equal(3, wreck.Finds.Length);
        Assert.All(wreck.Finds, f => Assert.True(wreck.InHull(f)));
        // A point 400 straight above the centre lies outside the hull.
        Assert.False(wreck.InHull(new Point(500, 500 - 400)));
    }
}

public class UpdateFileTests
{
    [Fact]
    public void ReadsTheVersionAndAcceptsOnlyTheSitesPage()
    {
        // A page on any other host is replaced by DownloadUrl, and a leading "v" is accepted in
        // the version, so "v2.3" reads as 2.3.0.
        var (version, page) = UpdateCheck.Read("""{"version":"v2.3","page":"https://evil.example/cavedive/"}""");
        Assert.Equal(new Version(2, 3, 0), version);
        Assert.Equal(UpdateCheck.DownloadUrl, page);
        // A page below DownloadUrl is kept exactly as given.
        var own = UpdateCheck.DownloadUrl + "v2/";
        Assert.Equal(own, UpdateCheck.Read($$"""{"version":"2.4.1","page":"{{own}}"}""").Page);
        // A version that is not a string, or a root that is not an object, throws FormatException.
        Assert.Throws<FormatException>(() => UpdateCheck.Read("""{"version":7}"""));
        Assert.Throws<FormatException>(() => UpdateCheck.Read("[]"));
    }

    [Fact]
    public void NewerComparesMajorMinorAndBuildOnly()
    {
        Assert.True(UpdateCheck.IsNewer(new Version(1, 2, 1), new Version(1, 2, 0, 9)));
        Assert.False(UpdateCheck.IsNewer(new Version(1, 2, 0, 9), new Version(1, 2, 0, 1)));
        Assert.False(UpdateCheck.IsNewer(new Version(1, 2), new Version(1, 2, 0)));
    }
}
