// Stand-in for the host: log, operation gate, machine configuration, variables, endpoints, alarms and
// the recipe editor shell. Each is plain and holds what it is given.
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using SDM.Machine.Configuration;
using SDM.Motion.Abstractions;
using SDM.UI.Foundation.Abstractions;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace SDM.Host;

public sealed record LogEntry(string Level, string Message);

public sealed class HostLog : ILogService
{
    private readonly ConcurrentQueue<LogEntry> _entries = new();

    public IReadOnlyList<LogEntry> Entries => _entries.ToArray();

    public void Info(string message) => _entries.Enqueue(new("INFO", message));
    public void Warn(string message) => _entries.Enqueue(new("WARN", message));
    public void Error(string message) => _entries.Enqueue(new("ERROR", message));
}

/// <summary>Refuses debug and maintenance commands outside debug mode.</summary>
public sealed class OperationGate(OperationMode mode) : IOperationGate
{
    public OperationMode Mode { get; set; } = mode;

    public OperationDecision CanExecute(OperationCommand command, CommandSource source) =>
        command is OperationCommand.ProcessDebug or OperationCommand.BuildMaintenance or OperationCommand.Purge
        && !Mode.HasFlag(OperationMode.Debug)
            ? new(false, $"{command}（来源 {source}）只允许在调试模式下执行，当前模式 {Mode}。")
            : new(true, null);

    public void EnsureCanExecute(OperationCommand command, CommandSource source)
    {
        var decision = CanExecute(command, source);
        if (!decision.Allowed) throw new InvalidOperationException(decision.Reason);
    }
}

public sealed class MachineConfiguration(JsonObject configuration) : IActiveMachineDefinition, IMachineDefinitionSnapshot
{
    public IMachineDefinitionSnapshot Capture() => new MachineConfiguration((JsonObject)configuration.DeepClone());

    /// <summary>Reads the section (defaults when absent) and validates its data annotations.</summary>
    public T ReadConfiguration<T>(params string[] path) where T : class, new()
    {
        JsonNode? node = configuration;
        foreach (var name in path) node = node?[name];
        var value = node?.Deserialize<T>() ?? new T();
        Validator.ValidateObject(value, new ValidationContext(value), validateAllProperties: true);
        return value;
    }
}

public sealed class VariableService : IVariableService
{
    private readonly ConcurrentDictionary<string, (Guid Id, object? Value)> _variables = new(StringComparer.OrdinalIgnoreCase);

    public VariableService(IEnumerable<VariableSeed> seeds)
    {
        foreach (var seed in seeds) _variables[seed.Path] = (seed.Id, seed.Value);
    }

    public VariableValue? Get(string path) =>
        _variables.TryGetValue(path, out var variable) ? new VariableValue(variable.Value, VarQuality.Good) : null;

    public VariableDefinition? GetById(Guid id) =>
        _variables.Where(pair => pair.Value.Id == id).Select(pair => new VariableDefinition(id, pair.Key)).FirstOrDefault();

    /// <summary>Only defined variables are written; an equal value is NoChange.</summary>
    public VariableWriteResult Set(string path, object? value, WriteOrigin origin)
    {
        if (!_variables.TryGetValue(path, out var variable)) return new(WriteVerdict.Rejected);
        if (Equals(variable.Value, value)) return new(WriteVerdict.NoChange);
        _variables[path] = (variable.Id, value);
        return new(WriteVerdict.Applied);
    }
}

public sealed class OutputPort : IDigitalOutput, IAnalogOutput
{
    public double Value { get; private set; }

    public bool Set(bool value) => Set(value ? 1d : 0d);

    public bool Set(double value)
    {
        Value = value;
        return true;
    }
}

public sealed class EndpointDirectory(IReadOnlyList<EndpointEntry> entries) : IEndpointDirectory
{
    private readonly Dictionary<string, OutputPort> _ports =
        entries.ToDictionary(entry => entry.Key, _ => new OutputPort(), StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<EndpointEntry> Entries => entries;

    public IDigitalOutput Do(string key) => Port(key, EndpointKind.DigitalOutput);

    public IAnalogOutput Ao(string key) => Port(key, EndpointKind.AnalogOutput);

    public OutputPort Port(string key, EndpointKind kind) =>
        entries.Any(entry => entry.Kind == kind && string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
            ? _ports[key]
            : throw new KeyNotFoundException($"没有 {kind} 端点 {key}。");
}

public sealed class AlarmSystem : IAlarmSystem
{
    private readonly ConcurrentQueue<AlarmRaiseRequest> _raised = new();

    public IReadOnlyList<AlarmRaiseRequest> Raised => _raised.ToArray();

    public void Raise(AlarmRaiseRequest request) => _raised.Enqueue(request);
}

/// <summary>The host's shared recipe editor: a plain WPF element that the host fills.</summary>
public sealed class RecipeEditorShellFactory : IRecipeEditorShellFactory
{
    public FrameworkElement CreateEditor() => new System.Windows.Controls.ContentControl();
}
