/*
 * Holds the vacuum plasma defaults, bound from the "Process:VacPlasma" configuration section named
 * in CfgPath. Each property initializer supplies the value used when that section is missing.
 * Display attributes give every setting a label and a sort order, and some also give a group.
 * Range attributes declare the accepted bounds for the numeric settings that carry them.
 */
using System.ComponentModel.DataAnnotations;
using SDM.Core.Cfg;

namespace Plugin.Process.VacPlasma.Cfg;

/// <summary>SDM.Core.Cfg 强类型选项: CfgPath = Process:VacPlasma。
/// 配置节缺失时使用内嵌默认值。</summary>
[CfgPath("Process:VacPlasma")]
public sealed class Options
{
    /// <summary>
    /// Pump-down timeout in seconds, with declared bounds of 1 to 3600, so zero falls outside them.
    /// </summary>
    [Display(Name = "默认抽空超时 s", Order = 10)]
    [Range(1, 3600)]
    public double DefaultVacTimeoutSec { get; set; } = 60;

    /// <summary>
    /// Vent timeout in seconds, with the same 1 to 3600 bounds as pump-down.
    /// </summary>
    [Display(Name = "默认破空超时 s", Order = 20)]
    [Range(1, 3600)]
    public double DefaultVentTimeoutSec { get; set; } = 30;

    /// <summary>
    /// Seconds of settling after pressure is reached; unlike the timeouts, it declares no Range
    /// bounds.
    /// </summary>
    [Display(Name = "默认到压稳定 s", Order = 30)]
    public double DefaultSettleSec { get; set; } = 3;

    /// <summary>
    /// Written as a percentage, so the default 5 means five percent, not the fraction 0.05.
    /// </summary>
    [Display(Name = "气体稳定容差 %", Order = 40)]
    public double GasTolerancePercent { get; set; } = 5;

    // ===== 冷却 =====

    /// <summary>反应腔温度变量路径。</summary>
    [Display(Name = "腔体温度变量路径", GroupName = "冷却", Order = 50)]
    public string ChamberTempVariablePath { get; set; } = "Plasma/Temp/Chamber";

    /// <summary>默认冷却目标温度 (℃)。</summary>
    [Display(Name = "默认冷却目标 ℃", GroupName = "冷却", Order = 60)]
    [Range(0, 500)]
    public double DefaultCoolDownTargetC { get; set; } = 60;

    /// <summary>默认冷却允许时限 (s)。</summary>
    [Display(Name = "默认冷却时限 s", GroupName = "冷却", Order = 70)]
    [Range(0, 3600)]
    public double DefaultCoolDownTimeSec { get; set; } = 30;

    // ===== 匹配 / 反射功率 =====

    /// <summary>启用反射功率监视。</summary>
    [Display(Name = "启用反射功率监视", GroupName = "匹配", Order = 80)]
    public bool MatchingEnabled { get; set; } = true;

    /// <summary>反射功率上限 (W)。</summary>
    [Display(Name = "反射功率上限 W", GroupName = "匹配", Order = 90)]
    [Range(0, 10000)]
    public double MaxReflectedPowerW { get; set; } = 50;

    /// <summary>反射功率轮询周期 (ms)。</summary>
    [Display(Name = "反射功率轮询周期 ms", GroupName = "匹配", Order = 100)]
    [Range(50, 5000)]
    public int MatchingPollMs { get; set; } = 200;

    /// <summary>氮气破空阀到位稳定信号的键名。</summary>
    [Display(Name = "氮气破空阀稳定键", GroupName = "周期", Order = 110)]
    public string NitrogenVentValveKey { get; set; } = "nitrogenVentValve";
}
