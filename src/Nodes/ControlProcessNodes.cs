/*
 * Three flow nodes pause, abort or query the process on the chamber given by
 * ProcessNodeParams.GetChamberKey, each delegating to the injected IProcessSystem. If no chamber
 * key is found, each node fails at once with the same message and never calls the process system.
 * The pause and abort nodes map the boolean result of the call to Success or Failure. The status
 * node can also write the status, and the current execution's details, into flow variables.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Abstractions;
using SDM.Process.Models;

namespace Plugin.Process.VacPlasma.Nodes;

/// <summary>
/// 暂停制程节点
/// </summary>
[Transient]
[FlowNode("PlasmaPause", FlowNodeGroup.PLASMA, "暂停制程", Icon = "Pause", IconAsset="ImgWait.png")]
public sealed class PauseNode : FlowNodeBase
{
    /// <summary>
    /// The constructor rejects a null process system, so this is never null inside ExecuteAsync.
    /// </summary>
    private readonly IProcessSystem _processService;

    public PauseNode(IProcessSystem processService, ILogService? logger = null) : base(logger)
    {
        Name = "暂停制程";
        _processService = processService ?? throw new ArgumentNullException(nameof(processService));
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var chamberKey = ProcessNodeParams.GetChamberKey(context);
        if (chamberKey is null) return Failure("制程未启动：未指定腔体，气体和电源都未动作。");
        // A false result from PauseAsync becomes a failure whose message suggests that no process
        // was running.
        var ok = await _processService.PauseAsync(chamberKey, ct);
        return ok ? Success() : Failure("暂停失败（可能没有制程正在运行）");
    }
}

/// <summary>
/// 中止制程节点
/// </summary>
[Transient]
[FlowNode("PlasmaAbort", FlowNodeGroup.PLASMA, "中止制程", Icon = "Stop", IconAsset="ImgStop.png")]
public sealed class AbortNode : FlowNodeBase
{
    private readonly IProcessSystem _processService;

    public AbortNode(IProcessSystem processService, ILogService? logger = null) : base(logger)
    {
        Name = "中止制程";
        _processService = processService ?? throw new ArgumentNullException(nameof(processService));
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var chamberKey = ProcessNodeParams.GetChamberKey(context);
        if (chamberKey is null) return Failure("制程未启动：未指定腔体，气体和电源都未动作。");
        // The end reason is always ProcessEndReason.Aborted for this node.
        var ok = await _processService.AbortAsync(chamberKey, ProcessEndReason.Aborted, ct);
        return ok ? Success() : Failure("中止失败");
    }
}

/// <summary>
/// 查询制程状态节点
/// </summary>
[Transient]
[FlowNode( "PlasmaStatus", FlowNodeGroup.PLASMA, "查询制程状态", Icon = "Info",IconAsset="ImgMessage.png")]
public sealed class StatusNode : FlowNodeBase
{
    private readonly IProcessSystem _processService;

    /// <summary>
    /// When this resource is empty, no variables are written and only the node output carries the
    /// status.
    /// </summary>
    [Param(Label = "状态变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 0,
        Description = "制程状态写入该变量（同时写入 _RecipeName/_StepIndex/_CycleCount 后缀变量）")]
    public SDM.Flow.Abstractions.Values.ResourceValue StatusVariable { get; set; } =
        SDM.Flow.Abstractions.Values.ResourceValue.Empty;

    public StatusNode(IProcessSystem processService, ILogService? logger = null) : base(logger)
    {
        Name = "查询制程状态";
        _processService = processService ?? throw new ArgumentNullException(nameof(processService));
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var chamberKey = ProcessNodeParams.GetChamberKey(context);
        if (chamberKey is null) return Task.FromResult(Failure("制程未启动：未指定腔体，气体和电源都未动作。"));
        // The status is read before the variable is checked, so the node queries the process
        // system even when nothing will be written.
        var status = _processService.GetStatus(chamberKey);
        if (!StatusVariable.IsEmpty)
        {
            var variableName = StatusVariable.Path;
            // A blank resource path returns the status object itself as output rather than its
            // string form, and writes nothing.
            if (string.IsNullOrWhiteSpace(variableName))
                return Task.FromResult(Success(status));
            // For a variable "Proc", this writes the status text to Proc, and writes
            // Proc_RecipeName, Proc_StepIndex and Proc_CycleCount only when GetExecution returns
            // an execution.
            context.SetVariable(variableName, status.ToString());
            var execution = _processService.GetExecution(chamberKey);
            if (execution != null)
            {
                context.SetVariable(variableName + "_RecipeName", execution.RecipeName);
                context.SetVariable(variableName + "_StepIndex", execution.CurrentStepIndex);
                context.SetVariable(variableName + "_CycleCount", execution.CycleCount);
            }
        }
        // The output here is the status string.
        return Task.FromResult(Success(status.ToString()));
    }
}
