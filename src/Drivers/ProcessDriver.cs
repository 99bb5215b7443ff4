/*
 * Runs a vacuum plasma chamber through a recipe. Prepare checks the operation gate, the chamber
 * binding and fault state, then closes the chamber (debug runs only) and enables cooling.
 * ExecuteStep compiles each recipe step into an ordered list of chamber operations and runs them
 * in turn, stopping at the first failure. End performs the safe shutdown, collecting every failure
 * instead of stopping at the first one. Chamber actions are looked up by key, and each result is
 * taken through OperationWaiter.Wait before the driver goes on. Each public method first re-checks
 * that the context still targets this driver's chamber, and cooling turned on in Prepare is turned
 * off at the end of End.
 */
using System.Diagnostics;
using Plugin.Process.VacPlasma.Cfg;
using Plugin.Process.VacPlasma.Recipe;
using SDM.Core.Abstractions;
using SDM.Core.Timing;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Actions;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Motion.Abstractions;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using SDM.Variable.Abstractions;

namespace Plugin.Process.VacPlasma.Drivers;

public sealed class ProcessDriver(
    ILogService logger,
    Options options,
    IVacChamber chamber,
    IOperationGate operationGate,
    IEndpointDirectory? endpoints = null,
    IVariableService? variableService = null,
    IAlarmSystem? alarms = null)
    : IProcessDriver
{
    private readonly ILogService _logger = logger;
    private readonly Options _options = options;
    /// <summary>
    /// Only the chamber and the operation gate are required; endpoints, the variable service and
    /// alarms may be null, and the methods that use them check for null before use.
    /// </summary>
    private readonly IVacChamber _chamber = chamber ?? throw new ArgumentNullException(nameof(chamber));
    private readonly IOperationGate _operationGate = operationGate ?? throw new ArgumentNullException(nameof(operationGate));
    private readonly IEndpointDirectory? _endpoints = endpoints;
    private readonly IVariableService? _variableService = variableService;
    /// <summary>
    /// The monitor is built here with the optional alarm system and is shared by every step this
    /// driver runs.
    /// </summary>
    private readonly ProcessMonitor _monitor = new(logger, alarms);

    public string DriverName => "VacPlasma";
    public string Description => "真空等离子腔体制程（腔体动作 Flow + 气体/RF Capability）";

    public ProcessStepResult Prepare(ProcessExecutionContext context, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A null Run yields null on the left side, so a context without run data counts as a
        // normal (non-debug) run.
        var isDebugRun = context.Run?.RunOrigin == ProcessRunOrigin.Debug;
        try
        {
            // Debug runs are checked as ProcessDebug from the Debug source and other runs as
            // ProcessStart from the Engine source; a refusal is reported as a Rejected result
            // rather than thrown, so the caller always gets a step result.
            _operationGate.EnsureCanExecute(
                isDebugRun ? OperationCommand.ProcessDebug : OperationCommand.ProcessStart,
                isDebugRun ? CommandSource.Debug : CommandSource.Engine);
        }
        catch (InvalidOperationException ex)
        {
            return ProcessStepResult.FromCommand(new EqpCommandResult(
                EqpCommandStatus.Rejected,
                "ProcessOperationNotAllowed",
                ex.Message,
                _chamber.Reference,
                ex));
        }

        // The gate is checked before the binding so that a refused operation is reported even when
        // the chamber binding is also stale.
        var bindingFailure = GetBindingFailure(context);
        if (bindingFailure is not null)
            return ProcessStepResult.FromCommand(bindingFailure);

        try
        {
            // An InvalidOperationException from EnsureInitialized is turned into a plain failure;
            // other exception types propagate to the caller.
            _chamber.EnsureInitialized();
        }
        catch (InvalidOperationException ex)
        {
            return ProcessStepResult.Fail(
                $"腔体 {_chamber.Key} 的装配实例不可用：{ex.Message} 设备结构更新后请重启 Host 重新装配工艺驱动。");
        }

        if (_chamber.GetSnapshot().State == VacChamberState.Fault)
            return ProcessStepResult.Fail($"腔体 {_chamber.Key} 处于 Fault。");

        // 调试启动显式关腔
        if (isDebugRun)
        {
            // Only debug runs close the chamber here; normal runs leave the chamber's current
            // state for the recipe's own operations.
            var close = RunChamberAction(_chamber, "CloseChamber", null, ct);
            if (!close.Success) return close;
        }

        // Cooling is enabled for every run and disabled again at the end of End, whatever the end
        // reason.
        var cooling = RunChamberAction(_chamber, "EnableCooling", null, ct);
        if (!cooling.Success) return cooling;

        _logger.Info($"[VacPlasma] 制程准备通过: 配方={context.RecipeName}");
        return ProcessStepResult.Ok();
    }

    public ProcessStepResult ExecuteStep(
        RecipeStep step,
        ProcessExecutionContext context,
        CancellationToken ct = default)
    {
        // The binding is re-checked before every step, so a chamber retired between steps rejects
        // the step before any command is sent.
        var bindingFailure = GetBindingFailure(context);
        if (bindingFailure is not null)
            return ProcessStepResult.FromCommand(bindingFailure);

        var sw = Stopwatch.StartNew();
        // The step label is used only in log lines and falls back to Unknown.
        var stepName = step.GetFirstString(VacPlasmaRecipeFieldKeys.Step, VacPlasmaRecipeFieldKeys.Name, "Unknown");
        try
        {
            // Compile returns the ordered operation kinds for this step; they are logged joined by
            // arrows before any of them runs.
            var plan = RecipeCompiler.Compile(step, _chamber);
            _logger.Info($"[VacPlasma] 步骤 {stepName} 动作序列: {string.Join(" → ", plan)}");

            foreach (var op in plan)
            {
                // Cancellation is checked between operations, so an operation already started is
                // allowed to return before the step stops.
                ct.ThrowIfCancellationRequested();
                var result = ExecuteOp(_chamber, step, op, ct);
                if (!result.Success)
                {
                    // 保留命令失败已经耗费的真实 Hold 时间，避免历史记录丢失执行痕迹。
                    result.Duration = sw.Elapsed;
                    // The first failing operation ends the step; later operations in the plan are
                    // not run.
                    return result;
                }
            }

            sw.Stop();
            return ProcessStepResult.Ok(sw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            // Cancellation is rethrown rather than turned into a result, so the caller sees the
            // cancel itself.
            throw;
        }
        catch (TimeoutException ex)
        {
            // A TimeoutException becomes a Timeout command result that still carries the elapsed
            // step time.
            return ProcessStepResult.FromCommand(new EqpCommandResult(
                EqpCommandStatus.Timeout,
                "ProcessStepTimeout",
                ex.Message,
                _chamber.Reference,
                ex), sw.Elapsed);
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.Error($"[VacPlasma] 步骤 {stepName} 异常: {ex.Message}");
            // Any other exception, including those from RecipeCompiler, becomes a Faulted result
            // with the elapsed time, so a bad recipe field fails the step without throwing.
            return ProcessStepResult.FromCommand(EqpCommandResult.Faulted(
                _chamber.Reference,
                "ProcessStepException",
                ex.Message,
                ex), sw.Elapsed);
        }
    }

    public ProcessEndResult End(
        ProcessExecutionContext context,
        ProcessEndReason reason,
        CancellationToken ct = default)
    {
        var bindingFailure = GetBindingFailure(context);
        // With a mismatched or retired binding no shutdown command is sent at all; the binding
        // failure is the only error returned.
        if (bindingFailure is not null)
            return ProcessEndResult.FromFailures([bindingFailure]);

        var isDebugRun = context.Run?.RunOrigin == ProcessRunOrigin.Debug;
        _logger.Info($"[VacPlasma] 安全结束: reason={reason}, origin={context.Run?.RunOrigin}");
        var errors = new List<EqpCommandResult>();
        try
        {
            // A normal run that ends in error only turns off plasma power and then process gas, in
            // that order; it skips the nitrogen vent, the SafeShutdown action and the debug
            // reopen.
            if (reason == ProcessEndReason.Error && !isDebugRun)
            {
                AddFailure(AtomicSteps.DisablePower(_chamber, ct), "关闭等离子电源", errors);
                AddFailure(AtomicSteps.CloseGas(_chamber, ct), "关闭工艺气体", errors);
            }
            else
            {
                // A missing configured valve adds an error but returns null, so shutdown still
                // proceeds without the nitrogen vent.
                var nitrogenValve = TryGetNitrogenVentValve(context, errors);
                ProcessStepResult shutdown;
                try
                {
                    if (nitrogenValve is not null)
                    {
                        try
                        {
                            // The valve opens before SafeShutdown so nitrogen can flow while the
                            // chamber shuts down; a failed open is recorded but does not stop the
                            // shutdown.
                            var result = OperationWaiter.Wait(nitrogenValve.OpenAsync(ct));
                            if (!result.IsSuccess) errors.Add(result);
                        }
                        catch (Exception ex)
                        {
                            errors.Add(EqpCommandResult.Faulted(
                                _chamber.Reference,
                                "NitrogenVentOpenException",
                                ex.Message,
                                ex));
                        }
                    }

                    // SafeShutdown runs whether or not the valve opened, and its failures are
                    // prefixed with the action name.
                    shutdown = RunChamberAction(_chamber, "SafeShutdown", null, ct);
                    if (!shutdown.Success) AddFailure(shutdown, "腔体安全关断", errors);
                }
                finally
                {
                    if (nitrogenValve is not null)
                    {
                        try
                        {
                            // The valve is closed in finally with CancellationToken.None so a
                            // cancelled or throwing shutdown still closes it.
                            var result = OperationWaiter.Wait(nitrogenValve.CloseAsync(CancellationToken.None));
                            if (!result.IsSuccess) errors.Add(result);
                        }
                        catch (Exception ex)
                        {
                            errors.Add(EqpCommandResult.Faulted(
                                _chamber.Reference,
                                "NitrogenVentCloseException",
                                ex.Message,
                                ex));
                        }
                    }
                }

                // The chamber is reopened only for a debug run that ended in success after a
                // successful SafeShutdown.
                if (isDebugRun && reason == ProcessEndReason.Success && shutdown.Success)
                {
                    var open = RunChamberAction(_chamber, "OpenChamber", null, ct);
                    if (!open.Success) AddFailure(open, "调试结束开腔", errors);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception escaping the shutdown block is recorded, and the configured items and
            // cooling off below still run.
            errors.Add(EqpCommandResult.Faulted(_chamber.Reference, "ChamberShutdownException", ex.Message, ex));
        }

        // Configured safe-shutdown items run after the chamber shutdown in every path that passes
        // the binding check, including the error path.
        ApplySafeShutdownCfg(context.SafeShutdownCfg, errors);

        try
        {
            // Cooling is disabled last and in its own try, so an earlier failure never leaves it
            // running unattempted.
            var cooling = RunChamberAction(_chamber, "DisableCooling", null, ct);
            if (!cooling.Success) AddFailure(cooling, "关闭冷却", errors);
        }
        catch (Exception ex)
        {
            errors.Add(EqpCommandResult.Faulted(_chamber.Reference, "CoolingOffException", ex.Message, ex));
        }

        // All collected failures are returned together; an empty list means every shutdown part
        // succeeded.
        if (errors.Count > 0)
        {
            var result = ProcessEndResult.FromFailures(errors);
            _logger.Error($"[VacPlasma] 安全结束失败: {result.ErrorMessage}");
            return result;
        }

        _logger.Info("[VacPlasma] 安全结束完成");
        return ProcessEndResult.Ok();
    }

    private EqpCommandResult? GetBindingFailure(ProcessExecutionContext context)
    {
        // The chamber key comparison ignores case, so "ch1" in the context matches a chamber keyed
        // "CH1".
        if (!string.Equals(context.ChamberKey, _chamber.Key, StringComparison.OrdinalIgnoreCase))
        {
            return EqpCommandResult.Rejected(
                _chamber.Reference,
                "ProcessTargetMismatch",
                $"启动腔体 {context.ChamberKey} 与装配腔体 {_chamber.Key} 不一致。");
        }

        // A chamber that is no longer current belongs to a retired device tree; it is rejected and
        // not driven.
        if (!_chamber.IsCurrent)
        {
            return EqpCommandResult.Rejected(
                _chamber.Reference,
                "ProcessBindingRetired",
                $"腔体 {_chamber.Key} 的设备树已退出运行，命令未下发。请重启 Host 重新装配工艺驱动。");
        }

        return null;
    }

    private IProcessValve? TryGetNitrogenVentValve(
        ProcessExecutionContext context,
        ICollection<EqpCommandResult> errors)
    {
        // Nitrogen venting is wanted when any step in the run sets the NitrogenVent field to true;
        // steps without a RecipeStep count as not wanting it.
        var needsNitrogen = context.Steps.Any(step =>
            step.RecipeStep?.GetBool(VacPlasmaRecipeFieldKeys.NitrogenVent, false) == true);
        // With no valve key configured the vent is skipped silently; only a configured key that
        // matches no chamber valve is reported as an error.
        if (!needsNitrogen || string.IsNullOrWhiteSpace(_options.NitrogenVentValveKey))
            return null;

        var valve = _chamber.Valves.FirstOrDefault(candidate =>
            string.Equals(candidate.Key, _options.NitrogenVentValveKey, StringComparison.OrdinalIgnoreCase));
        if (valve is null)
        {
            errors.Add(EqpCommandResult.Rejected(
                _chamber.Reference,
                "NitrogenVentValveMissing",
                $"配方启用了氮气破空，但真实腔体 {_chamber.Key} 没有阀门 {_options.NitrogenVentValveKey}"));
            return null;
        }

        return valve;
    }

    private static void AddFailure(
        ProcessStepResult result,
        string action,
        ICollection<EqpCommandResult> errors)
    {
        if (result.Success) return;
        // A result with detailed Failures contributes each of them; otherwise its single Command
        // result is used.
        IReadOnlyList<EqpCommandResult> failures = result.Failures.Count > 0
            ? result.Failures
            : [result.Command];
        foreach (var failure in failures)
        {
            // Each failure is copied with the action label prefixed, e.g. action A and message
            // "timeout" give "A: timeout", leaving the original result unchanged.
            errors.Add(failure with { Message = $"{action}: {failure.Message}" });
        }
    }

    private ProcessStepResult RunChamberAction(
        IVacChamber chamber,
        string actionKey,
        object? args,
        CancellationToken ct)
    {
        EquipmentAction action;
        try
        {
            // A missing action key is returned as a Rejected ProcessActionMissing result instead
            // of throwing, so callers handle it like any other failed command.
            action = chamber.Actions.GetRequired(new EquipmentActionKey(actionKey));
        }
        catch (KeyNotFoundException ex)
        {
            return ProcessStepResult.FromCommand(EqpCommandResult.Rejected(
                chamber.Reference,
                "ProcessActionMissing",
                ex.Message));
        }
        // The elapsed time covers only the action's execution, not the lookup above.
        var startTime = Stopwatch.GetTimestamp();
        var commandResult = OperationWaiter.Wait(action.ExecuteAsync(args, ct));
        var elapsed = Stopwatch.GetElapsedTime(startTime);
        return ProcessStepResult.FromCommand(commandResult, elapsed);
    }

    /// <summary>
    /// 制程动作短暂超阈值会先按 MaxRetryCount 重试；仍失败才返回执行层的结构化失败。
    /// RetryCount 写入步骤输出数据。
    /// </summary>
    private ProcessStepResult ExecuteProcessWithRetry(IVacChamber chamber, RecipeStep step, CancellationToken ct)
    {
        var gasTargets = RecipeCompiler.BuildGasTargets(step, chamber);
        var powerTargets = RecipeCompiler.BuildPowerSetpoints(step, chamber);
        // The retry count defaults to 1 and is clamped to 0..5, so MaxRetryCount 8 gives at most 6
        // attempts and 0 gives exactly one.
        var maxRetry = Math.Clamp(step.GetInt(VacPlasmaRecipeFieldKeys.MaxRetryCount, 1), 0, 5);

        for (int attempt = 0; attempt <= maxRetry; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (attempt > 0)
                _logger.Warn($"[VacPlasma] 过程偏差重试 {attempt}/{maxRetry}");

            if (gasTargets.Count > 0)
            {
                // The gas stabilize timeout defaults to 30 s with a 1 s minimum, so a value of 0.2
                // becomes 1 s.
                var timeout = TimeSpan.FromSeconds(Math.Max(1,
                    step.GetDouble(VacPlasmaRecipeFieldKeys.GasStabilizeSeconds, 30)));
                var gas = AtomicSteps.SetGasFlows(gasTargets, timeout, _options.GasTolerancePercent, ct);
                if (!gas.Success) return gas;
            }

            // Pressure is checked after gas is set and before power is applied, and a pressure
            // failure is not retried.
            var pressurePreflight = _monitor.CheckPressure(chamber, step);
            if (!pressurePreflight.Success)
                return ProcessStepResult.Fail(pressurePreflight.ErrorMessage ?? "腔体压力监控失败");

            if (powerTargets.Count > 0)
            {
                var power = AtomicSteps.SetPower(powerTargets, ct);
                if (!power.Success)
                    return power;
            }

            // The monitored time is power stabilize plus step duration, each floored at 0: 5 and
            // 60 give 65 s, and -3 and 60 give 60 s.
            var stabilizeSec = Math.Max(0,
                step.GetDouble(VacPlasmaRecipeFieldKeys.PowerStabilizeSeconds, 0))
                + Math.Max(0, step.GetDouble(VacPlasmaRecipeFieldKeys.StepDurationSeconds, 0));

            var monitor = _monitor.Monitor(chamber, step, gasTargets, powerTargets,
                TimeSpan.FromSeconds(stabilizeSec), ct);

            if (monitor.Success)
            {
                // A pass reports the monitored duration and records how many retries were used, 0
                // for the first attempt.
                var pass = ProcessStepResult.Ok(TimeSpan.FromSeconds(stabilizeSec));
                pass.OutputData["RetryCount"] = attempt;
                return pass;
            }

            // Only failures the monitor marks Retryable are retried, and never past maxRetry.
            if (!monitor.Retryable || attempt >= maxRetry)
            {
                var fail = ProcessStepResult.Fail(monitor.ErrorMessage ?? "过程监控失败");
                fail.OutputData["RetryCount"] = attempt;
                return fail;
            }

            // 先关等离子再关气。
            var powerOff = AtomicSteps.DisablePower(chamber, ct);
            if (!powerOff.Success) return powerOff;
            var flowOff = AtomicSteps.CloseGas(chamber, ct);
            if (!flowOff.Success) return flowOff;
        }

        // The last attempt always returns through the success or final-failure branch, so this
        // result is only a fallback after the loop.
        return ProcessStepResult.Fail("过程重试状态异常。");
    }

    /// <summary>等待保持期间按匹配周期插入反射功率巡检。</summary>
    private ProcessStepResult WaitHoldWithMatching(
        IVacChamber chamber,
        double holdSec,
        CancellationToken ct)
    {
        // The hold is timed against wall-clock UTC, starting when this method is entered.
        var deadline = DateTime.UtcNow.AddSeconds(holdSec);
        // The poll period has a 50 ms floor, so a configured 10 ms polls every 50 ms.
        var pollMs = Math.Max(50, _options.MatchingPollMs);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (TryGetReflectedOverLimit(chamber, out var matchError))
                return ProcessStepResult.Fail(matchError);
            var remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (remainingMs <= 0) break;
            // Sleep is capped at the remaining time, so with a 1 s hold and 300 ms polling the
            // checks fall near 0, 300, 600 and 900 ms, then a 100 ms sleep ends the hold.
            Thread.Sleep(Math.Min(pollMs, remainingMs));
        }

        // One more check after the loop means a hold never passes without a reflected-power check
        // at its end.
        if (TryGetReflectedOverLimit(chamber, out var latestError))
            return ProcessStepResult.Fail(latestError);
        return ProcessStepResult.Ok(TimeSpan.FromSeconds(holdSec));
    }

    private bool TryGetReflectedOverLimit(IVacChamber chamber, out string error)
    {
        error = default!;
        // Checking is off when matching is disabled or the limit is zero or negative; the error
        // string is then left unset.
        if (!_options.MatchingEnabled || _options.MaxReflectedPowerW <= 0d)
            return false;
        foreach (var item in chamber.GetSnapshot().PowerSupplies)
        {
            var reflected = item.ReflectedPower.Watts;
            // Only power strictly above the limit fails, and the first supply in the snapshot that
            // exceeds it is reported.
            if (reflected > _options.MaxReflectedPowerW)
            {
                error = $"{item.Key} 反射功率 {reflected:F1}W 超过阈值 {_options.MaxReflectedPowerW:F1}W";
                return true;
            }
        }
        return false;
    }

    private ProcessStepResult ExecuteCoolDown(IVacChamber chamber, RecipeStep step, CancellationToken ct)
    {
        // Recipe values override the configured cool-down target and timeout.
        var coolTarget = step.GetDouble(VacPlasmaRecipeFieldKeys.CoolTarget, _options.DefaultCoolDownTargetC);
        var coolTimeout = step.GetDouble(VacPlasmaRecipeFieldKeys.CoolTimeoutSeconds, _options.DefaultCoolDownTimeSec);
        _logger.Info($"[VacPlasma] 冷却: 目标≤{coolTarget:F1}℃, 时限={coolTimeout}s");

        // Plasma power is turned off before any waiting, including when the timeout is zero or
        // negative.
        var powerOff = AtomicSteps.DisablePower(chamber, ct);
        if (!powerOff.Success) return powerOff;

        if (coolTimeout <= 0) return ProcessStepResult.Ok(TimeSpan.Zero);

        var tempPath = _options.ChamberTempVariablePath;
        var hasTemp = _variableService is not null && !string.IsNullOrWhiteSpace(tempPath);
        // Without a variable service or a temperature path the predicate is always false, so the
        // wait runs for the full timeout.
        var reached = Deadline.WaitUntil(
            predicate: () => hasTemp && TryReadTemp(tempPath!, out var current) && current <= coolTarget,
            timeout: TimeSpan.FromSeconds(coolTimeout),
            pollIntervalMs: 100,
            ct: ct);

        if (reached)
        {
            // The temperature is read again only for logging; if that read fails the logged value
            // is 0.
            TryReadTemp(tempPath!, out var finalTemp);
            _logger.Info($"[VacPlasma] 冷却完成: 温度={finalTemp:F1}℃");
            return ProcessStepResult.Ok(TimeSpan.Zero);
        }

        if (hasTemp)
        {
            TryReadTemp(tempPath!, out var temp);
            // With a readable temperature source, a missed target is a Timeout failure reporting
            // the last reading.
            return ProcessStepResult.FromCommand(new EqpCommandResult(
                    EqpCommandStatus.Timeout,
                    "CoolDownTimeout",
                    $"冷却超时: 目标≤{coolTarget:F1}℃ 实测 {temp.ToString("F1")}",
                    chamber.Reference,
                    null),
                TimeSpan.FromSeconds(coolTimeout));
        }

        // Without any temperature source, waiting out the timeout counts as success: a 120 s
        // timeout and no path give Ok after 120 s.
        return ProcessStepResult.Ok(TimeSpan.FromSeconds(coolTimeout));
    }

    private ProcessStepResult ExecuteOp(IVacChamber chamber, RecipeStep step, ChamberOpKind op, CancellationToken ct)
    {
        switch (op)
        {
            case ChamberOpKind.PumpDown:
            {
                // 提前放气：抽气前先开气
                var pre = step.GetBool(VacPlasmaRecipeFieldKeys.PreGasRelease, false);
                // With PreGasRelease set, gas is opened before evacuation with zero timeout and
                // zero tolerance.
                if (pre)
                {
                    var targets = RecipeCompiler.BuildGasTargets(step, chamber);
                    var gas = AtomicSteps.SetGasFlows(targets, TimeSpan.Zero, 0, ct);
                    if (!gas.Success) return gas;
                    _logger.Info($"[VacPlasma] 提前放气已开启: {string.Join(", ", targets.Select(target => $"{target.Device.Key}={target.Flow.Sccm:F1}sccm"))}");
                }
                var spec = RecipeCompiler.BuildPumpDown(step, _options);
                // Timeouts are passed as whole seconds rounded up with a minimum of 1: 2.3 s
                // becomes 3 and 0 becomes 1.
                var result = RunChamberAction(chamber, "EvacuateChamber",
                    new EvacuateArgs(spec.TargetPressure.Pascal, Math.Max(1, (int)Math.Ceiling(spec.Timeout.TotalSeconds)), spec.SettleTime.TotalSeconds), ct);
                // When evacuation fails after an early gas release, gas is closed with
                // CancellationToken.None so a cancelled step still attempts it.
                if (!result.Success && pre)
                    AtomicSteps.CloseGas(chamber, CancellationToken.None);
                return result;
            }

            case ChamberOpKind.Vent:
            {
                var spec = RecipeCompiler.BuildVent(step, _options);
                return RunChamberAction(chamber, "VentChamber",
                    new VentArgs(spec.TargetPressure.Pascal, Math.Max(1, (int)Math.Ceiling(spec.Timeout.TotalSeconds)), spec.SettleTime.TotalSeconds), ct);
            }

            case ChamberOpKind.CyclePurge:
            {
                var spec = RecipeCompiler.BuildCyclePurge(step, _options);
                return RunChamberAction(chamber, "PurgeChamber",
                    new PurgeArgs(spec.CycleCount, spec.PumpDown.TargetPressure.Pascal, Math.Max(1, (int)Math.Ceiling(spec.PumpDown.Timeout.TotalSeconds)), spec.PumpDown.SettleTime.TotalSeconds), ct);
            }

            case ChamberOpKind.Process:
                return ExecuteProcessWithRetry(chamber, step, ct);

            case ChamberOpKind.Hold:
            {
                // A hold of zero or less returns success immediately without any reflected-power
                // check.
                var hold = step.GetDouble(VacPlasmaRecipeFieldKeys.StepDurationSeconds, 0);
                if (hold > 0)
                {
                    var matching = WaitHoldWithMatching(chamber, hold, ct);
                    if (!matching.Success) return matching;
                }
                return ProcessStepResult.Ok();
            }

            case ChamberOpKind.CoolDown:
                return ExecuteCoolDown(chamber, step, ct);

            default:
                // Operation kinds not handled above fail the step with the kind in the message.
                return ProcessStepResult.Fail($"未知腔体操作: {op}");
        }
    }

    /// <summary>
    /// 按 VariablePath 读取当前温度；变量不可用或质量异常返回 false。
    /// </summary>
    private bool TryReadTemp(string path, out double temp)
    {
        temp = 0d;
        var snapshot = _variableService?.Get(path);
        // A missing snapshot, Bad quality or a value that is not IConvertible all count as
        // unreadable and leave temp at 0.
        if (snapshot is null || snapshot.Value.Quality == SDM.Variable.Models.VarQuality.Bad || snapshot.Value.Value is not IConvertible value)
            return false;

        temp = value.ToDouble(null);
        return true;
    }

    private void ApplySafeShutdownCfg(
        SafeShutdownCfg config,
        List<EqpCommandResult> errors)
    {
        // A null or disabled config does nothing; enabled items run in ascending Order.
        if (config is null || !config.IsEnabled) return;

        foreach (var item in config.Items
            .Where(static i => i.IsEnabled)
            .OrderBy(static i => i.Order))
        {
            // Each item has its own try, so one failing item is recorded and the remaining items
            // still run.
            try
            {
                switch (item.ActionType)
                {
                    case ShutdownActionType.DigitalOutput:
                        var (doKey, doPort) = ResolveDigitalOutput(item.HardwarePath);
                        // A digital output is set true for any nonzero SafeValue, e.g. 2 and -1
                        // both write true.
                        if (!doPort.Set(item.SafeValue != 0)) throw new InvalidOperationException($"写入裸端点失败：{doKey}");
                        break;

                    case ShutdownActionType.AnalogOutput:
                        var (aoKey, aoPort) = ResolveAnalogOutput(item.HardwarePath);
                        if (!aoPort.Set(item.SafeValue)) throw new InvalidOperationException($"写入裸端点失败：{aoKey}");
                        break;

                    case ShutdownActionType.Variable:
                        // 变量下线、不可写或系统连续拒写必须产生命令失败，
                        // 不能只以日志结尾后被安全关断误报成功。
                        if (_variableService is null)
                            throw new InvalidOperationException("变量未写入：变量系统不可用。");
                        if (item.VariableId == Guid.Empty)
                            throw new InvalidOperationException("变量目标为空");
                        var target = _variableService.GetById(item.VariableId)
                            ?? throw new InvalidOperationException($"变量目标不存在: {item.VariableId:D}");
                        var variableResult = _variableService.Set(
                            target.Path,
                            item.SafeValue,
                            new SDM.Variable.Models.WriteOrigin("VacPlasma"));
                        // Only Applied, AppliedClamped and NoChange count as written; any other
                        // verdict is thrown and recorded as a failure.
                        if (variableResult.Verdict is not (SDM.Variable.Models.WriteVerdict.Applied or
                            SDM.Variable.Models.WriteVerdict.AppliedClamped or
                            SDM.Variable.Models.WriteVerdict.NoChange))
                        {
                            throw new InvalidOperationException(
                                $"变量写入被拒绝: {variableResult.Verdict}");
                        }
                        break;

                    default:
                        throw new InvalidOperationException(
                            $"未知的安全结束动作类型: {item.ActionType}");
                }
            }
            catch (Exception ex)
            {
                // Configured item failures are reported under the item's name rather than the
                // chamber reference.
                errors.Add(EqpCommandResult.Faulted(
                    item.Name,
                    "ConfiguredShutdownException",
                    ex.Message,
                    ex));
                _logger.Warn($"[SafeShutdown] {item.Name} 执行失败: {ex.Message}");
            }
        }
    }

    private (string Key, IDigitalOutput Port) ResolveDigitalOutput(string targetPath)
    {
        // The HardwarePath is matched directly against endpoint keys, ignoring case, and only
        // DigitalOutput entries are considered.
        var endpoints = RequireEndpoints(targetPath, "DO:key");
        foreach (var entry in endpoints.Entries)
        {
            if (entry.Kind != EndpointKind.DigitalOutput) continue;
            var candidate = endpoints.Do(entry.Key);
            if (string.Equals(entry.Key, targetPath, StringComparison.OrdinalIgnoreCase))
                return (entry.Key, candidate);
        }
        throw new InvalidOperationException($"未找到数字输出 {targetPath}，命令未下发。");
    }

    private (string Key, IAnalogOutput Port) ResolveAnalogOutput(string targetPath)
    {
        // As for digital outputs, only AnalogOutput entries are considered and the first key
        // matching the path ignoring case is used.
        var endpoints = RequireEndpoints(targetPath, "AO:key");
        foreach (var entry in endpoints.Entries)
        {
            if (entry.Kind != EndpointKind.AnalogOutput) continue;
            var candidate = endpoints.Ao(entry.Key);
            if (string.Equals(entry.Key, targetPath, StringComparison.OrdinalIgnoreCase))
                return (entry.Key, candidate);
        }
        throw new InvalidOperationException($"未找到模拟量输出 {targetPath}，命令未下发。");
    }

    private IEndpointDirectory RequireEndpoints(string targetPath, string pathHint)
    {
        // A null or empty directory throws the same not-found message a missing key would;
        // pathHint only chooses between the digital and analog wording.
        if (_endpoints is null || _endpoints.Entries.Count == 0)
            throw new InvalidOperationException(
                pathHint.StartsWith("DO", StringComparison.OrdinalIgnoreCase)
                    ? $"未找到数字输出 {targetPath}，命令未下发。"
                    : $"未找到模拟量输出 {targetPath}，命令未下发。");
        return _endpoints;
    }
}
