/*
 * Blocking helpers that drive chamber devices one command at a time, waiting on each async device
 * call through OperationWaiter before the next one starts. SetGasFlows and SetPower stop at the
 * first failed command and return that result. DisablePower and CloseGas try every device and
 * collect failures, including thrown exceptions, into one result through FromFailures.
 * GasFlowsSettled is the condition SetGasFlows polls after all setpoints are sent.
 */
using SDM.Equipment.Capabilities;
using SDM.Process.Models;

namespace Plugin.Process.VacPlasma.Drivers;

/// <summary>
/// 原子工步与聚合设备方法共用的执行辅助，保证命令返回前不会继续后续动作。
/// </summary>
internal static class AtomicSteps
{
    /// <summary>设定并等待气体稳定；timeout 为 0 时直接批量下发后返回。</summary>
    public static ProcessStepResult SetGasFlows(IReadOnlyList<GasTarget> targets, TimeSpan timeout,
        double tolerancePercent, CancellationToken ct)
    {
        foreach (var t in targets)
        {
            ct.ThrowIfCancellationRequested();
            // Setpoints go out in list order, so a failure here leaves the earlier lines already
            // running at their new flows.
            var r = OperationWaiter.Wait(t.Device.SetFlowAsync(t.Flow, ct));
            if (!r.IsSuccess) return ProcessStepResult.FromCommand(r);
        }
        // A zero or negative timeout skips the settle check entirely and reports success as soon
        // as the setpoints are accepted.
        if (timeout <= TimeSpan.Zero) return ProcessStepResult.Ok();
        // GasFlowsSettled is checked through Deadline.WaitUntil at a 200 ms poll interval. A false
        // result becomes a GasStabilizeTimeout failure that carries the timeout.
        var settled = SDM.Core.Timing.Deadline.WaitUntil(
            () => GasFlowsSettled(targets, tolerancePercent), timeout, pollIntervalMs: 200, ct);
        return settled ? ProcessStepResult.Ok()
            : ProcessStepResult.FromCommand(new EqpCommandResult(
                EqpCommandStatus.Timeout, "GasStabilizeTimeout", "气体流量未在时限内稳定到目标容差", "GasLines"), timeout);
    }

    /// <summary>逐路电源设定并使能；功率 0 则关闭该路而不下发设定值。</summary>
    public static ProcessStepResult SetPower(IReadOnlyList<PowerTarget> targets, CancellationToken ct)
    {
        foreach (var t in targets)
        {
            ct.ThrowIfCancellationRequested();
            // A zero or negative wattage disables the supply, and continue skips both the setpoint
            // and the enable.
            if (t.Power.Watts <= 0)
            {
                var offResult = OperationWaiter.Wait(t.Device.DisableAsync(ct));
                if (!offResult.IsSuccess) return ProcessStepResult.FromCommand(offResult);
                continue;
            }
            // The setpoint is written before enabling. If either call fails the loop returns, and
            // later supplies are left untouched.
            var set = OperationWaiter.Wait(t.Device.SetPowerAsync(t.Power, ct));
            if (!set.IsSuccess) return ProcessStepResult.FromCommand(set);
            var en = OperationWaiter.Wait(t.Device.EnableAsync(ct));
            if (!en.IsSuccess) return ProcessStepResult.FromCommand(en);
        }
        return ProcessStepResult.Ok();
    }

    /// <summary>
    /// 关闭全部射频电源，返回失败聚合。
    ///
    /// <para>若 <see cref="IVacChamber.PowerSupplies"/> 为空而快照中仍有电源，说明配置与实体脱节，
    /// 返回明确失败，而不是把“没关”报告成“已成功关断”。</para>
    /// </summary>
    public static ProcessStepResult DisablePower(IVacChamber chamber, CancellationToken ct)
    {
        var supplies = chamber.PowerSupplies;
        // If both lists are empty, this check does not fire and the method falls through to
        // FromFailures with no failures.
        if (supplies.Count == 0 && chamber.GetSnapshot().PowerSupplies.Count > 0)
            return ProcessStepResult.Fail("电源未动作：当前腔体没有该路电源。");

        var failures = new List<EqpCommandResult>();
        foreach (var p in supplies)
        {
            // The per-supply try keeps one throwing supply from stopping the rest. An exception
            // thrown by the call, including a cancellation, is recorded as a failure rather than
            // propagated.
            try
            {
                var r = OperationWaiter.Wait(p.DisableAsync(ct));
                if (!r.IsSuccess) failures.Add(r);
            }
            catch (Exception ex)
            {
                failures.Add(EqpCommandResult.Faulted(p.Key.ToString(), "PowerOffException", ex.Message, ex));
            }
        }
        return ProcessStepResult.FromFailures(failures);
    }

    /// <summary>关闭全部 MFC，返回失败聚合。</summary>
    public static ProcessStepResult CloseGas(IVacChamber chamber, CancellationToken ct)
    {
        var failures = new List<EqpCommandResult>();
        // There is no empty-list check here, so a chamber without gas lines yields FromFailures
        // over an empty list.
        foreach (var g in chamber.GasLines)
        {
            try
            {
                var r = OperationWaiter.Wait(g.CloseAsync(ct));
                if (!r.IsSuccess) failures.Add(r);
            }
            catch (Exception ex)
            {
                failures.Add(EqpCommandResult.Faulted(g.Key, "GasCloseException", ex.Message, ex));
            }
        }
        return ProcessStepResult.FromFailures(failures);
    }

    private static bool GasFlowsSettled(IReadOnlyList<GasTarget> targets, double tolerancePercent)
    {
        foreach (var t in targets)
        {
            // The tolerance has a 0.1 sccm floor, and a negative percent is clamped to 0. Example:
            // 50 sccm at 2% gives 1.0 sccm, while 2 sccm at 2% gives 0.04, which is raised to 0.1.
            var tolerance = Math.Max(t.Flow.Sccm * Math.Max(0, tolerancePercent) / 100.0, 0.1);
            if (Math.Abs(t.Device.ActualFlow.Sccm - t.Flow.Sccm) > tolerance) return false;
        }
        return true;
    }
}
