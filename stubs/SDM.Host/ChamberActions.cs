// Stand-in for the host's configured chamber actions. Each works on the chamber's simulated parts:
// the pump valve "pumpValve", the vent valve "ventValve", the cooling valve "coolingValve", the pump,
// the gauge, gas lines, supplies and cylinders. Simulated time runs TimeScale times faster than real.
using SDM.Equipment.Actions;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;

namespace SDM.Host;

internal sealed class ChamberActions(IVacChamber chamber, SimulationSettings simulation)
{
    public const double AtmospherePa = 101325;
    private const double TickSec = 0.5;
    private const double VentTimeConstantSec = 2;
    private const double VentTargetPa = 90000;
    private const double VacuumBelowPa = 80000;

    private SimPump? Pump => chamber.VacuumPump as SimPump;
    private SimGauge? Gauge => chamber.VacuumGauge as SimGauge;
    private IEnumerable<SimCylinder> Cylinders => ((PartBase)chamber).ReferencedParts.OfType<SimCylinder>();

    public void Bind()
    {
        Add<EvacuateArgs>("EvacuateChamber", (args, ct) => PumpDown(args.TargetPressurePa, args.TimeoutSec, args.SettleSec, ct));
        Add<VentArgs>("VentChamber", (args, ct) => Vent(args.TargetPressurePa, args.TimeoutSec, args.SettleSec, ct));
        Add<PurgeArgs>("PurgeChamber", Purge);
        Add<object?>("CloseChamber", (_, _) => Task.FromResult(MoveCylinders(extend: true)));
        Add<object?>("OpenChamber", (_, _) => Task.FromResult(Open()));
        Add<object?>("EnableCooling", (_, ct) => Cooling(open: true, ct));
        Add<object?>("DisableCooling", (_, ct) => Cooling(open: false, ct));
        Add<object?>("SafeShutdown", SafeShutdown);
        Add<LeakCheckArgs>("LeakCheckChamber", LeakCheck);
    }

    private void Add<TArgs>(string name, Func<TArgs, CancellationToken, Task<EqpCommandResult>> run) =>
        chamber.Actions.Add(new EquipmentAction(new EquipmentActionKey(name), (args, ct) => args is TArgs || typeof(TArgs) == typeof(object)
            ? run((TArgs)args!, ct)
            : Task.FromResult(Reject("InvalidActionArgs", $"{name} 的参数类型不是 {typeof(TArgs).Name}。"))));

    private async Task<EqpCommandResult> PumpDown(double targetPa, double timeoutSec, double settleSec, CancellationToken ct)
    {
        if (Pump is not { } pump || Gauge is not { } gauge) return Reject("PumpOrGaugeMissing", "腔体没有真空泵或真空计，无法抽空。");
        if (targetPa < pump.BasePressurePa)
            return Reject("TargetBelowBasePressure", $"目标 {targetPa} Pa 低于泵的极限压力 {pump.BasePressurePa} Pa。");
        await SetValve("ventValve", false, ct);
        await SetValve("pumpValve", true, ct);
        pump.IsRunning = true;
        for (var elapsed = 0d; gauge.PressurePa > targetPa; elapsed += TickSec)
        {
            if (elapsed >= timeoutSec)
                return new(EqpCommandStatus.Timeout, "EvacuateTimeout", $"{timeoutSec}s 内未抽到 {targetPa} Pa（当前 {gauge.PressurePa:F1} Pa）。", chamber.Reference);
            await Tick(TickSec, ct);
        }
        await Run(settleSec, ct);
        return EqpCommandResult.Succeeded(chamber.Reference);
    }

    private async Task<EqpCommandResult> Vent(double targetPa, double timeoutSec, double settleSec, CancellationToken ct)
    {
        if (Gauge is not { } gauge) return Reject("GaugeMissing", "腔体没有真空计，无法破空。");
        await SetValve("pumpValve", false, ct);
        if (Pump is { } pump) pump.IsRunning = false;
        await SetValve("ventValve", true, ct);
        try
        {
            for (var elapsed = 0d; gauge.PressurePa < targetPa; elapsed += TickSec)
            {
                if (elapsed >= timeoutSec)
                    return new(EqpCommandStatus.Timeout, "VentTimeout", $"{timeoutSec}s 内未破空到 {targetPa} Pa。", chamber.Reference);
                await Tick(TickSec, ct);
            }
            await Run(settleSec, ct);
            return EqpCommandResult.Succeeded(chamber.Reference);
        }
        finally
        {
            await SetValve("ventValve", false, CancellationToken.None);
        }
    }

    /// <summary>Pumps down and backfills each cycle; the last cycle ends pumped down.</summary>
    private async Task<EqpCommandResult> Purge(PurgeArgs args, CancellationToken ct)
    {
        for (var cycle = 1; cycle <= args.CycleCount; cycle++)
        {
            var pumped = await PumpDown(args.TargetPressurePa, args.TimeoutSec, args.SettleSec, ct);
            if (!pumped.IsSuccess || cycle == args.CycleCount) return pumped;
            var backfilled = await Vent(VentTargetPa, args.TimeoutSec, 0, ct);
            if (!backfilled.IsSuccess) return backfilled;
        }
        return EqpCommandResult.Succeeded(chamber.Reference);
    }

