// Stand-in for the host's SDK: plug-in registration, extension points, recipe profile, navigation,
// machine configuration and variables.
using Microsoft.Extensions.DependencyInjection;
using SDM.Process.Models;

namespace SDM.Plugin.SDK.Registration
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute;

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>Serves TService from the one TImplementation singleton.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class where TImplementation : class, TService =>
            services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}

namespace SDM.Plugin.SDK.Exps
{
    [Flags]
    public enum ProductExpsCapabilities
    {
        None = 0,
        VisionCfg = 1,
        ProgramEditor = 2,
        Qualification = 4,
    }

    public sealed class ExpsMetricDef
    {
        public string MetricId { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string Unit { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
    }

    public sealed class ExpsTaskDef
    {
        public string TaskId { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string Intent { get; init; } = string.Empty;
        public string TargetViewId { get; init; } = string.Empty;
        public string EquipmentRole { get; init; } = string.Empty;
        public bool RequiredForCommissioning { get; init; }
    }

    public sealed class ExpsFaultDef
    {
        public string FaultId { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string EquipmentRole { get; init; } = string.Empty;
    }

    public sealed class ProductExpsDef
    {
        public string ProductId { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public IReadOnlyList<string> IndustryPackIds { get; init; } = [];
        public string RecipeProfileId { get; init; } = string.Empty;
        public ProductExpsCapabilities Capabilities { get; init; }
        public IReadOnlyList<string> ProcessStages { get; init; } = [];
        public IReadOnlyList<ExpsMetricDef> RunMetrics { get; init; } = [];
        public IReadOnlyList<ExpsTaskDef> CommissioningTasks { get; init; } = [];
        public IReadOnlyList<ExpsFaultDef> Faults { get; init; } = [];
    }

    public interface IProductExpsProvider
    {
        ProductExpsDef Def { get; }
    }

    // The process debug panels: the WPF host asks them for views; nothing here calls them.
    public interface IProcessDebugManualPanel;

    public interface IProcessDebugMimicPanel;

    public interface IProcessDebugParameterPanel;
}

namespace SDM.Plugin.SDK.Recipe
{
    [Flags]
    public enum RecipeProfileCapabilities
    {
        None = 0,
        AuthoringTemplate = 1,
    }

    public interface IRecipeProfileDef
    {
        string ProfileId { get; }
        string ProfileVersion { get; }
        string PluginId { get; }
        string DisplayName { get; }
        IReadOnlyCollection<RecipeFieldKey> FieldKeys { get; }
        IReadOnlyDictionary<RecipeFieldKey, RspCfgDef> FieldDefinitions { get; }
        IReadOnlyList<GroupDef> FieldGroups { get; }
        IReadOnlyDictionary<RecipeFieldKey, string> FieldGroupMap { get; }
        RecipeProfileCapabilities Capabilities { get; }
        IReadOnlyDictionary<RecipeFieldKey, string> DefaultSetpointVariablePathOverrides { get; }
        IReadOnlyDictionary<RecipeFieldKey, string> DefaultProcessValueVariablePathOverrides { get; }
    }
}

namespace SDM.Plugin.SDK.Navigation
{
    public sealed class WorkspaceTaskDefinition
    {
        public string TaskId { get; init; } = string.Empty;
        public string WorkspaceId { get; init; } = string.Empty;
        public string ViewId { get; init; } = string.Empty;
        public string TextKey { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
        public string DefaultIntent { get; init; } = string.Empty;
        public IReadOnlyList<string> IndustryPackIds { get; init; } = [];
        public bool ShowInWorkspaceTaskBar { get; init; }
    }
}

namespace SDM.Machine.Configuration
{
    public interface IActiveMachineDefinition
    {
        IMachineDefinitionSnapshot Capture();
    }

    public interface IMachineDefinitionSnapshot
    {
        /// <summary>Reads the section at the path into T; defaults when the section is absent.</summary>
        T ReadConfiguration<T>(params string[] path) where T : class, new();
    }
}

namespace SDM.Variable.Models
{
    public enum VarQuality
    {
        Good,
        Bad,
    }

    public enum WriteVerdict
    {
        Applied,
        AppliedClamped,
        NoChange,
        Rejected,
    }

    public readonly record struct VariableValue(object? Value, VarQuality Quality);

    public sealed record VariableDefinition(Guid Id, string Path);

    public sealed record WriteOrigin(string Source);

    public sealed record VariableWriteResult(WriteVerdict Verdict);

    public readonly record struct VariablePath(string Value)
    {
        public static VariablePath Empty { get; } = new(string.Empty);
    }
}

namespace SDM.Variable.Abstractions
{
    using SDM.Variable.Models;

    public interface IVariableService
    {
        VariableValue? Get(string path);
        VariableDefinition? GetById(Guid id);
        VariableWriteResult Set(string path, object? value, WriteOrigin origin);
    }
}
