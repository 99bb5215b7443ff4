/*
 * Starts a vacuum plasma process from the production's frozen start information and awaits
 * IProcessSystem.StartAsync until it completes. On success, it writes ProcessResult_Success and
 * ProcessResult_Duration and routes to "Out". On failure, it writes the success flag and error
 * text and routes to "Fail", with the result attached as output.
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
/// 启动制程节点
/// </summary>
[Transient]
[FlowNode("VacPlasma.RunProcess", FlowNodeGroup.PLASMA, "启动真空等离子制程",
    Icon = "ProcessChamber", IconAsset = "NodeAction.png")]
public sealed class RunProcessNode : FlowNodeBase
{
    private readonly IProcessSystem _processService;

    public RunProcessNode(IProcessSystem processService, ILogService? logger = null)
        : base(logger)
    {
        Name = "真空等离子制程";
        _processService = processService ?? throw new ArgumentNullException(nameof(processService));
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var production = context.Production;
        if (production == null) return Failure("制程未启动：没有本次生产的冻结启动信息。");
        var start = production.ProcessStart;
        // The comparison is case-insensitive, so "vacplasma" also passes; any other driver fails
        // without starting anything.
        if (!string.Equals(start.Binding.DriverName, "VacPlasma",
                StringComparison.OrdinalIgnoreCase))
            return Failure($"制程未启动：当前启动不是真空等离子工艺（{start.Binding.DriverName}）。");

        Logger?.Info($"开始执行制程: 设备={start.Binding.EquipmentId}, 腔体={start.Binding.ChamberKey}, 配方={start.Recipe.Name} v{start.Recipe.VersionNo}");

        var result = await _processService.StartAsync(start, ct);
        if (result.Success)
        {
            context.SetVariable("ProcessResult_Success", true);
            // The duration is stored in seconds, for example 90.5 for a run of one and a half
            // minutes.
            context.SetVariable("ProcessResult_Duration", result.TotalDuration.TotalSeconds);
            Logger?.Info($"制程完成: 耗时={result.TotalDuration.TotalSeconds:F1}s");
            return Success(result, "Out");
        }

        context.SetVariable("ProcessResult_Success", false);
        context.SetVariable("ProcessResult_Error", result.ErrorMessage ?? "未知错误");
        Logger?.Error("制程失败: " + result.ErrorMessage);

        // ReasonCode is "ProcessEndFailed" when an end result exists and reports failure, taking
        // precedence over Failure.Code; otherwise it is that code or null.
        return new FlowNodeResult
        {
            Success = false,
            ErrorMessage = result.ErrorMessage ?? "制程执行失败",
            NextPortName = "Fail",
            Output = result,
            ReasonCode = result.EndResult is { Success: false } ? "ProcessEndFailed" : result.Failure?.Code,
            Exception = result.Failure?.Exception
        };
    }
}
