// Stand-in for the host: the machine definition the host builds its device tree and services from.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using SDM.Process.Models;

namespace SDM.Host;

public sealed class MachineDefinition
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() },
    };

    public string EquipmentId { get; set; } = string.Empty;
    public OperationMode Mode { get; set; } = OperationMode.Production;
    public List<PartDefinition> Parts { get; set; } = [];

    /// <summary>Configuration sections by path, e.g. Process → VacPlasma → option values.</summary>
    public JsonObject Configuration { get; set; } = [];

    public SafeShutdownCfg SafeShutdown { get; set; } = new();
    public List<EndpointEntry> Endpoints { get; set; } = [];
    public List<VariableSeed> Variables { get; set; } = [];
    public SimulationSettings Simulation { get; set; } = new();

    public static MachineDefinition Load(string path) =>
        JsonSerializer.Deserialize<MachineDefinition>(File.ReadAllText(path), JsonOptions)
        ?? throw new InvalidDataException($"机台定义 {path} 为空。");
}

/// <summary>One part: its type name, tree path, display name and parameter values.</summary>
public sealed class PartDefinition
{
    public string Type { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public Dictionary<string, string> Params { get; set; } = [];
}

public sealed record VariableSeed(Guid Id, string Path, double Value);

public sealed class SimulationSettings
{
    /// <summary>How many simulated seconds pass in one real second.</summary>
    public double TimeScale { get; set; } = 1;

    /// <summary>Pressure rise of an isolated chamber.</summary>
    public double LeakRatePaPerMin { get; set; } = 0.5;

    /// <summary>A leak check passes below this rise rate.</summary>
    public double LeakLimitPaPerMin { get; set; } = 2;
}
