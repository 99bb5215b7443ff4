// Stand-in for the host's SDK (SDM.Flow): flow nodes, their metadata and the flow context.
using SDM.Core.Abstractions;
using SDM.Flow.Models;

namespace SDM.Flow.Abstractions
{
    public interface IFlowContext
    {
        ProductionContext? Production { get; }
        T? GetVariable<T>(string name);
        void SetVariable(string name, object? value);
    }

    public abstract class FlowNodeBase(ILogService? logger)
    {
        public string Name { get; set; } = string.Empty;

        protected ILogService? Logger => logger;

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        protected FlowNodeResult Success(object? output = null, string nextPortName = "Out") =>
            new() { Success = true, Output = output, NextPortName = nextPortName };

        protected FlowNodeResult Failure(string message) => new() { Success = false, ErrorMessage = message };
    }
}

namespace SDM.Flow.Abstractions.Values
{
    public sealed record ResourceValue(string Path)
    {
        public static ResourceValue Empty { get; } = new(string.Empty);

        public bool IsEmpty => string.IsNullOrEmpty(Path);
    }
}

namespace SDM.Flow.Abstractions.Metadata
{
    public static class FlowNodeGroup
    {
        public const string PLASMA = "Plasma";
    }

    public enum ParamKind
    {
        Value,
        Variable,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeAttribute(string type, string group, string displayName) : Attribute
    {
        public string Type => type;
        public string Group => group;
        public string DisplayName => displayName;
        public string Icon { get; set; } = string.Empty;
        public string IconAsset { get; set; } = string.Empty;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamAttribute : Attribute
    {
        public string Label { get; set; } = string.Empty;
        public ParamKind Kind { get; set; }
        public string Resource { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public int Order { get; set; }
        public string Description { get; set; } = string.Empty;
    }
}

namespace SDM.Flow.Models
{
    using SDM.Process.Models;

    /// <summary>The production a flow runs for, with its frozen process start.</summary>
    public sealed record ProductionContext(ProcessStart ProcessStart);

    public sealed class FlowNodeResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        public string? NextPortName { get; init; }
        public object? Output { get; init; }
        public string? ReasonCode { get; init; }
        public Exception? Exception { get; init; }
    }
}
