using System.Text.Json;
using System.Text.Json.Serialization;
using DropFlip.Compatibility;

/// <summary>
/// A DropFlip Spatial v5 handoff as CalvaTo reads it. The property names are the ones DropFlip's
/// SpatialBridge writes, and so are the keys of each EventContracts element (Id, Name, Role,
/// Playback, ...).
/// </summary>
internal sealed class SpatialV5Profile
{
    public int PresetVersion { get; set; } = 1;
    public string CarModel { get; set; } = "";
    public string BankPath { get; set; } = "";
    public string[] BankPaths { get; set; } = Array.Empty<string>();
    public string CoordinateConversion { get; set; } = "";
    public int RearLeftDelayMs { get; set; } = 50;
    public int RearRightDelayMs { get; set; } = 50;
    public int UnderseatDelayMs { get; set; } = 100;
    /// <summary>
    /// Filled in place on load, so the keys stay case-insensitive after a round trip.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, SpatialV5Stem> Stems { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string DropFlipSchema { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public JsonElement Geometry { get; set; }
    public JsonElement[]? AutomaticAnchors { get; set; }
    public string[]? SharedEvents { get; set; }
    public JsonElement[] EventContracts { get; set; } = Array.Empty<JsonElement>();
    public Dictionary<string, Dictionary<string, string>> AudioParameterMappings { get; set; } = new();
    public EventRuntimeContract? RuntimeContract { get; set; }

    [JsonIgnore]
    public IEnumerable<RuntimeEvent> RuntimeEvents => RuntimeContract?.Events ?? [];

    /// <summary>
    /// BankPath first, then every listed dependency, each once, ignoring case. Blank entries are
    /// left out.
    /// </summary>
    public IEnumerable<string> AllBankPaths() =>
        new[] { BankPath }.Concat(BankPaths ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The contract whose Name, or Id, is the stem key. DropFlip keys its stems by event GUID.
    /// </summary>
    private JsonElement? Contract(string key)
    {
        foreach (var contract in EventContracts ?? Array.Empty<JsonElement>())
        {
            if (contract.ValueKind != JsonValueKind.Object) continue;
            foreach (var name in new[] { "Name", "Id" })
                if (contract.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
                    string.Equals(value.GetString(), key, StringComparison.OrdinalIgnoreCase))
                    return contract;
        }
        return null;
    }

    private string? ContractText(string key, string property) =>
        Contract(key) is { } contract && contract.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public bool IsMovableSpatialObject(string key) => ContractText(key, "Role") == "MovableSpatial";
    public bool AllowsExternalRuntime(string key) => ContractText(key, "Playback") == "ExternalSpatial";

    /// <summary>
    /// Every car-authored parameter conversion must parse as a curve, the same rule DropFlip's
    /// AudioMappings.Map applies, so playback never passes raw values through.
    /// </summary>
    public void ValidateAudioMappings()
    {
        foreach (var sound in AudioParameterMappings ?? new())
            foreach (var mapping in sound.Value ?? new())
                if (!AudioParameterCurve.TryParse(mapping.Value, out _))
                    throw new InvalidDataException("Unsupported " + sound.Key + " / " + mapping.Key +
                        " conversion. Keep this sound in Assetto playback.");
    }
}

/// <summary>
/// One Spatial object of the handoff. Position is normalised to -1..1 on each axis.
/// </summary>
internal sealed class SpatialV5Stem
{
    public string DisplayName { get; set; } = "";
    public string EventName { get; set; } = "";
    public string Role { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public int Level { get; set; } = 100;
    public float AdditionalGainDb { get; set; }
    public int Vertical { get; set; }
    public bool Muted { get; set; }
    public bool Solo { get; set; }
    public bool EqEnabled { get; set; }
    public float EqPreampDb { get; set; }
    public float[] EqBandsDb { get; set; } = new float[10];
}
