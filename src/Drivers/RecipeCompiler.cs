/*
 * Turns a recipe step's numeric parameters into the ordered list of chamber operations and into
 * the specs and setpoints those operations use. A parameter counts only when its value is above
 * zero. Device-specific keys are derived from the keys of the gas lines and power supplies the
 * chamber actually has. Compile decides which operations apply. BuildPumpDown, BuildVent and
 * BuildCyclePurge fill in pressures, timeouts and settle times from the step, falling back to
 * Options. The target builders reject steps that set flow or power for devices the chamber lacks.
 */
using SDM.Equipment.Capabilities;
using Plugin.Process.VacPlasma.Cfg;
using Plugin.Process.VacPlasma.Recipe;
using SDM.Process.Models;

namespace Plugin.Process.VacPlasma.Drivers;

internal static class RecipeCompiler
{
    /// <summary>
    /// Ordering example: a step with a target pressure, one power setpoint and a purge count of 3
    /// yields CyclePurge, PumpDown, Process, CoolDown. The purge is inserted at the front after the
    /// other operations are added.
    /// </summary>
    public static IReadOnlyList<ChamberOpKind> Compile(RecipeStep step, IVacChamber chamber)
    {
        var operations = new List<ChamberOpKind>();
        if (RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.TargetPressure, 0) > 0)
            operations.Add(ChamberOpKind.PumpDown);
        if (chamber.GasLines.Any(device => RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.GasFlow(device.Key), 0) > 0) ||
            chamber.PowerSupplies.Any(device => RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.PowerWatts(device.Key), 0) > 0))
            operations.Add(ChamberOpKind.Process);
        // Hold is added only when Process is absent, giving a timed step when no gas or power is
        // set.
        if (RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.StepDurationSeconds, 0) > 0 &&
            !operations.Contains(ChamberOpKind.Process))
            operations.Add(ChamberOpKind.Hold);
        if (RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.CyclePurgeCount, 0) > 0)
            operations.Insert(0, ChamberOpKind.CyclePurge);
        // Vent is chosen only when nothing else applies, so a vent flow set alongside other
        // parameters does not add a Vent operation here.
        if (operations.Count == 0 &&
            RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.VentFlow, 0) > 0)
            operations.Add(ChamberOpKind.Vent);
        // Any positive power setpoint implies a cool-down even without explicit cool parameters;
        // gas flow alone does not.
        bool coolRequested =
            chamber.PowerSupplies.Any(device => RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.PowerWatts(device.Key), 0) > 0) ||
            RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.CoolTimeoutSeconds, 0) > 0 ||
            RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.CoolTarget, 0) > 0;
        if (coolRequested && !operations.Contains(ChamberOpKind.CoolDown))
            operations.Add(ChamberOpKind.CoolDown);
        // A step with no positive parameters is rejected instead of running an empty sequence.
        if (operations.Count == 0)
            throw new InvalidOperationException("工艺步骤没有有效执行参数：请设置当前腔体的抽气、气体、功率、保持时长或冷却参数。");
        return operations;
    }

    public static VacPumpDownSpec BuildPumpDown(RecipeStep step, Options options)
    {
        // The target defaults to 10 and is clamped to at least 0.1, so a zero or negative target
        // never reaches the spec, even when called through BuildCyclePurge.
        double target = Math.Max(0.1, RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.TargetPressure, 10));
        // The timeout comes only from options, so the step cannot override it; it is clamped to at
        // least 1 s below.
        double timeout = options.DefaultVacTimeoutSec;
        double settle = RecipeStepValues.GetDouble(
            step,
            VacPlasmaRecipeFieldKeys.VacuumSettleSeconds,
            options.DefaultSettleSec);
        // The slow-pump threshold and the valve positions stay null when the step omits them.
        return new VacPumpDownSpec(
            new Pressure(target),
            TimeSpan.FromSeconds(Math.Max(1, timeout)),
            TimeSpan.FromSeconds(Math.Max(0, settle)),
            GetOptionalPressure(step, VacPlasmaRecipeFieldKeys.SlowPumpThreshold),
            RecipeStepValues.GetOptionalDouble(step, VacPlasmaRecipeFieldKeys.SlowPumpPosition),
            RecipeStepValues.GetOptionalDouble(step, VacPlasmaRecipeFieldKeys.FastPumpPosition));
    }

    public static VacVentSpec BuildVent(RecipeStep step, Options options)
    {
        double timeout = options.DefaultVentTimeoutSec;
        double settle = RecipeStepValues.GetDouble(
            step,
            VacPlasmaRecipeFieldKeys.VacuumSettleSeconds,
            options.DefaultSettleSec);
        FlowRate? ventFlow = null;
        double sccm = RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.VentFlow, 0);
        if (sccm > 0)
        {
            ventFlow = new FlowRate(sccm);
        }
        // The vent target pressure is a fixed 90000 and is not taken from the step. The flow stays
        // null unless the step sets a positive vent flow.
        return new VacVentSpec(
            new Pressure(90000),
            TimeSpan.FromSeconds(Math.Max(1, timeout)),
            TimeSpan.FromSeconds(Math.Max(0, settle)),
            ventFlow);
    }

    public static VacCyclePurgeSpec BuildCyclePurge(
        RecipeStep step,
        Options options)
    {
        // The count defaults to 1 and is at least 1. Fractional values are truncated, so 2.7 gives
        // 2.
        int count = (int)Math.Max(1, RecipeStepValues.GetDouble(
            step,
            VacPlasmaRecipeFieldKeys.CyclePurgeCount,
            1));
        // Both halves are built from the same step values, so each cycle pumps to the step's
        // target pressure and vents with its vent flow.
        return new VacCyclePurgeSpec(
            count,
            BuildPumpDown(step, options),
            BuildVent(step, options));
    }

    public static IReadOnlyList<GasTarget> BuildGasTargets(RecipeStep step, IVacChamber chamber)
    {
        // Runs before the targets are built, so a positive setpoint for a device this chamber
        // lacks throws instead of being ignored.
        EnsureNoUnknownTargets(
            step,
            chamber.GasLines.Select(device => VacPlasmaRecipeFieldKeys.GasFlow(device.Key)),
            VacPlasmaRecipeFieldKeys.IsGasFlow,
            "气路");

        // Only lines with a positive flow become targets, in the chamber's line order; the same
        // holds for power supplies below.
        var targets = new List<GasTarget>();
        foreach (IMassFlowCtrl line in chamber.GasLines)
        {
            double flow = RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.GasFlow(line.Key), 0);
            if (flow > 0)
                targets.Add(new GasTarget(line, new FlowRate(flow)));
        }
        return targets;
    }

    public static IReadOnlyList<PowerTarget> BuildPowerSetpoints(RecipeStep step, IVacChamber chamber)
    {
        EnsureNoUnknownTargets(
            step,
            chamber.PowerSupplies.Select(device => VacPlasmaRecipeFieldKeys.PowerWatts(device.Key)),
            VacPlasmaRecipeFieldKeys.IsPowerWatts,
            "电源");

        var targets = new List<PowerTarget>();
        foreach (IPlasmaPowerSupply supply in chamber.PowerSupplies)
        {
            double watts = RecipeStepValues.GetDouble(step, VacPlasmaRecipeFieldKeys.PowerWatts(supply.Key), 0);
            if (watts > 0)
                targets.Add(new PowerTarget(supply, new Power(watts)));
        }
        return targets;
    }

    private static void EnsureNoUnknownTargets(
        RecipeStep step,
        IEnumerable<RecipeFieldKey> configuredKeys,
        Func<RecipeFieldKey, bool> belongsToDeviceKind,
        string deviceKind)
    {
        HashSet<RecipeFieldKey> configured = configuredKeys.ToHashSet();
        foreach (KeyValuePair<RecipeFieldKey, StepParam> item in step.StepParams)
        {
            // A key that names an absent device fails only when its value is positive, so zeroed
            // leftovers are tolerated.
            if (belongsToDeviceKind(item.Key) && !configured.Contains(item.Key) && RecipeStepValues.GetDouble(step, item.Key, 0) > 0)
                throw new InvalidOperationException($"配方中存在没有对应实际设备的{deviceKind}设定，请重新保存该配方。");
        }
    }

    private static Pressure? GetOptionalPressure(RecipeStep step, RecipeFieldKey key)
    {
        double? value = RecipeStepValues.GetOptionalDouble(step, key);
        // Unlike GetDouble, a missing value stays null instead of being replaced by a default.
        return value.HasValue ? new Pressure(value.Value) : null;
    }
}
