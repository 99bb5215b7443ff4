// Stand-in for the host's SDK (SDM.Process): process driver and engine contracts, step and end results,
// recipe values, safe-shutdown configuration and the process version model.
using System.Globalization;
using SDM.Equipment.Capabilities;
using SDM.Variable.Models;

namespace SDM.Process.Models
{
    public readonly record struct RecipeFieldKey(string Value);

    public static class RecipeFieldKeys
    {
        public static RecipeFieldKey Step { get; } = new("step");
        public static RecipeFieldKey Name { get; } = new("name");
        public static RecipeFieldKey Enabled { get; } = new("enabled");
        public static RecipeFieldKey Remarks { get; } = new("remarks");
    }

    public sealed record StepParam(string Value);

    public sealed class RecipeStep(IReadOnlyDictionary<RecipeFieldKey, StepParam> stepParams)
    {
        public IReadOnlyDictionary<RecipeFieldKey, StepParam> StepParams => stepParams;
    }

    /// <summary>Typed reads of a step's values; numbers use the invariant culture.</summary>
    public static class RecipeStepValues
    {
        public static double? GetOptionalDouble(this RecipeStep step, RecipeFieldKey key) =>
            Text(step, key) is { } text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;

        public static double GetDouble(this RecipeStep step, RecipeFieldKey key, double defaultValue) =>
            GetOptionalDouble(step, key) ?? defaultValue;

        public static int GetInt(this RecipeStep step, RecipeFieldKey key, int defaultValue) =>
            Text(step, key) is { } text && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : defaultValue;

        public static bool GetBool(this RecipeStep step, RecipeFieldKey key, bool defaultValue) =>
            Text(step, key) is { } text && bool.TryParse(text, out var value) ? value : defaultValue;

        /// <summary>The first of the two keys that holds a non-blank value, else the default.</summary>
        public static string GetFirstString(this RecipeStep step, RecipeFieldKey first, RecipeFieldKey second, string defaultValue) =>
            Text(step, first) ?? Text(step, second) ?? defaultValue;

        private static string? Text(RecipeStep step, RecipeFieldKey key) =>
            step.StepParams.TryGetValue(key, out var param) && !string.IsNullOrWhiteSpace(param.Value) ? param.Value.Trim() : null;
    }

    public sealed class ProcessStepResult
    {
        public bool Success { get; private init; }
        public TimeSpan Duration { get; set; }
        public EqpCommandResult Command { get; private init; } = EqpCommandResult.Succeeded("Process");
        public IReadOnlyList<EqpCommandResult> Failures { get; private init; } = [];
        public Dictionary<string, object?> OutputData { get; } = [];
        public string? ErrorMessage => Success ? null : Command.Message;

        public static ProcessStepResult Ok(TimeSpan duration = default) => new() { Success = true, Duration = duration };

        public static ProcessStepResult Fail(string message) =>
            FromCommand(EqpCommandResult.Faulted("Process", "ProcessStepFailed", message));

        public static ProcessStepResult FromCommand(EqpCommandResult command, TimeSpan duration = default) =>
            new() { Success = command.IsSuccess, Command = command, Duration = duration };

        /// <summary>Succeeds when there are no failures; otherwise the first failure is the command.</summary>
        public static ProcessStepResult FromFailures(IReadOnlyList<EqpCommandResult> failures) =>
            failures.Count == 0 ? Ok() : new() { Success = false, Command = failures[0], Failures = failures.ToArray() };
    }

    public sealed class ProcessEndResult
    {
        public bool Success => Failures.Count == 0;
        public IReadOnlyList<EqpCommandResult> Failures { get; private init; } = [];
        public string? ErrorMessage => Success ? null : string.Join("; ", Failures.Select(failure => failure.Message));

        public static ProcessEndResult Ok() => new();

        public static ProcessEndResult FromFailures(IReadOnlyList<EqpCommandResult> failures) => new() { Failures = failures.ToArray() };
    }

    public enum ProcessEndReason
    {
        Success,
        Error,
        Aborted,
    }

    public enum ProcessRunOrigin
    {
        Production,
        Debug,
    }

    public enum ProcessStatus
    {
        Idle,
        Run,
        SubRun,
        Paused,
        Aborting,
        RunEnd,
    }

    public enum ShutdownActionType
    {
        DigitalOutput,
        AnalogOutput,
        Variable,
    }

    public sealed class SafeShutdownItem
    {
        public string Name { get; init; } = string.Empty;
        public bool IsEnabled { get; init; } = true;
        public int Order { get; init; }
        public ShutdownActionType ActionType { get; init; }
        public string HardwarePath { get; init; } = string.Empty;
        public double SafeValue { get; init; }
        public Guid VariableId { get; init; }
    }

    public sealed class SafeShutdownCfg
    {
        public bool IsEnabled { get; init; }
        public IReadOnlyList<SafeShutdownItem> Items { get; init; } = [];
    }

    public sealed record ProcessRunInfo(ProcessRunOrigin RunOrigin);

