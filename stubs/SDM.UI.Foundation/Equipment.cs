// Stand-in for the host's SDK (SDM.Equipment, SDM.Motion): parts, capabilities, actions, operation gate
// and endpoints.
using System.Globalization;
using System.Reflection;
using SDM.Equipment.Actions;
using SDM.Equipment.Capabilities;

namespace SDM.Equipment.Parts
{
    public interface IPart
    {
        string Path { get; }
        string Key { get; }
        string DisplayName { get; }
    }

    public enum PartVariableType
    {
        Number,
        Real,
        Boolean,
        String,
    }

    public sealed record PartVariable(string Path, string DisplayName, PartVariableType Type, Func<object> Read);

    public interface IPartObservation
    {
        IReadOnlyList<PartVariable> Variables { get; }
    }

    public static class PartObservation
    {
        /// <summary>A device tag whose path is "deviceType/key/name".</summary>
        public static PartVariable DeviceTag(string deviceType, string key, string name, string displayName,
            PartVariableType type, Func<object> read) =>
            new($"{deviceType}/{key}/{name}", displayName, type, read);
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PartReferenceAttribute(Type capability, bool multiple) : Attribute
    {
        public Type Capability => capability;
        public bool Multiple => multiple;
    }

    public sealed record PartTypeDescriptor(string TypeName, Type PartType, string Description);

    public interface IPartTypeProvider
    {
        IReadOnlyList<PartTypeDescriptor> PartTypes { get; }
    }

    public interface IDevicePartTree
    {
        PartTree? Tree { get; }
    }

    public sealed class PartTree(IReadOnlyList<PartBase> parts)
    {
        public IReadOnlyList<PartBase> Parts => parts;

        public IEnumerable<T> PartsOfType<T>() => parts.OfType<T>();
    }

    public sealed class PartLookup(PartTree tree)
    {
        /// <summary>The part at the path; throws when it is absent or not a T.</summary>
        public T GetRequired<T>(string path) where T : class
        {
            var part = tree.Parts.FirstOrDefault(candidate => string.Equals(candidate.Path, path, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"部件 {path} 不存在。");
            return part as T ?? throw new InvalidOperationException($"部件 {path} 不是 {typeof(T).Name}。");
        }
    }

    public abstract class PartBase : IPart
    {
        private readonly List<PartBase> _children = [];
        private PartTree? _tree;

        public string Path { get; private set; } = string.Empty;
        public string Key { get; private set; } = string.Empty;
        public string DisplayName { get; private set; } = string.Empty;
        public string Reference => Path;

        /// <summary>The configured values; each name is the property it sets.</summary>
        public IReadOnlyDictionary<string, string> Params { get; private set; } = new Dictionary<string, string>();

        public PartLookup Parts => new(_tree ?? throw new InvalidOperationException($"部件 {Path} 不在设备树上。"));
        public IReadOnlyList<PartBase> Children => _children;
        public IReadOnlyList<IPart> ReferencedParts { get; protected set; } = [];
        public EquipmentActionSet Actions { get; } = new();
        public bool IsInitialized { get; private set; }
        public bool IsCurrent { get; internal set; } = true;

        public void Initialize()
        {
            OnInitialize();
            IsInitialized = true;
        }

        protected virtual void OnInitialize()
        {
        }

        public void EnsureInitialized()
        {
            if (!IsCurrent) throw new InvalidOperationException($"部件 {Path} 已退出运行。");
            if (!IsInitialized) throw new InvalidOperationException($"部件 {Path} 尚未初始化。");
        }

        internal void Configure(PartTree tree, string path, string displayName, IReadOnlyDictionary<string, string> parameters)
        {
            _tree = tree;
            Path = path;
            Key = path[(path.LastIndexOf('/') + 1)..];
            DisplayName = displayName;
            Params = parameters;
            foreach (var (name, value) in parameters)
            {
                var property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new InvalidOperationException($"部件 {path} 没有参数 {name}。");
                property.SetValue(this, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }

        internal void AddChild(PartBase child) => _children.Add(child);
    }
}

namespace SDM.Equipment.Actions
{
    public readonly record struct EquipmentActionKey(string Value);

    public sealed class EquipmentAction(EquipmentActionKey key, Func<object?, CancellationToken, Task<EqpCommandResult>> run)
    {
        public EquipmentActionKey Key => key;

        public Task<EqpCommandResult> ExecuteAsync(object? args, CancellationToken ct) => run(args, ct);
    }

