/*
 * Covers the reef's own helpers: the Json reader and writer, ReefSettings loading with its
 * clamping and saving, and the Part mesh builder. Json returns an object as an ordered list of
 * key/value pairs rather than a dictionary, which keeps key order and duplicate keys.
 * ReefSettings.Save writes back the keys it does not handle with their order and values kept.
 */
namespace Reef.Tests;

public class JsonTests
{
    [Fact]
    public void ParsesAndWritesBackObjectsWithTheirKeyOrderAndDuplicates()
    {
        var text = """{ "b": 1.5, "a": [true, null, "x\"y"], "b": {}, "c": -2e3 }""";
        // Every number parses as a double, so 1.5 stays 1.5 and -2e3 becomes -2000.0.
        var root = Assert.IsType<List<KeyValuePair<string, object>>>(Json.Parse(text));
        Assert.Equal(["b", "a", "b", "c"], root.Select(kv => kv.Key));
        Assert.Equal(1.5, root[0].Value);
        Assert.Equal(-2000.0, root[3].Value);
        Assert.Equal([true, null, "x\"y"], (List<object>)root[1].Value);
        // A write followed by a parse must keep the key order and the escaped quote.
        var again = (List<KeyValuePair<string, object>>)Json.Parse(Json.Write(root));
        Assert.Equal(root.Select(kv => kv.Key), again.Select(kv => kv.Key));
        Assert.Equal("x\"y", ((List<object>)again[1].Value)[2]);
        // The writer indents with two spaces on new lines and writes the int value as 3.
        Assert.Equal("{\n  \"n\": 3\n}", Json.Write(new List<KeyValuePair<string, object>> { new("n", 3) }));
    }
}

[Collection("Settings")]
public class ReefSettingsTests
{
    static string FilePath => Path.Combine(ReefSettings.Folder, "settings.json");

    static ReefSettings LoadFrom(string json)
    {
        Directory.CreateDirectory(ReefSettings.Folder);
        File.WriteAllText(FilePath, json);
        return ReefSettings.Load();
    }

    [Fact]
    public void LoadClampsAndIgnoresBadValues()
    {
        // An opacity of 20 is raised to 30, the unknown surface "Lava" gives "Ocean", and a height
        // that is not a number gives 150. A seed of 0 gives 7 and Muted makes Volume 0. BreathIn 5
        // alone gives Breath(5, 0, 6, 0), and a SoundLevel of 150 is capped at a Volume of 1.
        var s = LoadFrom("""{"ReefOpacity": 20, "ReefSurface": "Lava", "ReefGuideAt": "Center", "ReefHeight": "tall", "Muted": true, "CaveSeed": 0, "BreathIn": 5}""");
        Assert.Equal(30, s.Opacity);
        Assert.Equal("Ocean", s.Surface);
        Assert.Equal("Center", s.GuideAt);
        Assert.Equal(150, s.Height);
        Assert.Equal(7, s.Seed);
        Assert.Equal(0f, s.Volume);
        Assert.Equal(new Breath(5, 0, 6, 0), s.Pattern);
        Assert.Equal(1f, LoadFrom("""{"SoundLevel": 150}""").Volume);
    }

    [Fact]
    public void ABrokenFileGivesTheDefaults()
    {
        // Truncated JSON throws away even the readable height of 200, and an array root gives the
        // default opacity of 85.
        var s = LoadFrom("""{"ReefHeight": 200, "ReefEdge": """);
        Assert.Equal(150, s.Height);
        Assert.Equal("Bottom", s.Edge);
        Assert.Equal(85, LoadFrom("[1, 2]").Opacity);
    }

    [Fact]
    public void SaveKeepsTheKeysItDoesNotOwn()
    {
        // After Save the first three keys keep their order and "Dock" keeps its value, while the
        // changed height and breath pattern read back.
        var s = LoadFrom("""{"Dock": "Left", "ReefHeight": 120, "CaveSeed": 42}""");
        Assert.Equal(42, s.Seed);
        s.Height = 180;
        s.Pattern = new Breath(3, 1, 5, 2);
        s.Save();
        var root = (List<KeyValuePair<string, object>>)Json.Parse(File.ReadAllText(FilePath));
        Assert.Equal(["Dock", "ReefHeight", "CaveSeed"], root.Take(3).Select(kv => kv.Key));
        Assert.Equal("Left", root[0].Value);
        var back = ReefSettings.Load();
        Assert.Equal(180, back.Height);
        Assert.Equal(new Breath(3, 1, 5, 2), back.Pattern);
    }
}

public class PartTests
{
    [Fact]
    public void AddUnderAMatrixMovesTheVerticesAndShiftsTheIndices()
    {
        // Every vertex lies 0.1 from the x axis, the line the rod runs along, and each normal
        // pairs with one vertex.
        var rod = Part.Rod(Vector3.zero, new Vector3(1, 0, 0), 0.1f, Color.white, 4, false);
        Assert.Equal(rod.V.Count, rod.N.Count);
        Assert.Equal(0, rod.T.Count % 3);
        Assert.All(rod.V, v => Assert.Equal(0.1f, new Vector2(v.y, v.z).magnitude, 4));
        // Add with a matrix transforms the copy's vertices and offsets its indices by the number
        // of vertices already present, so the second copy's first index is rod.T[0] + n.
        var whole = new Part().Add(rod).Add(rod, Matrix4x4.TRS(new Vector3(0, 2, 0), Quaternion.Euler(0, 0, 90), Vector3.one * 2));
        int n = rod.V.Count;
        Assert.Equal(2 * n, whole.V.Count);
        Assert.Equal(rod.T[0] + n, whole.T[rod.T.Count]);
        var moved = whole.V.Skip(n).ToList();
        // turned a quarter about z, doubled and lifted: the rod now runs from y 2 to y 4
        Assert.All(moved, v => Assert.InRange(v.y, 2f - 1e-4f, 4f + 1e-4f));
        Assert.Contains(moved, v => Mathf.Abs(v.y - 4f) < 1e-4f);
        // ToMesh carries the triangle indices over unchanged.
        var mesh = whole.ToMesh("rod");
        Assert.Equal(whole.T, mesh.triangles);
    }

    [Fact]
    public void EllipsoidReachesItsRadiiWithUnitNormals()
    {
        // With radii (2, 1, 0.5), the extreme x reaches 2 and y reaches 1 and -1 to three
        // decimals, and every normal has unit length.
        var e = Part.Ellipsoid(new Vector3(2, 1, 0.5f), Color.white, Color.black, 12, 8);
        Assert.Equal(2f, e.V.Max(v => v.x), 3);
        Assert.Equal(1f, e.V.Max(v => v.y), 3);
        Assert.Equal(-1f, e.V.Min(v => v.y), 3);
        Assert.All(e.N, n => Assert.Equal(1f, n.magnitude, 3));
    }
}
