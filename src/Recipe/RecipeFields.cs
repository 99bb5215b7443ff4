/*
 * Builds the vacuum/plasma recipe's field definitions and display groups. Create starts from a
 * fixed list of process fields. It then adds a flow setpoint and a deviation threshold for each
 * chamber gas line, and a power setpoint, a forward-deviation threshold and a reflected-power
 * limit for each power supply. Finally it links selected fields to live variables on the chamber
 * or its devices. CreateGroups turns the group ids those fields use into ordered group
 * definitions, and every field passes through Field, which sets the numeric-only options.
 */
using System;
using System.Globalization;
using System.Linq;
using SDM.Equipment.Capabilities;
using SDM.Process.Models;
using SDM.Variable.Models;

namespace Plugin.Process.VacPlasma.Recipe;

internal static class RecipeFields
{
    /// <summary>
    /// ProcessFields returns a new list on each call, and the definitions in it are mutable. The
    /// Add step below rewrites ProcessValueVariable on some of them, so it runs only after every
    /// field has been added.
    /// </summary>
    public static IReadOnlyList<RecipeField> Create(IVacChamber chamber)
    {
        ArgumentNullException.ThrowIfNull(chamber);
        var fields = ProcessFields();
        // Grid order comes from the line index: the second gas line (index 1) gets flow order 210
        // and deviation order 610, and both use GasColors[1].
        for (var index = 0; index < chamber.GasLines.Count; index++)
        {
            var gas = chamber.GasLines[index];
            var name = DisplayName(gas.DisplayName, gas.Key);
            fields.Add(Number(VacPlasmaRecipeFieldKeys.GasFlow(gas.Key), name, "gas", "sccm", 200 + index * 10, 0d, 10000d, GasColors[index % GasColors.Length], "腔体气路：" + name));
            fields.Add(Number(VacPlasmaRecipeFieldKeys.GasDeviation(gas.Key), name + "流量偏差", "monitor", "sccm", 600 + index * 10, 0d, 10000d, GasColors[index % GasColors.Length], name + "持续偏差阈值", defaultValue: 5d));
        }
        for (var index = 0; index < chamber.PowerSupplies.Count; index++)
        {
            var power = chamber.PowerSupplies[index];
            var name = DisplayName(power.DisplayName, power.Key.ToString());
            fields.Add(Number(VacPlasmaRecipeFieldKeys.PowerWatts(power.Key), name, "power", "W", 300 + index * 10, 0d, 10000d, PowerColors[index % PowerColors.Length], "腔体电源：" + name));
            // Deviation and reflected-limit orders step by 20 so each supply's pair stays
            // adjacent: index 1 gives 670 and 671, index 2 gives 690 and 691.
            fields.Add(Number(VacPlasmaRecipeFieldKeys.ForwardPowerDeviation(power.Key), name + "正向功率偏差", "monitor", "W", 650 + index * 20, 0d, 10000d, PowerColors[index % PowerColors.Length], name + "持续正向功率偏差阈值", defaultValue: 12d));
            fields.Add(Number(VacPlasmaRecipeFieldKeys.ReflectedPowerLimit(power.Key), name + "反射功率上限", "monitor", "W", 651 + index * 20, 0d, 10000d, PowerColors[index % PowerColors.Length], name + "持续反射功率阈值", defaultValue: 8d));
        }
        // Only target pressure, gas flow, power and reflected limit are linked to a process value;
        // target pressure reads the chamber's own pressurePa variable, and all other fields keep
        // the empty path set by Field.
        Add(VacPlasmaRecipeFieldKeys.TargetPressure, chamber, "pressurePa");
        foreach (var gas in chamber.GasLines)
            Add(VacPlasmaRecipeFieldKeys.GasFlow(gas.Key), gas, "actualSccm");
        foreach (var power in chamber.PowerSupplies)
        {
            Add(VacPlasmaRecipeFieldKeys.PowerWatts(power.Key), power, "forwardPower");
            Add(VacPlasmaRecipeFieldKeys.ReflectedPowerLimit(power.Key), power, "reflectedPower");
        }
        return fields;

        // Stores the path of the device variable whose path ends in "/" plus the property name. A
        // device that is not an IPartObservation, or has no matching variable, gets an empty path,
        // and more than one match makes SingleOrDefault throw. First throws if no field has the
        // key and, with duplicate keys, updates only the first.
        void Add(RecipeFieldKey key, object device, string property)
        {
            var path = (device as SDM.Equipment.Parts.IPartObservation)?.Variables
                .SingleOrDefault(variable => variable.Path.EndsWith("/" + property, StringComparison.Ordinal))?.Path;
            fields.First(field => field.Definition.Key == key).Definition.ProcessValueVariable = string.IsNullOrWhiteSpace(path)
                ? VariablePath.Empty
                : new VariablePath(path);
        }
    }

