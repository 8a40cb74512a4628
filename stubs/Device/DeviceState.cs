// Stands in for the settings the ObnoZa device's firmware keeps in flash: identity, soft-AP token, shown picture,
// LEDs, display, status overlay and Wi-Fi, saved as state.json in the state folder. Networks is the
// radio environment the simulated Wi-Fi sees (edit it to change what a scan finds).
using System.Security.Cryptography;
using System.Text.Json;

namespace ObnoZa.Stubs.Device;

internal sealed record Network(string Ssid, string Auth, int Rssi, string Password);

internal sealed class DeviceState
{
    /// <summary>Upper-case hex: the app upper-cases a device id typed by hand.</summary>
    public string Id { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
    public string Name { get; set; } = "";
    public string Firmware { get; set; } = "3.2.0";
    public string Hardware { get; set; } = "V3";
    /// <summary>The token the soft-AP's HTTP API asks for; null for none.</summary>
    public string? HttpToken { get; set; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    public long Capacity { get; set; } = 8 * 1024 * 1024;
    public string? ShownPicture { get; set; }
    public int LedBits { get; set; } = 127;
    public string LedColor { get; set; } = "ffffff";
    public List<string> Pattern { get; set; } = [];
    public bool PatternPlaying { get; set; }
    public int PatternLoops { get; set; }
    public int Brightness { get; set; } = 80;
    public int StatusMessages { get; set; } = 1;
    public int TopToolbar { get; set; }
    public int ToolbarRssi { get; set; }
    public int BarOpacity { get; set; } = 60;
    /// <summary>Per toolbar item (0 Wi-Fi, 1 temperature, 2 clock): enabled, side.</summary>
    public int[][] ToolbarItems { get; set; } = [[1, 0], [1, 1], [1, 1]];
    public int WifiMode { get; set; }
    public string? WifiSsid { get; set; }
    public string? WifiPassword { get; set; }
    public List<Network> Networks { get; set; } =
    [
        new("ObnoZa-Lab", "WPA2", -47, "obnoza-lab"),
        new("Cafe Guest", "OPEN", -63, ""),
        new("Neighbour-5G", "WPA3", -78, "not-yours"),
    ];

    public static DeviceState Load(string path)
    {
        var state = File.Exists(path) ? JsonSerializer.Deserialize<DeviceState>(File.ReadAllText(path))! : new DeviceState();
        if (state.Name.Length == 0)
            state.Name = "ObnoZa-" + state.Id[^4..].ToUpperInvariant();
        return state;
    }

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Factory settings: only the identity, firmware, storage size and surroundings stay.</summary>
    public DeviceState FactoryReset() =>
        new() { Id = Id, Name = Name, Firmware = Firmware, Hardware = Hardware, HttpToken = HttpToken, Capacity = Capacity, Networks = Networks };
}