    private EqpCommandResult Open() =>
        Gauge is { } gauge && gauge.PressurePa < VacuumBelowPa
            ? Reject("ChamberUnderVacuum", $"腔体压力 {gauge.PressurePa:F1} Pa，未破空不能开腔。")
            : MoveCylinders(extend: false);

    private EqpCommandResult MoveCylinders(bool extend)
    {
        if (Cylinders.FirstOrDefault(cylinder => cylinder.FeedbackFault) is { } faulted)
            return EqpCommandResult.Faulted(faulted.Reference, "CylinderFeedbackFault", $"气缸 {faulted.Key} 反馈故障。");
        foreach (var cylinder in Cylinders) cylinder.IsExtended = extend;
        return EqpCommandResult.Succeeded(chamber.Reference);
    }

    private async Task<EqpCommandResult> Cooling(bool open, CancellationToken ct) =>
        await SetValve("coolingValve", open, ct) ?? Reject("CoolingValveMissing", "腔体没有冷却阀 coolingValve。");

    /// <summary>RF off, gas closed, pump isolated and stopped, vent closed; every part is tried.</summary>
    private async Task<EqpCommandResult> SafeShutdown(object? args, CancellationToken ct)
    {
        var results = new List<EqpCommandResult>();
        foreach (var supply in chamber.PowerSupplies) results.Add(await supply.DisableAsync(ct));
        foreach (var line in chamber.GasLines) results.Add(await line.CloseAsync(ct));
        foreach (var valve in new[] { "pumpValve", "ventValve" })
            if (await SetValve(valve, false, ct) is { } closed) results.Add(closed);
        if (Pump is { } pump) pump.IsRunning = false;
        return results.FirstOrDefault(result => !result.IsSuccess) ?? EqpCommandResult.Succeeded(chamber.Reference);
    }

    /// <summary>Pumps to the target, isolates, and measures the pressure rise over the hold.</summary>
    private async Task<EqpCommandResult> LeakCheck(LeakCheckArgs args, CancellationToken ct)
    {
        var pumped = await PumpDown(args.TargetVacPa, args.PumpTimeSec, 0, ct);
        if (!pumped.IsSuccess) return pumped;
        await SetValve("pumpValve", false, ct);
        Pump!.IsRunning = false;
        var begin = Gauge!.Pressure;
        await Run(args.HoldSec, ct);
        var end = Gauge.Pressure;
        var rate = (end.Pascal - begin.Pascal) / (args.HoldSec / 60);
        chamber.RecordLeakCheck(new VacLeakCheckResult(begin, end, rate));
        return rate < simulation.LeakLimitPaPerMin
            ? EqpCommandResult.Succeeded(chamber.Reference)
            : EqpCommandResult.Faulted(chamber.Reference, "LeakRateTooHigh", $"漏率 {rate:F2} Pa/min 不低于上限 {simulation.LeakLimitPaPerMin} Pa/min。");
    }

    private IProcessValve? Valve(string key) =>
        chamber.Valves.FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));

    private async Task<EqpCommandResult?> SetValve(string key, bool open, CancellationToken ct)
    {
        if (Valve(key) is not { } valve) return null;
        return open ? await valve.OpenAsync(ct) : await valve.CloseAsync(ct);
    }

    private async Task Run(double seconds, CancellationToken ct)
    {
        for (var left = seconds; left > 0; left -= TickSec) await Tick(Math.Min(TickSec, left), ct);
    }

    /// <summary>
    /// Advances the chamber by dt simulated seconds: an open vent rises toward atmosphere, a running
    /// pump with its path open falls toward base pressure, and an isolated chamber leaks.
    /// </summary>
    private async Task Tick(double dt, CancellationToken ct)
    {
        await Task.Delay(TimeSpan.FromSeconds(dt / simulation.TimeScale), ct);
        if (Gauge is not { } gauge) return;
        var pumpPathOpen = Valve("pumpValve")?.IsOpen ?? true;
        if (Valve("ventValve")?.IsOpen == true)
            gauge.PressurePa = AtmospherePa - (AtmospherePa - gauge.PressurePa) * Math.Exp(-dt / VentTimeConstantSec);
        else if (Pump is { IsRunning: true } pump && pumpPathOpen)
            gauge.PressurePa = Math.Max(pump.BasePressurePa, gauge.PressurePa * Math.Exp(-dt / pump.TimeConstantSec));
        else
            gauge.PressurePa = Math.Min(AtmospherePa, gauge.PressurePa + simulation.LeakRatePaPerMin * dt / 60);
    }

    private EqpCommandResult Reject(string code, string message) => EqpCommandResult.Rejected(chamber.Reference, code, message);
}
