/*
 * Watches a running chamber step. CheckPressure compares the chamber pressure snapshot against the
 * step's optional low and high bounds. Monitor polls pressure, gas flow, forward power and
 * reflected power until the step duration elapses or cancellation is requested. Flow and power
 * breaches must last for a confirmation window before they fail the step: a per-signal Stopwatch,
 * kept in a dictionary local to each Monitor call, measures how long a breach has lasted and is
 * reset when the reading is back in bounds. Every failure goes through Fail, which logs a warning,
 * raises a critical alarm when an alarm system was supplied, and returns a result whose Retryable
 * flag tells the caller whether a retry is allowed.
 */
using System.Diagnostics;
using SDM.Equipment.Capabilities;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Models;
using Plugin.Process.VacPlasma.Recipe;
using SDM.Process.Models;

namespace Plugin.Process.VacPlasma.Drivers;

internal sealed class ProcessMonitor
{
    /// <summary>
    /// Upper bound on the sleep between polls; the last sleep is shortened so that the loop ends
    /// close to the requested duration.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// A progress line is logged each time the elapsed time passes the next multiple of this
    /// interval.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    private readonly ILogService _logger;
    /// <summary>
    /// May be null; in that case failures are only logged and no alarm is raised.
    /// </summary>
    private readonly IAlarmSystem? _alarms;

    public ProcessMonitor(ILogService logger, IAlarmSystem? alarms)
    {
        _logger = logger;
        _alarms = alarms;
    }

    public ProcessMonitorResult CheckPressure(IVacChamber chamber, RecipeStep step)
    {
        double low = RecipeStepValues.GetDouble(
            step, VacPlasmaRecipeFieldKeys.ChamberPressureLow, 0);
        double high = RecipeStepValues.GetDouble(
            step, VacPlasmaRecipeFieldKeys.ChamberPressureHigh, 0);
        // A bound of zero or less counts as unset, so with neither bound configured the chamber is
        // not read at all. Example: low 0 and high 20 checks only the upper side.
        if (low <= 0 && high <= 0)
            return ProcessMonitorResult.Passed;

        VacChamberSnapshot snapshot = chamber.GetSnapshot();
        // An invalid reading fails at once and is not retryable, unlike the confirmed flow and
        // power deviations.
        if (!snapshot.IsPressureValid)
            return Fail("PressureInvalid", "腔体压力读数无效。", retryable: false);
        double pressure = snapshot.ChamberPressure.Pascal;
        if (low > 0 && pressure < low)
            return Fail("PressureOutOfRange", $"腔体压力低于下限（{pressure:F2} Pa < {low:F2} Pa）。", retryable: false);
        if (high > 0 && pressure > high)
            return Fail("PressureOutOfRange", $"腔体压力超过上限（{pressure:F2} Pa > {high:F2} Pa）。", retryable: false);
        return ProcessMonitorResult.Passed;
    }

