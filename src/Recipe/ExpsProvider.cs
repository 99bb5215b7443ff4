/*
 * Declares the vacuum plasma product model as one definition object: its identity, recipe profile,
 * enabled capabilities, ordered process stages, run metrics with units and signal sources,
 * commissioning tasks and fault codes. Two private factories fill the repeated fields of tasks and
 * faults, so each list entry stays on one line.
 */
using SDM.Plugin.SDK.Exps;

namespace Plugin.Process.VacPlasma.Recipe;

/// <summary>真空等离子制造模型声明。</summary>
public sealed class ExpsProvider : IProductExpsProvider
{
    /// <summary>
    /// Initialized once, so every read of Def returns the same instance. Capabilities combines two
    /// flags with bitwise OR, enabling both the program editor and qualification.
    /// </summary>
    public ProductExpsDef Def { get; } = new()
    {
        ProductId = "VacuumPlasma",
        DisplayName = "真空等离子",
        IndustryPackIds = new[] { "3C" },
        RecipeProfileId = "VacuumPlasma",
        Capabilities = ProductExpsCapabilities.ProgramEditor | ProductExpsCapabilities.Qualification,
        ProcessStages = new[] { "上料", "腔体密封", "抽真空", "气体稳定", "等离子处理", "破真空", "下料" },
        RunMetrics = new[]
        {
            new ExpsMetricDef { MetricId = "ChamberPressure", DisplayName = "腔体压力", Unit = "Pa", Source = "Vacuum/Pressure" },
            new ExpsMetricDef { MetricId = "RfForwardPower", DisplayName = "正向功率", Unit = "W", Source = "Plasma/Power/Forward" },
            new ExpsMetricDef { MetricId = "RfReflectedPower", DisplayName = "反射功率", Unit = "W", Source = "Plasma/Power/Reflected" },
            new ExpsMetricDef { MetricId = "ProcessGasFlow", DisplayName = "工艺气体流量", Unit = "sccm", Source = "Gas/Flow" },
            new ExpsMetricDef { MetricId = "CycleTime", DisplayName = "循环时间", Unit = "s", Source = "Process/CycleTime" }
        },
        CommissioningTasks = new[]
        {
            Task("VacuumLeakCheck", "腔体密封与漏率检查", "Vacuum", true),
            Task("PumpDownTest", "抽真空与破真空测试", "Vacuum", true),
            Task("GasStability", "气体流量稳定性", "Gas", true),
            Task("RfPowerCalibration", "射频功率标定", "PlasmaPower", true),
            new() { TaskId = "RecipeDryRun", DisplayName = "配方空跑", Intent = "EditRecipe", TargetViewId = "Platform.Recipe", EquipmentRole = "Process", RequiredForCommissioning = true }
        },
        Faults = new[]
        {
            Fault("VacuumTimeout", "抽真空超时", "Vacuum"),
            Fault("PressureUnstable", "腔体压力不稳定", "Vacuum"),
            Fault("RfArc", "射频打火或反射功率过高", "PlasmaPower"),
            Fault("GasFlow", "工艺气体流量异常", "Gas"),
            Fault("ChamberInterlock", "腔门与安全联锁异常", "Chamber")
        }
    };

    /// <summary>
    /// Builds a commissioning task fixed to the Debug intent and the Platform.Maintenance view;
    /// only the id, display name, role and required flag vary. The recipe dry run is written out in
    /// full because it needs the EditRecipe intent and the Platform.Recipe view.
    /// </summary>
    private static ExpsTaskDef Task(string id, string name, string role, bool required) => new()
    {
        TaskId = id,
        DisplayName = name,
        Intent = "Debug",
        TargetViewId = "Platform.Maintenance",
        EquipmentRole = role,
        RequiredForCommissioning = required
    };

    /// <summary>
    /// Builds a fault entry from id, display name and equipment role; the roles reuse the task
    /// roles, such as Vacuum or Gas.
    /// </summary>
    private static ExpsFaultDef Fault(string id, string name, string role) => new()
    {
        FaultId = id,
        DisplayName = name,
        EquipmentRole = role
    };
}