    /// <summary>
    /// Yields a group only for ids some field uses, compared without regard to case, always in the
    /// fixed order below whatever the input order; duplicates collapse in the set, and ids with no
    /// branch here, such as meta, yield no group.
    /// </summary>
    public static IEnumerable<GroupDef> CreateGroups(
        IEnumerable<string> groupIds)
    {
        var used = groupIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (used.Contains("vacuum")) yield return Group("vacuum", "真空", 20, "Vacuum");
        if (used.Contains("gas")) yield return Group("gas", "气体", 30, "Gas");
        if (used.Contains("power")) yield return Group("power", "功率", 40, "Power");
        if (used.Contains("time")) yield return Group("time", "时间", 42, "Timer");
        if (used.Contains("temperature")) yield return Group("temperature", "温度与冷却", 44, "Temperature");
        if (used.Contains("runtime")) yield return Group("runtime", "运行参数", 45, "Settings");
        if (used.Contains("control")) yield return Group("control", "周期控制", 46, "Settings");
        if (used.Contains("monitor")) yield return Group("monitor", "过程监控", 47, "Monitoring");
    }

    /// <summary>
    /// Fixed fields shared by every chamber. Number defaults to KeyType.System unless KeyType.User
    /// is passed, and it formats defaultValue with the invariant culture, so the stored default has
    /// the same form in every locale.
    /// </summary>
    private static List<RecipeField> ProcessFields() =>
    [
        Field(VacPlasmaRecipeFieldKeys.RecipeType, "配方类型", "meta",
            KeyType.User, FieldType.String, "", order: 30),
        Field(VacPlasmaRecipeFieldKeys.AssignedCodes, "适配编码", "meta",
            KeyType.User, FieldType.String, "", order: 40),
        Number(VacPlasmaRecipeFieldKeys.TargetPressure, "目标压力", "vacuum", "Pa", 100, 0, 101325d, "#4B8DF8"),
        Number(VacPlasmaRecipeFieldKeys.VacuumSettleSeconds, "到压稳定", "vacuum", "s", 120, 0, 600, keyType: KeyType.User),
        Number(VacPlasmaRecipeFieldKeys.SlowPumpThreshold, "慢抽门槛", "vacuum", "Pa", 130, 0, 101325, keyType: KeyType.User),
        Number(VacPlasmaRecipeFieldKeys.SlowPumpPosition, "慢抽开度", "vacuum", "%", 140, 0, 100, keyType: KeyType.User),
        Number(VacPlasmaRecipeFieldKeys.FastPumpPosition, "快抽开度", "vacuum", "%", 150, 0, 100, keyType: KeyType.User),
        Number(VacPlasmaRecipeFieldKeys.CyclePurgeCount, "循环吹扫次数", "vacuum", "", 180, 0, 50, keyType: KeyType.User),
        Number(VacPlasmaRecipeFieldKeys.VentFlow, "破空流量", "vacuum", "sccm", 450, 0, 10000, "#48C9B0"),
        Number(VacPlasmaRecipeFieldKeys.GasStabilizeSeconds, "气体稳定时间", "time", "s", 510, 0, 3600, "#27AE60"),
        Number(VacPlasmaRecipeFieldKeys.PowerStabilizeSeconds, "功率稳定时间", "time", "s", 500, 0, 3600, "#16A085"),
        Number(VacPlasmaRecipeFieldKeys.StepDurationSeconds, "工艺保持时间", "time", "s", 520, 0, 3600, "#BDC3C7", role: RecipeFieldRole.StepDuration),
        Number(VacPlasmaRecipeFieldKeys.CoolTarget, "降温目标", "temperature", "℃", 740, 0, 1500, "#5DADE2"),
        Number(VacPlasmaRecipeFieldKeys.CoolTimeoutSeconds, "冷却时间", "runtime", "s", 750, 0, 3600, keyType: KeyType.User),
        Boolean(VacPlasmaRecipeFieldKeys.PreGasRelease, "提前放气", "control", 760, "抽真空开始前先按本步气体设定通气"),
        Boolean(VacPlasmaRecipeFieldKeys.NitrogenVent, "氮气破空", "control", 770, "结束破空时同步打开氮气阀"),
        Number(VacPlasmaRecipeFieldKeys.MaxRetryCount, "异常重试次数", "control", "次", 780, 0, 5, keyType: KeyType.User, defaultValue: 1),
        Number(VacPlasmaRecipeFieldKeys.DeviationConfirmSeconds, "偏差确认时间", "monitor", "s", 590, 0.1, 120, keyType: KeyType.User, defaultValue: 10),
        Number(VacPlasmaRecipeFieldKeys.ChamberPressureLow, "腔体压力下限", "monitor", "Pa", 700, 0, 101325),
        Number(VacPlasmaRecipeFieldKeys.ChamberPressureHigh, "腔体压力上限", "monitor", "Pa", 710, 0, 101325)
    ];

