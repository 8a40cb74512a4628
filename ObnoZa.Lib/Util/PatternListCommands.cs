namespace ObnoZa.Lib.Util;

/// <summary>A built-in LED pattern: its English name (the id the app looks patterns up by) and steps.</summary>
public sealed class PatternListItem(string name, List<PatternLine> patternLines)
{
    public string Name { get; } = name;
    public List<PatternLine> PatternLines { get; } = patternLines;
}

/// <summary>
/// The 24 built-in LED patterns, in display order: Default, Police 1, Police 2, then Flashes, Pulses
/// and Running for each of red, green, blue, yellow, cyan, magenta and white. Speed and Delay are in
/// steps of 10 ms.
/// </summary>
public static class PatternListCommands
{
    private const string Off = "000000";

    private static readonly (string Name, string Hex)[] Colors =
    [
        ("Red", "ff0000"), ("Green", "00ff00"), ("Blue", "0000ff"), ("Yellow", "ffff00"),
        ("Cyan", "00ffff"), ("Magenta", "ff00ff"), ("White", "ffffff"),
    ];

    public static IReadOnlyDictionary<int, PatternListItem> PatternList { get; } =
        Build().Select((item, index) => (item, index)).ToDictionary(x => x.index, x => x.item);

    public static PatternListItem? PatternListByName(string englishName) =>
        PatternList.Values.FirstOrDefault(p => p.Name == englishName);

    private static IEnumerable<PatternListItem> Build()
    {
        yield return new("Default", [new(127, "ff0000", 20, 50), new(127, "00ff00", 20, 50), new(127, "0000ff", 20, 50)]);
        // Three LEDs red, then the other four blue.
        yield return new("Police 1", [new(7, "ff0000", 0, 25), new(120, "0000ff", 0, 25)]);
        yield return new("Police 2",
        [
            new(127, "ff0000", 0, 8), new(127, Off, 0, 8), new(127, "ff0000", 0, 8), new(127, Off, 0, 20),
            new(127, "0000ff", 0, 8), new(127, Off, 0, 8), new(127, "0000ff", 0, 8), new(127, Off, 0, 20),
        ]);
        foreach (var (name, hex) in Colors)
        {
            yield return new($"{name} Flashes", [new(127, hex, 0, 20), new(127, Off, 0, 20)]);
            yield return new($"{name} Pulses", [new(127, hex, 50, 10), new(127, Off, 50, 10)]);
            // One LED at a time, from the first to the seventh.
            yield return new($"{name} Running", Enumerable.Range(0, 7).Select(i => new PatternLine(1 << i, hex, 0, 10)).ToList());
        }
    }
}