    public sealed class EquipmentActionSet
    {
        private readonly Dictionary<EquipmentActionKey, EquipmentAction> _actions = [];

        public EquipmentAction GetRequired(EquipmentActionKey key) =>
            _actions.TryGetValue(key, out var action) ? action : throw new KeyNotFoundException($"没有配置动作 {key.Value}。");

        internal void Add(EquipmentAction action) => _actions[action.Key] = action;
    }

    public sealed record EvacuateArgs(double TargetPressurePa, int TimeoutSec, double SettleSec);

    public sealed record VentArgs(double TargetPressurePa, int TimeoutSec, double SettleSec);

    public sealed record PurgeArgs(int CycleCount, double TargetPressurePa, int TimeoutSec, double SettleSec);

    public sealed record LeakCheckArgs(double PumpTimeSec, double HoldSec, double TargetVacPa);
}

namespace SDM.Equipment.Capabilities
{
    using SDM.Equipment.Parts;

    public enum EqpCommandStatus
    {
        Succeeded,
        Rejected,
        Faulted,
        Timeout,
        Cancelled,
    }

    public sealed record EqpCommandResult(EqpCommandStatus Status, string Code, string Message, string Source, Exception? Exception = null)
    {
        public bool IsSuccess => Status == EqpCommandStatus.Succeeded;

        public static EqpCommandResult Succeeded(string source) => new(EqpCommandStatus.Succeeded, "Ok", string.Empty, source);

        public static EqpCommandResult Rejected(string source, string code, string message) =>
            new(EqpCommandStatus.Rejected, code, message, source);

        public static EqpCommandResult Faulted(string source, string code, string message, Exception? exception = null) =>
            new(EqpCommandStatus.Faulted, code, message, source, exception);
    }

    public readonly record struct Pressure(double Pascal)
    {
        public static Pressure Zero { get; } = new(0);
    }

    public readonly record struct FlowRate(double Sccm);

    public readonly record struct Power(double Watts);

    public readonly record struct PowerSupplyKey(string Value)
    {
        public override string ToString() => Value;
    }

    public enum VacChamberState { Unknown, Atmosphere, Evacuating, Vacuum, Fault }
    public enum PumpState { Stopped, Running, Fault }
    public enum ValveState { Closed, Open, Fault }
    public enum PressureControlMode { Position, Pressure }
    public enum PlasmaPowerSupplyState { Off, On, Fault }
    public enum CylinderState { Unknown, Extended, Retracted, Fault }

    public interface IEquipmentCapability : IPart
    {
        string Reference { get; }
    }

    public interface IVacPump : IEquipmentCapability
    {
        PumpState State { get; }
        bool IsRunning { get; }
    }

    public interface IVacGauge : IEquipmentCapability
    {
        Pressure Pressure { get; }
        bool IsValid { get; }
    }

    public interface IPressureCtrl : IEquipmentCapability
    {
        PressureControlMode Mode { get; }
        double PositionPercent { get; }
        Pressure PressureSetpoint { get; }
        ValueTask<EqpCommandResult> SetPositionAsync(double percent, CancellationToken ct);
        ValueTask<EqpCommandResult> SetPressureAsync(Pressure pressure, CancellationToken ct);
    }

    public interface IProcessValve : IEquipmentCapability
    {
        ValveState State { get; }
        bool IsOpen { get; }
        ValueTask<EqpCommandResult> OpenAsync(CancellationToken ct);
        ValueTask<EqpCommandResult> CloseAsync(CancellationToken ct);
    }

    public interface IMassFlowCtrl : IEquipmentCapability
    {
        FlowRate RequestedFlow { get; }
        FlowRate ActualFlow { get; }
        FlowRate MaximumFlow { get; }
        bool IsValveOpen { get; }
        ValueTask<EqpCommandResult> SetFlowAsync(FlowRate flow, CancellationToken ct);
        ValueTask<EqpCommandResult> CloseAsync(CancellationToken ct);
    }

    public interface IPlasmaPowerSupply : IEquipmentCapability
    {
        new PowerSupplyKey Key { get; }
        PlasmaPowerSupplyState State { get; }
        Power RequestedPower { get; }
        Power ActualPower { get; }
        Power ReflectedPower { get; }
        Power MaximumPower { get; }
        ValueTask<EqpCommandResult> SetPowerAsync(Power power, CancellationToken ct);
        ValueTask<EqpCommandResult> EnableAsync(CancellationToken ct);
        ValueTask<EqpCommandResult> DisableAsync(CancellationToken ct);
    }

