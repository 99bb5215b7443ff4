/*
 * Builds recipe field keys for vacuum plasma parameters. Fixed keys sit under the vacplasma
 * prefix. Per-device keys place a trimmed device key between a prefix and a suffix. The common
 * step, name, remarks and enabled fields are forwarded unchanged to RecipeFieldKeys. IsGasFlow and
 * IsPowerWatts recognise per-device keys by prefix and suffix alone.
 */
using System;
using SDM.Equipment.Capabilities;
using SDM.Process.Models;

namespace Plugin.Process.VacPlasma.Recipe;

// 子插件通用字段之外的真空等离子扩展字段。
internal static class VacPlasmaRecipeFieldKeys
{
    private const string GasPrefix = "vacplasma.gas.";
    private const string GasSuffix = ".flow";
    private const string PowerPrefix = "vacplasma.power.";
    private const string PowerSuffix = ".watts";
    private const string GasMonitorPrefix = "vacplasma.monitor.gas.";
    private const string PowerMonitorPrefix = "vacplasma.monitor.power.";
    // 通用字段直接沿用主程序定义。
    public static RecipeFieldKey Step => RecipeFieldKeys.Step;
    public static RecipeFieldKey Name => RecipeFieldKeys.Name;
    public static RecipeFieldKey Remarks => RecipeFieldKeys.Remarks;
    public static RecipeFieldKey Enabled => RecipeFieldKeys.Enabled;

    /// <summary>
    /// For example, GasFlow(" MFC1 ") produces "vacplasma.gas.MFC1.flow".
    /// </summary>
    public static RecipeFieldKey GasFlow(string deviceKey)
        => new(GasPrefix + RequireSegment(deviceKey, "deviceKey") + GasSuffix);

    /// <summary>
    /// Uses the key's Value, so a supply key "RF1" produces "vacplasma.power.RF1.watts".
    /// </summary>
    public static RecipeFieldKey PowerWatts(PowerSupplyKey deviceKey)
        => new(PowerPrefix + RequireSegment(deviceKey.Value, "deviceKey") + PowerSuffix);

    /// <summary>
    /// Monitor keys use their own prefix, so "vacplasma.monitor.gas.MFC1.deviationSccm" does not
    /// start with the gas prefix and IsGasFlow returns false for it.
    /// </summary>
    public static RecipeFieldKey GasDeviation(string deviceKey)
        => new(GasMonitorPrefix + RequireSegment(deviceKey, "deviceKey") + ".deviationSccm");

    public static RecipeFieldKey ForwardPowerDeviation(PowerSupplyKey deviceKey)
        => new(PowerMonitorPrefix + RequireSegment(deviceKey.Value, "deviceKey") + ".forwardDeviationWatts");

    /// <summary>
    /// Shares PowerMonitorPrefix with ForwardPowerDeviation; the two keys differ only in their
    /// trailing segment.
    /// </summary>
    public static RecipeFieldKey ReflectedPowerLimit(PowerSupplyKey deviceKey)
        => new(PowerMonitorPrefix + RequireSegment(deviceKey.Value, "deviceKey") + ".reflectedLimitWatts");

    /// <summary>
    /// The comparison is ordinal and case-sensitive, and the middle segment is not inspected, so
    /// "VacPlasma.gas.X.flow" is not recognised.
    /// </summary>
    public static bool IsGasFlow(RecipeFieldKey key) => key.Value.StartsWith(GasPrefix, StringComparison.Ordinal)
        && key.Value.EndsWith(GasSuffix, StringComparison.Ordinal);

    public static bool IsPowerWatts(RecipeFieldKey key) => key.Value.StartsWith(PowerPrefix, StringComparison.Ordinal)
        && key.Value.EndsWith(PowerSuffix, StringComparison.Ordinal);

    /// <summary>
    /// Null, empty or whitespace values throw ArgumentException naming deviceKey. Other values are
    /// trimmed but not otherwise checked, so a segment may itself contain dots.
    /// </summary>
    private static string RequireSegment(string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("设备稳定键不能为空。", paramName);
        return value.Trim();
    }

    /// <summary>
    /// These fixed keys are created once, and each read returns the same instance; the common
    /// fields above instead read RecipeFieldKeys on every access.
    /// </summary>
    public static RecipeFieldKey RecipeType { get; } = new("vacplasma.meta.recipeType");
    public static RecipeFieldKey AssignedCodes { get; } = new("vacplasma.meta.assignedCodes");
    public static RecipeFieldKey TargetPressure { get; } = new("vacplasma.vacuum.targetPressure");
    public static RecipeFieldKey VacuumSettleSeconds { get; } = new("vacplasma.vacuum.settleSeconds");
    public static RecipeFieldKey SlowPumpThreshold { get; } = new("vacplasma.vacuum.slowPumpThreshold");
    public static RecipeFieldKey SlowPumpPosition { get; } = new("vacplasma.vacuum.slowPumpPosition");
    public static RecipeFieldKey FastPumpPosition { get; } = new("vacplasma.vacuum.fastPumpPosition");
    public static RecipeFieldKey CyclePurgeCount { get; } = new("vacplasma.vacuum.cyclePurgeCount");
    public static RecipeFieldKey VentFlow { get; } = new("vacplasma.vacuum.ventFlow");
    public static RecipeFieldKey GasStabilizeSeconds { get; } = new("vacplasma.timing.gasStabilizeSeconds");
    public static RecipeFieldKey PowerStabilizeSeconds { get; } = new("vacplasma.timing.powerStabilizeSeconds");
    public static RecipeFieldKey StepDurationSeconds { get; } = new("vacplasma.timing.stepDurationSeconds");
    public static RecipeFieldKey CoolTarget { get; } = new("vacplasma.temperature.coolTarget");
    public static RecipeFieldKey CoolTimeoutSeconds { get; } = new("vacplasma.timing.coolTimeoutSeconds");
    public static RecipeFieldKey PreGasRelease { get; } = new("vacplasma.control.preGasRelease");
    public static RecipeFieldKey NitrogenVent { get; } = new("vacplasma.control.nitrogenVent");
    public static RecipeFieldKey MaxRetryCount { get; } = new("vacplasma.control.maxRetryCount");
    public static RecipeFieldKey DeviationConfirmSeconds { get; } = new("vacplasma.monitor.deviationConfirmSeconds");
    public static RecipeFieldKey ChamberPressureLow { get; } = new("vacplasma.monitor.chamberPressureLowPa");
    public static RecipeFieldKey ChamberPressureHigh { get; } = new("vacplasma.monitor.chamberPressureHighPa");
}
