using System.Text.Json.Serialization;

namespace Eldalia.Core.Models.Aegis;

// The on-disk envelope (S2 §7.2). Maubourgne writes the same envelope
// itself (S4 §5.4) — one shape for Aegis and Eldalia.
public sealed class AegisVaultFile
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("header")] public AegisHeader Header { get; set; } = new();
    [JsonPropertyName("db")] public string Db { get; set; } = string.Empty;
}

public sealed class AegisHeader
{
    [JsonPropertyName("slots")] public List<AegisSlot>? Slots { get; set; }
    [JsonPropertyName("params")] public AegisParams? Params { get; set; }
}