    public interface ICylinder : IEquipmentCapability
    {
        CylinderState State { get; }
        bool IsExtended { get; }
        bool IsRetracted { get; }
        bool FeedbackFault { get; }
    }

    public sealed record VacPumpSnapshot(string Key, string DisplayName, PumpState State, bool IsRunning);

    public sealed record VacValveSnapshot(string Key, string DisplayName, ValveState State, bool IsOpen);

    public sealed record VacPressureControlSnapshot(string Key, string DisplayName, PressureControlMode Mode,
        double PositionPercent, Pressure PressureSetpoint);

    public sealed record VacGasLineSnapshot(string Key, string DisplayName, FlowRate RequestedFlow, FlowRate ActualFlow,
        bool IsValveOpen, string StableKey);

    public sealed record VacPowerSupplySnapshot(PowerSupplyKey Key, string DisplayName, PlasmaPowerSupplyState State,
        Power RequestedPower, Power ActualPower, Power ReflectedPower, bool IsHealthy);

    public sealed record VacChamberSnapshot(
        VacChamberState State,
        Pressure ChamberPressure,
        bool IsPressureValid,
        VacPumpSnapshot? Pump,
        IReadOnlyList<VacValveSnapshot> Valves,
        VacPressureControlSnapshot? PressureControl,
        IReadOnlyList<VacGasLineSnapshot> GasLines,
        IReadOnlyList<VacPowerSupplySnapshot> PowerSupplies);

    public sealed record VacLeakCheckResult(Pressure BeginPressure, Pressure EndPressure, double RiseRatePaPerMin);

    public sealed record VacPumpDownSpec(Pressure TargetPressure, TimeSpan Timeout, TimeSpan SettleTime,
        Pressure? SlowPumpThreshold, double? SlowPumpPosition, double? FastPumpPosition);

    public sealed record VacVentSpec(Pressure TargetPressure, TimeSpan Timeout, TimeSpan SettleTime, FlowRate? VentFlow);

    public sealed record VacCyclePurgeSpec(int CycleCount, VacPumpDownSpec PumpDown, VacVentSpec Vent);

    public interface IVacChamber : IEquipmentCapability, IPartObservation
    {
        EquipmentActionSet Actions { get; }
        bool IsCurrent { get; }
        void EnsureInitialized();
        VacChamberSnapshot GetSnapshot();
        IVacPump? VacuumPump { get; }
        IVacGauge? VacuumGauge { get; }
        IPressureCtrl? PressureController { get; }
        IReadOnlyList<IProcessValve> Valves { get; }
        IReadOnlyList<IMassFlowCtrl> GasLines { get; }
        IReadOnlyList<IPlasmaPowerSupply> PowerSupplies { get; }
        VacLeakCheckResult? LastLeakCheck { get; }
        void RecordLeakCheck(VacLeakCheckResult result);
    }
}

namespace SDM.Equipment.Operation
{
    [Flags]
    public enum OperationMode
    {
        Production = 1,
        Debug = 2,
        Maintenance = 4,
    }

    public enum OperationCommand
    {
        ProcessStart,
        ProcessDebug,
        BuildMaintenance,
        Purge,
    }

    public enum CommandSource
    {
        Engine,
        Debug,
        Operator,
        UserUi,
    }

    public sealed record OperationDecision(bool Allowed, string? Reason);

    public interface IOperationGate
    {
        OperationDecision CanExecute(OperationCommand command, CommandSource source);

        /// <summary>Throws InvalidOperationException when the command is refused.</summary>
        void EnsureCanExecute(OperationCommand command, CommandSource source);
    }
}

namespace SDM.Equipment.Abstractions
{
    using SDM.Motion.Abstractions;

    public enum EndpointKind
    {
        DigitalOutput,
        AnalogOutput,
    }

    public sealed record EndpointEntry(string Key, EndpointKind Kind);

    public interface IEndpointDirectory
    {
        IReadOnlyList<EndpointEntry> Entries { get; }
        IDigitalOutput Do(string key);
        IAnalogOutput Ao(string key);
    }
}

namespace SDM.Motion.Abstractions
{
    public interface IDigitalOutput
    {
        bool Set(bool value);
    }

    public interface IAnalogOutput
    {
        bool Set(double value);
    }
}

namespace SDM.Motion.Models
{
    public sealed record PointRef(string Name);
}