    /// <summary>
    /// Boolean fields are always user-keyed, carry no unit, range or color, and default to "false"
    /// because no default value reaches Field.
    /// </summary>
    private static RecipeField Boolean(RecipeFieldKey key, string name, string groupId, int order, string description) =>
        Field(key, name, groupId, KeyType.User, FieldType.Bool, string.Empty, order, description: description);

    private static RecipeField Number(RecipeFieldKey key, string name, string groupId, string unit, int order,
        double min, double max, string color = "", string description = "", KeyType keyType = KeyType.System,
        RecipeFieldRole role = RecipeFieldRole.Normal, double defaultValue = 0) =>
        Field(key, name, groupId, keyType, FieldType.Double, unit, order, min, max, color, description,
            defaultValue: defaultValue.ToString(CultureInfo.InvariantCulture), role: role);

    /// <summary>
    /// The setpoint variable is always "Recipe/" followed by the key value, and the process value
    /// starts empty; only Create fills it in. A null defaultValue falls back to "false" for Bool,
    /// "0" for Double and an empty string otherwise.
    /// </summary>
    private static RecipeField Field(
        RecipeFieldKey key,
        string name,
        string groupId,
        KeyType keyType,
        FieldType type,
        string unit,
        int order,
        double? min = null,
        double? max = null,
        string color = "",
        string description = "",
        IReadOnlyList<string>? enumValues = null,
        string? defaultValue = null,
        RecipeFieldRole role = RecipeFieldRole.Normal)
    {
        // Only Double fields get two-decimal precision, a 0.1 step and a curve color; other types
        // get null for the first two and an empty color.
        var numeric = type == FieldType.Double;
        return new RecipeField(groupId, new RspCfgDef
        {
            GridOrder = order,
            Key = key,
            Role = role,
            DisplayName = name,
            DisplayNameEN = name,
            StepKeyType = keyType,
            Type = type,
            Precision = numeric ? 2 : null,
            Unit = unit,
            MinValue = min,
            MaxValue = max,
            Step = numeric ? 0.1 : null,
            IsEnabled = true,
            EnumValues = enumValues?.ToList(),
            SetpointVariable = new VariablePath("Recipe/" + key.Value),
            ProcessValueVariable = VariablePath.Empty,
            DefaultValue = defaultValue ?? (type == FieldType.Bool ? "false" : numeric ? "0" : string.Empty),
            Description = description,
            CurveColor = numeric ? color : string.Empty
        });
    }

    private static GroupDef Group(string id, string name, int order, string icon) =>
        new() { GroupId = id, Name = name, DisplayOrder = order, Icon = icon };

    /// <summary>
    /// Uses the key when the display name is null, empty or whitespace.
    /// </summary>
    private static string DisplayName(string displayName, string key) =>
        string.IsNullOrWhiteSpace(displayName) ? key : displayName;

    /// <summary>
    /// Colors are chosen by index modulo array length, so a ninth gas line reuses the first gas
    /// color and a fourth supply reuses the first power color.
    /// </summary>
    private static readonly string[] GasColors =
    [
        "#F5A623", "#E67E22", "#E74C3C", "#3498DB", "#5DADE2", "#9B59B6", "#8E44AD", "#BB8FCE"
    ];

    private static readonly string[] PowerColors = ["#E74C3C", "#C0392B", "#922B21"];
}
