/*
 * Reads the chamber key from the production start binding, falls back to the ChamberKey variable
 * only when that is null, and returns it trimmed or null when blank.
 */
using System;
using SDM.Flow.Abstractions;

namespace Plugin.Process.VacPlasma.Nodes;

/// <summary>制程流程节点的公共读取：腔体键为空时返回 null。</summary>
internal static class ProcessNodeParams
{
    public static string? GetChamberKey(IFlowContext context)
    {
        var key = context.Production?.ProcessStart.Binding.ChamberKey ?? context.GetVariable<string>("ChamberKey");
        return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
    }
}