    public ProcessMonitorResult Monitor(
        IVacChamber chamber,
        RecipeStep step,
        IReadOnlyList<GasTarget> gases,
        IReadOnlyList<PowerTarget> powers,
        TimeSpan duration,
        CancellationToken ct)
    {
        // Confirmation window from the step, defaulting to 10 s and clamped to at least 0.1 s.
        // With a window of zero, the first out-of-range sample would already satisfy Elapsed >=
        // confirmation and fail the step.
        TimeSpan confirmation = TimeSpan.FromSeconds(Math.Max(0.1, RecipeStepValues.GetDouble(
            step, VacPlasmaRecipeFieldKeys.DeviationConfirmSeconds, 10)));
        // Keys are prefixed by signal type (gas, forward, reflected), so a gas line and a supply
        // that share a device key keep separate timers.
        var deviationTimers = new Dictionary<string, Stopwatch>(StringComparer.Ordinal);
        var watch = Stopwatch.StartNew();
        var nextHeartbeat = HeartbeatInterval;
        while (watch.Elapsed < duration)
        {
            // Cancellation ends monitoring with an exception rather than a failed result.
            ct.ThrowIfCancellationRequested();
            // Pressure is checked on every pass with no confirmation window, so a single
            // out-of-range reading ends monitoring.
            ProcessMonitorResult pressureResult = CheckPressure(chamber, step);
            if (!pressureResult.Success)
                return pressureResult;

            foreach (GasTarget line in gases)
            {
                // The allowed flow deviation defaults to 5 sccm when the step sets none; a limit
                // of zero or less disables the check for that line.
                double limit = RecipeStepValues.GetDouble(
                    step,
                    VacPlasmaRecipeFieldKeys.GasDeviation(line.Device.Key),
                    5);
                var result = JudgeDeviation(
                    deviationTimers,
                    $"gas:{line.Device.Key}",
                    $"{line.Device.DisplayName}流量",
                    line.Device.ActualFlow.Sccm,
                    line.Flow.Sccm,
                    limit,
                    "sccm",
                    confirmation);
                // The first confirmed breach is returned at once, and the remaining signals are
                // not evaluated on this pass.
                if (result.HasValue)
                    return result.Value;
            }

            foreach (PowerTarget power in powers)
            {
                // Forward power defaults to ±12 W around the setpoint, and reflected power to an
                // absolute ceiling of 8 W.
                double deviation = RecipeStepValues.GetDouble(
                    step,
                    VacPlasmaRecipeFieldKeys.ForwardPowerDeviation(power.Device.Key),
                    12);
                var result = JudgeDeviation(
                    deviationTimers,
                    $"forward:{power.Device.Key.Value}",
                    $"{power.Device.DisplayName}正向功率",
                    power.Device.ActualPower.Watts,
                    power.Power.Watts,
                    deviation,
                    "W",
                    confirmation);
                if (result.HasValue)
                    return result.Value;

                double reflectedLimit = RecipeStepValues.GetDouble(
                    step,
                    VacPlasmaRecipeFieldKeys.ReflectedPowerLimit(power.Device.Key),
                    8);
                result = JudgeUpperLimit(
                    deviationTimers,
                    $"reflected:{power.Device.Key.Value}",
                    $"{power.Device.DisplayName}反射功率",
                    power.Device.ReflectedPower.Watts,
                    reflectedLimit,
                    "W",
                    confirmation);
                if (result.HasValue)
                    return result.Value;
            }

            if (watch.Elapsed >= nextHeartbeat)
            {
                // Advancing by the interval, instead of restarting from the current time, keeps
                // heartbeats on 30 s multiples even when a poll runs late.
                nextHeartbeat += HeartbeatInterval;
                _logger.Info(
                    $"[VacPlasma] 过程监控 {watch.Elapsed.TotalSeconds:F0}/{duration.TotalSeconds:F0}s，" +
                    $"气路={gases.Count}，电源={powers.Count}，腔压={chamber.GetSnapshot().ChamberPressure.Pascal:F2} Pa");
            }

            // Example: with a duration of 10 s and 9.95 s elapsed, the loop sleeps only 50 ms
            // instead of the full 100 ms.
            TimeSpan remaining = duration - watch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }
            Thread.Sleep(remaining < PollInterval ? remaining : PollInterval);
        }
        // A last pressure check reports the chamber state at the end of the step. When the
        // duration is zero or negative, the loop never runs and this is the only check.
        return CheckPressure(chamber, step);
    }

    /// <summary>
    /// Fails when |actual − setpoint| stays above the limit for the whole confirmation window.
    /// Example: setpoint 100 sccm and limit 5; a reading of 106 starts the timer, and a later 104
    /// resets it.
    /// </summary>
    private ProcessMonitorResult? JudgeDeviation(
        IDictionary<string, Stopwatch> timers,
        string key,
        string name,
        double actual,
        double setpoint,
        double limit,
        string unit,
        TimeSpan confirmation)
        => limit <= 0
            ? null
            : Judge(
                timers,
                key,
                Math.Abs(actual - setpoint) > limit,
                confirmation,
                $"{name}持续偏差超限：设定 {setpoint:F1}{unit}，实际 {actual:F1}{unit}，偏差 {actual - setpoint:F1}{unit}，限值 ±{limit:F1}{unit}。");

    /// <summary>
    /// One-sided check used for reflected power: only readings above the limit count, and a limit
    /// of zero or less disables the check.
    /// </summary>
    private ProcessMonitorResult? JudgeUpperLimit(
        IDictionary<string, Stopwatch> timers,
        string key,
        string name,
        double actual,
        double limit,
        string unit,
        TimeSpan confirmation)
        => limit <= 0
            ? null
            : Judge(
                timers,
                key,
                actual > limit,
                confirmation,
                $"{name}持续超限：实际 {actual:F1}{unit}，上限 {limit:F1}{unit}。");

    /// <summary>
    /// Timers are created on first use and are stopped and zeroed whenever the signal is back in
    /// bounds, so the window measures only continuous exceedance. Once the window is reached, every
    /// further exceeding sample also returns the failure, because the timer keeps running.
    /// </summary>
    private ProcessMonitorResult? Judge(
        IDictionary<string, Stopwatch> timers,
        string key,
        bool exceeded,
        TimeSpan confirmation,
        string message)
    {
        if (!timers.TryGetValue(key, out Stopwatch? timer))
        {
            timer = new Stopwatch();
            timers.Add(key, timer);
        }
        if (!exceeded)
        {
            timer.Reset();
            return null;
        }
        if (!timer.IsRunning) timer.Start();
        return timer.Elapsed >= confirmation
            ? Fail("DeviationConfirmed", message, retryable: true)
            : null;
    }

    private ProcessMonitorResult Fail(string code, string message, bool retryable)
    {
        _logger.Warn($"[VacPlasma] 过程监控失败: {code}: {message}");
        _alarms?.Raise(new AlarmRaiseRequest
        {
            AlarmId = $"VacPlasma.{code}",
            Category = "VacPlasma",
            Level = AlarmLevel.Critical,
            Source = new AlarmSource("Plugin.Process.VacPlasma", "Process", "Monitor"),
            Message = new AlarmMessage($"VacPlasma.{code}", message, null)
        });
        // The code is put in front of the message so callers can see which check failed.
        return new ProcessMonitorResult(false, retryable, $"{code}: {message}");
    }
}

/// <summary>
/// Passed carries no message and is not retryable, while each result built by Fail carries its code
/// and message.
/// </summary>
internal readonly record struct ProcessMonitorResult(
    bool Success,
    bool Retryable,
    string? ErrorMessage)
{
    public static ProcessMonitorResult Passed { get; } = new(true, false, null);
}
