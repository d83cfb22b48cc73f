/*
 * Maps the vault file's JSON for System.Text.Json: a version number, a header with key slots and
 * nonce/tag parameters, and the db payload as a string. Each property is bound to a fixed JSON
 * name, so renaming a C# property leaves the file format unchanged.
 */
using System.Text.Json.Serialization;

namespace Eldalia.Core.Models.Aegis;

// The on-disk envelope. Maubourgne writes the same envelope
// itself — one shape for Aegis and Eldalia.
public sealed class AegisVaultFile
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("header")] public AegisHeader Header { get; set; } = new();
    [JsonPropertyName("db")] public string Db { get; set; } = string.Empty;
}

public sealed class AegisHeader
{
    /// <summary>
    /// Slots and Params are nullable, so a header read without them stays null rather than becoming
    /// empty.
    /// </summary>
    [JsonPropertyName("slots")] public List<AegisSlot>? Slots { get; set; }
    [JsonPropertyName("params")] public AegisParams? Params { get; set; }
}

public sealed class AegisSlot
{
    [JsonPropertyName("type")] public int Type { get; set; }
    [JsonPropertyName("uuid")] public string Uuid { get; set; } = string.Empty;
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("key_params")] public AegisParams KeyParams { get; set; } = new();
    [JsonPropertyName("n")] public int N { get; set; }
    [JsonPropertyName("r")] public int R { get; set; }
    [JsonPropertyName("p")] public int P { get; set; }
    [JsonPropertyName("salt")] public string Salt { get; set; } = string.Empty;
    [JsonPropertyName("repaired")] public bool Repaired { get; set; }
}

public sealed class AegisParams
{
    [JsonPropertyName("nonce")] public string Nonce { get; set; } = string.Empty;
    [JsonPropertyName("tag")] public string Tag { get; set; } = string.Empty;
}
