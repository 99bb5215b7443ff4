/*
 * The Chamber part turns its role configuration into references to separately configured parts
 * during OnInitialize: a pump, a gauge, a pressure controller, and lists of valves, gas lines,
 * power supplies and cylinders. It then builds snapshots and observation tags from the current
 * values of those parts. Until OnInitialize has run, the role properties are null or empty, and
 * GetSnapshot returns an Unknown snapshot behind its IsInitialized check. Every role parameter
 * must be present in Params, even when its value is empty. An empty single-role path leaves that
 * role null, while list roles are semicolon-separated and reject duplicates. The chamber state is
 * not stored; it is inferred on each snapshot from whether the pump is running and from the gauge
 * pressure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;

namespace Plugin.Process.VacPlasma.Equipment;

/// <summary>
/// 腔体只维护角色配置和事实观察；真空泵、真空计、压力控制器、阀、气路、电源和气缸是它引用的独立部件。
/// </summary>
public sealed class Chamber : PartBase, IVacChamber
{
    /// <summary>压力不低于该值时视为大气状态。</summary>
    private const double AtmosphereThresholdPa = 80000;

    /// <summary>
    /// Null until RecordLeakCheck is first called; each later call overwrites the previous result.
    /// </summary>
    public VacLeakCheckResult? LastLeakCheck { get; private set; }

    public void RecordLeakCheck(VacLeakCheckResult result) => LastLeakCheck = result;

    /// <summary>
    /// Null when the role path is configured as empty, and before initialization.
    /// </summary>
    public IVacPump? VacuumPump { get; private set; }
    public IVacGauge? VacuumGauge { get; private set; }
    public IPressureCtrl? PressureController { get; private set; }

    protected override void OnInitialize()
    {
        // The nameof string is the Params key that must be present, while the property value is
        // the path that is actually resolved.
        VacuumPump = ResolveRole<IVacPump>(nameof(VacuumPumpPath), VacuumPumpPath);
        VacuumGauge = ResolveRole<IVacGauge>(nameof(VacuumGaugePath), VacuumGaugePath);
        PressureController = ResolveRole<IPressureCtrl>(nameof(PressureControllerPath), PressureControllerPath);
        Valves = ResolveRoles<IProcessValve>(nameof(ValvePaths), ValvePaths);
        GasLines = ResolveRoles<IMassFlowCtrl>(nameof(GasLinePaths), GasLinePaths);
        PowerSupplies = ResolveRoles<IPlasmaPowerSupply>(nameof(PowerSupplyPaths), PowerSupplyPaths);
        Cylinders = ResolveRoles<ICylinder>(nameof(CylinderPaths), CylinderPaths);

        // Collects the resolved parts in the order pump, gauge, controller, valves, gas lines,
        // power supplies, cylinders; null single roles are skipped.
        var referenced = new List<IPart>();
        if (VacuumPump != null) referenced.Add(VacuumPump);
        if (VacuumGauge != null) referenced.Add(VacuumGauge);
        if (PressureController != null) referenced.Add(PressureController);
        referenced.AddRange(Valves);
        referenced.AddRange(GasLines);
        referenced.AddRange(PowerSupplies);
        referenced.AddRange(Cylinders);
        ReferencedParts = referenced.AsReadOnly();
        // ChildResources lists the chamber's own descendant paths first, then the referenced part
        // paths. Duplicates are dropped case-insensitively, so a referenced part that is also a
        // child (for example "Ch1/Gauge" versus "ch1/gauge") appears once, at its descendant
        // position.
        var resources = new List<string>();
        var resourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in Descendants(this))
        {
            if (resourceIds.Add(part.Path)) resources.Add(part.Path);
        }
        foreach (var part in referenced)
        {
            if (resourceIds.Add(part.Path)) resources.Add(part.Path);
        }

        ChildResources = resources.AsReadOnly();
    }

    /// <summary>
    /// A path that is empty after trimming yields null, meaning the capability is not installed;
    /// any other path is looked up through Parts.GetRequired&lt;T&gt;.
    /// </summary>
    private T? ResolveRole<T>(string parameter, string configuredPath) where T : class
    {
        var path = ReadRoleConfiguration(parameter, configuredPath);
        return path.Length == 0 ? null : Parts.GetRequired<T>(path);
    }

    /// <summary>
    /// The configured text is trimmed, then split on ';', with empty pieces removed and each piece
    /// trimmed, so "V1; ;V2 ;" yields V1 and V2 in configuration order. Whitespace-only
    /// configuration yields an empty list.
    /// </summary>
    private IReadOnlyList<T> ResolveRoles<T>(string parameter, string configuredPath) where T : class
    {
        var roles = new List<T>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in ReadRoleConfiguration(parameter, configuredPath).Split(
                     ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Duplicates are compared case-insensitively, so "V1;v1" throws here before the second
            // entry is looked up.
            if (!ids.Add(path)) throw new InvalidOperationException($"腔体 {Path} 的 {parameter} 重复引用部件 {path}。");
            roles.Add(Parts.GetRequired<T>(path));
        }

        return roles.AsReadOnly();
    }

    /// <summary>
    /// Presence is checked against the Params keys, so an omitted role is an error and not an
    /// uninstalled one. The returned value comes from the configuredPath argument, trimmed.
    /// </summary>
    private string ReadRoleConfiguration(string parameter, string configuredPath)
    {
        if (!Params.ContainsKey(parameter))
            throw new InvalidOperationException($"腔体 {Path} 缺少角色配置 {parameter}；未安装的能力也需显式填写空值。");
        return configuredPath.Trim();
    }

    /// <summary>
    /// A new tag array is built on each read. Each tag's getter calls GetSnapshot when it is read,
    /// so values are live and every read builds a full snapshot. The busy and currentAction tags
    /// always report false and an empty string.
    /// </summary>
    public IReadOnlyList<PartVariable> Variables => new[]
    {
        PartObservation.DeviceTag("vacChamber", Key, "state", "状态", PartVariableType.Number, () => (int)(GetSnapshot().State)),
        PartObservation.DeviceTag("vacChamber", Key, "pressurePa", "压力", PartVariableType.Real, () => GetSnapshot().ChamberPressure.Pascal),
        PartObservation.DeviceTag("vacChamber", Key, "pressureValid", "压力有效", PartVariableType.Boolean, () => GetSnapshot().IsPressureValid),

        PartObservation.DeviceTag("vacChamber", Key, "busy", "忙碌", PartVariableType.Boolean, () => false),
        PartObservation.DeviceTag("vacChamber", Key, "currentAction", "当前动作", PartVariableType.String, () => string.Empty)
    };

    public VacChamberSnapshot GetSnapshot()
    {
        // Before initialization: Unknown state, zero pressure, pressure invalid, no pump or
        // controller, and empty valve, gas line and power supply lists.
        if (!IsInitialized)
        {
            return new VacChamberSnapshot(
                VacChamberState.Unknown,
                Pressure.Zero,
                false,
                null,
                Array.Empty<VacValveSnapshot>(),
                null,
                Array.Empty<VacGasLineSnapshot>(),
                Array.Empty<VacPowerSupplySnapshot>());
        }

        // The role references are read once into locals, so the pressure, the state and the pump
        // snapshot all come from the same references.
        var gauge = VacuumGauge;
        // Pressure is valid only when a gauge is configured and reports IsValid; otherwise it is
        // reported as zero.
        var pressureValid = gauge?.IsValid == true;
        var pressure = pressureValid ? gauge!.Pressure : Pressure.Zero;
        // A negative reading from a valid gauge is downgraded; for example, -5 Pa becomes invalid
        // at 0 Pa, so InferState gives Unknown unless the pump is running.
        if (pressure.Pascal < 0) (pressureValid, pressure) = (false, Pressure.Zero);

        var pump = VacuumPump;
        var controller = PressureController;
        return new VacChamberSnapshot(
            InferState(pressureValid, pressure, pump),
            pressure,
            pressureValid,
            pump == null ? null : new VacPumpSnapshot(pump.Key, pump.DisplayName, pump.State, pump.IsRunning),
            CreateValveSnapshots(),
            controller == null ? null : new VacPressureControlSnapshot(controller.Key, controller.DisplayName, controller.Mode, controller.PositionPercent, controller.PressureSetpoint),
            CreateGasLineSnapshots(),
            CreatePowerSupplySnapshots());
    }

    /// <summary>
    /// The checks run in order. A running pump gives Evacuating, even with an invalid gauge; a null
    /// pump never counts as running. Otherwise an invalid pressure gives Unknown. Otherwise 80000
    /// Pa or more gives Atmosphere (101325 Pa → Atmosphere, 79999 Pa → Vacuum).
    /// </summary>
    private VacChamberState InferState(bool pressureValid, Pressure pressure, IVacPump? pump)
    {
        if (pump?.IsRunning == true)
        {
            return VacChamberState.Evacuating;
        }
        if (!pressureValid)
        {
            return VacChamberState.Unknown;
        }

        return pressure.Pascal >= AtmosphereThresholdPa ? VacChamberState.Atmosphere : VacChamberState.Vacuum;
    }

    /// <summary>
    /// One snapshot per valve, in the order of Valves.
    /// </summary>
    private List<VacValveSnapshot> CreateValveSnapshots()
    {
        var snapshots = new List<VacValveSnapshot>();
        foreach (var valve in Valves)
        {
            snapshots.Add(new VacValveSnapshot(valve.Key, valve.DisplayName, valve.State, valve.IsOpen));
        }
        return snapshots;
    }

    private List<VacGasLineSnapshot> CreateGasLineSnapshots()
    {
        var snapshots = new List<VacGasLineSnapshot>();
        foreach (var line in GasLines)
        {
            snapshots.Add(new VacGasLineSnapshot(
                line.Key,
                line.DisplayName,
                line.RequestedFlow,
                line.ActualFlow,
                line.IsValveOpen,
                line.Key));
        }
        return snapshots;
    }

    private List<VacPowerSupplySnapshot> CreatePowerSupplySnapshots()
    {
        var snapshots = new List<VacPowerSupplySnapshot>();
        foreach (var power in PowerSupplies)
        {
            snapshots.Add(new VacPowerSupplySnapshot(
                power.Key,
                power.DisplayName,
                power.State,
                power.RequestedPower,
                power.ActualPower,
                power.ReflectedPower,
                power.State != PlasmaPowerSupplyState.Fault));
        }
        return snapshots;
    }

    /// <summary>
    /// A depth-first pre-order walk: each child is yielded before its own descendants, and the
    /// starting part itself is not included.
    /// </summary>
    private static IEnumerable<PartBase> Descendants(PartBase part)
    {
        foreach (var child in part.Children)
        {
            yield return child;
            foreach (var grandChild in Descendants(child)) yield return grandChild;
        }
    }

    /// <summary>
    /// The single-role path properties pass false as the second PartReference argument; the four
    /// list-role properties pass true and hold semicolon-separated paths.
    /// </summary>
    [DefaultValue("")]
    [Display(Name = "真空泵", GroupName = "腔体部件", Order = 0)]
    [PartReference(typeof(IVacPump), false)]
    public string VacuumPumpPath { get; private set; } = string.Empty;

    [DefaultValue("")]
    [Display(Name = "真空计", GroupName = "腔体部件", Order = 1)]
    [PartReference(typeof(IVacGauge), false)]
    public string VacuumGaugePath { get; private set; } = string.Empty;

    [DefaultValue("")]
    [Display(Name = "压力控制器", GroupName = "腔体部件", Order = 2)]
    [PartReference(typeof(IPressureCtrl), false)]
    public string PressureControllerPath { get; private set; } = string.Empty;

    [DefaultValue("")]
    [Display(Name = "工艺阀", GroupName = "腔体部件", Order = 3)]
    [PartReference(typeof(IProcessValve), true)]
    public string ValvePaths { get; private set; } = string.Empty;

    [DefaultValue("")]
    [Display(Name = "气路", GroupName = "腔体部件", Order = 4)]
    [PartReference(typeof(IMassFlowCtrl), true)]
    public string GasLinePaths { get; private set; } = string.Empty;

    [DefaultValue("")]
    [Display(Name = "电源", GroupName = "腔体部件", Order = 5)]
    [PartReference(typeof(IPlasmaPowerSupply), true)]
    public string PowerSupplyPaths { get; private set; } = string.Empty;

    [DefaultValue("")]
    [Display(Name = "气缸", GroupName = "腔体部件", Order = 6)]
    [PartReference(typeof(ICylinder), true)]
    public string CylinderPaths { get; private set; } = string.Empty;

    /// <summary>
    /// Empty until OnInitialize fills it.
    /// </summary>
    public IReadOnlyList<string> ChildResources { get; private set; } = Array.Empty<string>();

    public IReadOnlyList<IProcessValve> Valves { get; private set; } = Array.Empty<IProcessValve>();
    public IReadOnlyList<IMassFlowCtrl> GasLines { get; private set; } = Array.Empty<IMassFlowCtrl>();
    public IReadOnlyList<IPlasmaPowerSupply> PowerSupplies { get; private set; } = Array.Empty<IPlasmaPowerSupply>();
    /// <summary>
    /// Cylinders do not appear in any snapshot, but they are included in ReferencedParts and
    /// ChildResources.
    /// </summary>
    internal IReadOnlyList<ICylinder> Cylinders { get; private set; } = Array.Empty<ICylinder>();

    /// <summary>
    /// The explicit interface implementation forwards to the base Reference.
    /// </summary>
    string IEquipmentCapability.Reference => base.Reference;
}
