/*
 * Tests ReefWorld and its creatures directly, without running the player. They cover building a
 * reef from a seed, fish moving and fleeing, a diver choosing and watching sights, and the
 * turtle's timed crossing. The "Args" collection keeps them from running alongside AppTests, which
 * also sets the static App.Args that the turtle's "--turtle" switch is read from.
 */
namespace Reef.Tests;

[Collection("Args")]
public class WorldTests
{
    /// <summary>
    /// The reef spans the given width centred on zero, so a width of 10 puts Left at -5.
    /// </summary>
    static ReefWorld Build(int seed, float width = 10f) => new ReefWorld(width, seed, new GameObject("Test").transform);

    [Fact]
    public void OneSeedBuildsOneReefWithSightsFishSchoolsAndTheTurtle()
    {
        var a = Build(7);
        var b = Build(7);
        Assert.NotEmpty(a.Sights);
        Assert.Equal(a.Sights.Select(s => (s.At, s.Kind)), b.Sights.Select(s => (s.At, s.Kind)));
        Assert.NotEqual(a.Sights.Select(s => s.At), Build(8).Sights.Select(s => s.At));
        Assert.True(TestData.Named(a.Root, "Fish").Count >= 4);
        Assert.Single(TestData.Named(a.Root, "Turtle"));
        Assert.Null(a.Turtle.At);
        Assert.Equal(-5f, a.Left);
        // For the same seed and width, a reef built with SaverHeight has more children than one
        // built with the default height.
        Assert.True(Build(7, 10f).Root.childCount < new ReefWorld(10f, 7, new GameObject().transform, ReefWorld.SaverHeight).Root.childCount);
    }

    [Fact]
    public void StepMovesTheFishAndKeepsThemBetweenFloorAndTop()
    {
        var reef = Build(3);
        var fish = TestData.Named(reef.Root, "Fish");
        var before = fish.Select(f => f.localPosition).ToList();
        // Six hundred steps of 1/30 s make twenty simulated seconds, and the empty array means
        // that no divers are present.
        for (int i = 0; i < 600; i++) reef.Step(1 / 30f, i / 30f, []);
        Assert.NotEqual(before, fish.Select(f => f.localPosition).ToList());
        foreach (var f in fish)
        {
            var p = f.localPosition;
            // Each fish must stay at least 0.2 above the floor beneath it and at most 0.1 above
            // Top, within a small tolerance.
            Assert.InRange(p.y, reef.FloorAt(p.x, p.z) + 0.2f - 1e-4f, reef.Top + 0.1f + 1e-4f);
        }
    }

    [Fact]
    public void AFishBoltsFromAClosedDiver()
    {
        var reef = Build(5);
        var rng = new System.Random(1);
        var home = new Vector3(0, reef.FloorAt(0) + 0.5f, 0.5f);
        var calm = new Fish(reef, FishKind.Reef(0, 0.2f), home, rng);
        var scared = new Fish(reef, FishKind.Reef(0, 0.2f), home, new System.Random(1));
        var shown = TestData.Named(reef.Root, "Fish");
        // Each new Fish adds a child named "Fish" to the reef, so the two made here are the last
        // two.
        Transform calmT = shown[^2], scaredT = shown[^1];
        var diver = home + new Vector3(-0.3f, 0, 0);
        for (int i = 0; i < 15; i++)
        {
            calm.Step(1 / 30f, [], rng);
            scared.Step(1 / 30f, [diver], new System.Random(2));
        }
        // The scared fish ends more than 0.05 further right, away from the diver, and stays more
        // than 0.3 from it.
        Assert.True(scaredT.localPosition.x - home.x > calmT.localPosition.x - home.x + 0.05f);
        Assert.True((scaredT.localPosition - diver).magnitude > 0.3f);
    }

    [Fact]
    public void ADiverWatchesTheSightItSwamToOnItsOwn()
    {
        // With this rng the diver picks a sight, swims there and makes no sign on arrival.
        var reef = Build(7, 16f);
        var rng = new System.Random(1);
        var diver = new DiverBrain(reef, new Bubbles(reef, rng), new DiverLook(), rng, new Vector3(0, reef.FloorAt(0) + 0.5f, 0.3f));
        var head = TestData.Named(TestData.Named(diver.Body.Root, "Body")[0], "Head")[0];
        float turned = 0;
        for (int i = 0; i < 30 * 20; i++)
        {
            diver.Step(1 / 30f, i / 30f, null);
            Assert.NotEqual(Diver3D.Signal.Look, diver.Signing);
            var ahead = head.localRotation * Vector3.right;
            // Atan2(-z, x) gives the angle of the head's forward in the x–z plane, positive when
            // it points toward negative z, and turned keeps the largest angle seen.
            turned = Mathf.Max(turned, Mathf.Atan2(-ahead.z, ahead.x) * Mathf.Rad2Deg);
        }
        // Only a diver watching a sight turns its head toward it.
        Assert.True(turned > 10, $"head turned {turned}");
    }

    [Fact]
    public void TheTurtleWaitsThenCrossesAndIsSeenOnlyWhileCrossing()
    {
        var reef = Build(9);
        var turtle = TestData.Named(reef.Root, "Turtle")[0];
        // A first step of five seconds is too soon for the crossing. A further 30-second step
        // starts it and shows the turtle.
        reef.Turtle.Step(5f, 0);
        Assert.Null(reef.Turtle.At);
        Assert.False(turtle.gameObject.activeSelf);
        reef.Turtle.Step(30f, 5);
        Assert.NotNull(reef.Turtle.At);
        Assert.True(turtle.gameObject.activeSelf);
        var from = reef.Turtle.At.Value.x;
        reef.Turtle.Step(1f, 6);
        // One more second moves it 0.42 along Direction.
        Assert.Equal(reef.Turtle.Direction * 0.42f, reef.Turtle.At.Value.x - from, 3);
        // Up to a hundred more one-second steps let the crossing finish, after which At is null
        // and the turtle is hidden again.
        for (int i = 0; i < 100 && reef.Turtle.At != null; i++) reef.Turtle.Step(1f, 7 + i);
        Assert.Null(reef.Turtle.At);
        Assert.False(turtle.gameObject.activeSelf);
    }

    [Fact]
    public void TheTurtleSwitchShortensTheWait()
    {
        var reef = Build(9);
        App.Args = ["--turtle"];
        try
        {
            // With the switch, half a second is not enough, but 1.1 s in total starts the
            // crossing.
            reef.Turtle.Step(0.5f, 0);
            Assert.Null(reef.Turtle.At);
            reef.Turtle.Step(0.6f, 1);
            Assert.NotNull(reef.Turtle.At);
        }
        finally { App.Args = []; }
    }
}