    public sealed record ProcessExecutionStep(int Index, RecipeStep? RecipeStep);

    public sealed class ProcessExecutionContext
    {
        public string RecipeName { get; init; } = string.Empty;
        public string ChamberKey { get; init; } = string.Empty;
        public IReadOnlyList<ProcessExecutionStep> Steps { get; init; } = [];
        public ProcessRunInfo? Run { get; init; }
        public SafeShutdownCfg SafeShutdownCfg { get; init; } = new();
    }

    public sealed record ProcessBinding(string EquipmentId, string DriverName, string ChamberKey);

    public sealed record ProcessRecipe(string Name, int VersionNo, IReadOnlyList<RecipeStep> Steps);

    /// <summary>A frozen start: the resolved binding, the recipe and where the run comes from.</summary>
    public sealed record ProcessStart(Guid ProcessVersionId, ProcessBinding Binding, ProcessRecipe Recipe, ProcessRunOrigin RunOrigin);

    public sealed class ProcessRunResult
    {
        public bool Success { get; init; }
        public TimeSpan TotalDuration { get; init; }
        public string? ErrorMessage { get; init; }
        public ProcessEndResult? EndResult { get; init; }
        public EqpCommandResult? Failure { get; init; }
    }

    public sealed class ProcessExecution
    {
        public string RecipeName { get; init; } = string.Empty;
        public int CurrentStepIndex { get; set; }
        public int CycleCount { get; init; }
    }

    public sealed record ProcessExecutionTarget(string DriverName, string ChamberKey);

    public sealed record RecipeProfileCompatibility(string ProfileId, string MinVersion, string MaxVersion);

    public sealed record ProcessStageDef(string StageId, string DisplayName, string EntryCondition, string ExitCondition,
        TimeSpan Timeout, string OnFailure);

    public enum ProcessVersionStatus
    {
        Draft,
        Published,
        Retired,
    }

    public sealed class ProcessVersion
    {
        public Guid ProcessId { get; init; }
        public Guid ProcessVersionId { get; init; }
        public string Version { get; init; } = string.Empty;
        public IReadOnlyList<RecipeProfileCompatibility> AllowedRecipeProfileRefs { get; init; } = [];
        public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
        public IReadOnlyList<string> ResourceRequirements { get; init; } = [];
        public IReadOnlyList<SDM.Motion.Models.PointRef> PointRequirements { get; init; } = [];
        public IReadOnlyList<ProcessStageDef> StageDefinitions { get; init; } = [];
        public string PublishedBy { get; init; } = string.Empty;
        public DateTimeOffset PublishedAt { get; init; }
        public string ContentHash { get; init; } = string.Empty;
        public ProcessVersionStatus Status { get; init; }
    }

    public enum KeyType
    {
        System,
        User,
    }

    public enum FieldType
    {
        String,
        Double,
        Bool,
    }

    public enum RecipeFieldRole
    {
        Normal,
        StepDuration,
    }

    public sealed class RspCfgDef
    {
        public int GridOrder { get; set; }
        public RecipeFieldKey Key { get; set; }
        public RecipeFieldRole Role { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string DisplayNameEN { get; set; } = string.Empty;
        public KeyType StepKeyType { get; set; }
        public FieldType Type { get; set; }
        public int? Precision { get; set; }
        public string Unit { get; set; } = string.Empty;
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public double? Step { get; set; }
        public bool IsEnabled { get; set; }
        public List<string>? EnumValues { get; set; }
        public VariablePath SetpointVariable { get; set; }
        public VariablePath ProcessValueVariable { get; set; }
        public string DefaultValue { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CurveColor { get; set; } = string.Empty;
    }

    public sealed class GroupDef
    {
        public string GroupId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public int DisplayOrder { get; init; }
        public string Icon { get; init; } = string.Empty;
    }
}

namespace SDM.Process.Abstractions
{
    using SDM.Process.Models;

    public interface IProcessDriver
    {
        string DriverName { get; }
        string Description { get; }
        ProcessStepResult Prepare(ProcessExecutionContext context, CancellationToken ct = default);
        ProcessStepResult ExecuteStep(RecipeStep step, ProcessExecutionContext context, CancellationToken ct = default);
        ProcessEndResult End(ProcessExecutionContext context, ProcessEndReason reason, CancellationToken ct = default);
    }

    public interface IProcessSystem
    {
        /// <summary>Runs the start to its end and returns the run's result.</summary>
        Task<ProcessRunResult> StartAsync(ProcessStart start, CancellationToken ct = default);
        ProcessStatus GetStatus(string chamberKey);
        ProcessExecution? GetExecution(string chamberKey);
        Task<bool> PauseAsync(string chamberKey, CancellationToken ct = default);
        Task<bool> AbortAsync(string chamberKey, ProcessEndReason reason, CancellationToken ct = default);
    }

    public interface IProcessVersionProvider
    {
        IReadOnlyCollection<ProcessVersion> GetVersions();
        ProcessExecutionTarget ResolveExecutionTarget(Guid processVersionId, string equipmentId);
    }
}
