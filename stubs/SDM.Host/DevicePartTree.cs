// Stand-in for the host's device tree: builds the parts of a machine definition, the plug-in's part
// types through its IPartTypeProvider and the simulated ones through the host's own, initializes them,
// and binds the host's configured chamber actions to each VacChamber.
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;

namespace SDM.Host;

public sealed class DevicePartTree : IDevicePartTree
{
    private static readonly PartTypeDescriptor[] SimulatedTypes =
    [
        new("VacPump", typeof(SimPump), "模拟真空泵"),
        new("VacGauge", typeof(SimGauge), "模拟真空计"),
        new("PressureController", typeof(SimPressureController), "模拟压力控制器"),
        new("ProcessValve", typeof(SimValve), "模拟工艺阀"),
        new("MassFlowController", typeof(SimMassFlowController), "模拟质量流量计"),
        new("PlasmaPowerSupply", typeof(SimPowerSupply), "模拟射频电源"),
        new("Cylinder", typeof(SimCylinder), "模拟气缸"),
    ];

    public DevicePartTree(MachineDefinition definition, IEnumerable<IPartTypeProvider> providers)
    {
        var types = providers.SelectMany(provider => provider.PartTypes).Concat(SimulatedTypes).ToArray();
        var parts = new List<PartBase>();
        var tree = new PartTree(parts);
        foreach (var item in definition.Parts)
        {
            var type = types.FirstOrDefault(candidate => string.Equals(candidate.TypeName, item.Type, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"未知部件类型 {item.Type}（{item.Path}）。");
            var part = (PartBase)Activator.CreateInstance(type.PartType)!;
            part.Configure(tree, item.Path, item.DisplayName, item.Params);
            parts.Add(part);
        }
        foreach (var part in parts)
        {
            var parent = part.Path.Contains('/') ? part.Path[..part.Path.LastIndexOf('/')] : null;
            parts.FirstOrDefault(candidate => string.Equals(candidate.Path, parent, StringComparison.OrdinalIgnoreCase))?.AddChild(part);
        }
        foreach (var part in parts) part.Initialize();
        foreach (var chamber in tree.PartsOfType<IVacChamber>()) new ChamberActions(chamber, definition.Simulation).Bind();
        Tree = tree;
    }

    public PartTree? Tree { get; }
}
