// Stand-in for the host's device drivers: simulated pump, gauge, pressure controller, valve, mass-flow
// controller, RF supply and cylinder. Parameters set by the machine definition name the properties.
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;

namespace SDM.Host;

public abstract class SimulatedPart : PartBase
{
    protected ValueTask<EqpCommandResult> Done() => ValueTask.FromResult(EqpCommandResult.Succeeded(Reference));

    protected ValueTask<EqpCommandResult> Refuse(string code, string message) =>
        ValueTask.FromResult(EqpCommandResult.Rejected(Reference, code, message));
}

public sealed class SimPump : SimulatedPart, IVacPump
{
    public double BasePressurePa { get; private set; } = 0.5;

    /// <summary>Pressure falls by e each time constant while pumping.</summary>
    public double TimeConstantSec { get; private set; } = 2;

    public bool IsRunning { get; internal set; }
    public PumpState State => IsRunning ? PumpState.Running : PumpState.Stopped;
}

public sealed class SimGauge : SimulatedPart, IVacGauge
{
    public double PressurePa { get; internal set; } = ChamberActions.AtmospherePa;
    public bool IsValid { get; private set; } = true;
    public Pressure Pressure => new(PressurePa);
}

public sealed class SimPressureController : SimulatedPart, IPressureCtrl
{
    public PressureControlMode Mode { get; private set; }
    public double PositionPercent { get; private set; } = 100;
    public Pressure PressureSetpoint { get; private set; }

    public ValueTask<EqpCommandResult> SetPositionAsync(double percent, CancellationToken ct)
    {
        if (percent is < 0 or > 100) return Refuse("PositionOutOfRange", $"开度 {percent}% 超出 0–100%。");
        (Mode, PositionPercent) = (PressureControlMode.Position, percent);
        return Done();
    }

    public ValueTask<EqpCommandResult> SetPressureAsync(Pressure pressure, CancellationToken ct)
    {
        (Mode, PressureSetpoint) = (PressureControlMode.Pressure, pressure);
        return Done();
    }
}

public sealed class SimValve : SimulatedPart, IProcessValve
{
    public bool IsOpen { get; private set; }
    public ValveState State => IsOpen ? ValveState.Open : ValveState.Closed;

    public ValueTask<EqpCommandResult> OpenAsync(CancellationToken ct)
    {
        IsOpen = true;
        return Done();
    }

    public ValueTask<EqpCommandResult> CloseAsync(CancellationToken ct)
    {
        IsOpen = false;
        return Done();
    }
}

public sealed class SimMassFlowController : SimulatedPart, IMassFlowCtrl, IPartObservation
{
    public double MaximumSccm { get; private set; } = 1000;

    /// <summary>Actual flow is the setpoint times this factor; 1 follows the setpoint exactly.</summary>
    public double FlowFactor { get; private set; } = 1;

    public FlowRate RequestedFlow { get; private set; }
    public bool IsValveOpen { get; private set; }
    public FlowRate ActualFlow => new(IsValveOpen ? RequestedFlow.Sccm * FlowFactor : 0);
    public FlowRate MaximumFlow => new(MaximumSccm);

    public IReadOnlyList<PartVariable> Variables =>
        [PartObservation.DeviceTag("massFlow", Key, "actualSccm", "实际流量", PartVariableType.Real, () => ActualFlow.Sccm)];

    public ValueTask<EqpCommandResult> SetFlowAsync(FlowRate flow, CancellationToken ct)
    {
        if (flow.Sccm > MaximumSccm) return Refuse("SetpointAboveMaximum", $"{Key} 流量 {flow.Sccm} 超过上限 {MaximumSccm} sccm。");
        (RequestedFlow, IsValveOpen) = (flow, flow.Sccm > 0);
        return Done();
    }

    public ValueTask<EqpCommandResult> CloseAsync(CancellationToken ct)
    {
        (RequestedFlow, IsValveOpen) = (default, false);
        return Done();
    }
}

public sealed class SimPowerSupply : SimulatedPart, IPlasmaPowerSupply, IPartObservation
{
    public double MaximumWatts { get; private set; } = 1000;

    /// <summary>Share of the forward power that comes back as reflected power.</summary>
    public double ReflectedShare { get; private set; }

    public PlasmaPowerSupplyState State { get; private set; }
    public Power RequestedPower { get; private set; }
    public Power ActualPower => new(State == PlasmaPowerSupplyState.On ? RequestedPower.Watts : 0);
    public Power ReflectedPower => new(ActualPower.Watts * ReflectedShare);
    public Power MaximumPower => new(MaximumWatts);
    PowerSupplyKey IPlasmaPowerSupply.Key => new(Key);

    public IReadOnlyList<PartVariable> Variables =>
    [
        PartObservation.DeviceTag("rfPower", Key, "forwardPower", "正向功率", PartVariableType.Real, () => ActualPower.Watts),
        PartObservation.DeviceTag("rfPower", Key, "reflectedPower", "反射功率", PartVariableType.Real, () => ReflectedPower.Watts),
    ];

    public ValueTask<EqpCommandResult> SetPowerAsync(Power power, CancellationToken ct)
    {
        if (power.Watts > MaximumWatts) return Refuse("SetpointAboveMaximum", $"{Key} 功率 {power.Watts} 超过上限 {MaximumWatts} W。");
        RequestedPower = power;
        return Done();
    }

    public ValueTask<EqpCommandResult> EnableAsync(CancellationToken ct)
    {
        State = PlasmaPowerSupplyState.On;
        return Done();
    }

    public ValueTask<EqpCommandResult> DisableAsync(CancellationToken ct)
    {
        State = PlasmaPowerSupplyState.Off;
        return Done();
    }
}

public sealed class SimCylinder : SimulatedPart, ICylinder
{
    /// <summary>A cylinder whose feedback is faulted moves no more.</summary>
    public bool FeedbackFault { get; private set; }

    public bool IsExtended { get; internal set; }
    public bool IsRetracted => !IsExtended;
    public CylinderState State => FeedbackFault ? CylinderState.Fault : IsExtended ? CylinderState.Extended : CylinderState.Retracted;
}
