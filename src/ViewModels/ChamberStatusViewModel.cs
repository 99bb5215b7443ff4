/*
 * Mirrors one vacuum chamber's live state into bindable properties for a preview card. Start runs
 * Refresh once, then a 500 ms dispatcher timer repeats it. Each pass picks a chamber, takes its
 * snapshot, and copies pressure, pump, pump valve, pressure control, lid, gas line and power
 * supply data into properties and the two child collections. The pump valve is first looked up
 * among the snapshot valves and then replaced by a matching cylinder when one exists. Gas line and
 * power supply rows are reused and updated in place by index, and Dispose stops and unhooks the
 * timer, after which Refresh does nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.UI.Foundation.Mvvm;
using Plugin.Process.VacPlasma.Equipment;

namespace Plugin.Process.VacPlasma.ViewModels;

/// <summary>单腔预览控件卡片，由腔室名、压力、真空泵图标和泵阀图标组成。</summary>
internal sealed class ChamberStatusViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The chamber given at construction; it is used whenever the part tree is absent, holds no
    /// chamber, or throws.
    /// </summary>
    private readonly IVacChamber _boundChamber;
    /// <summary>
    /// Optional; when set, its first IVacChamber takes precedence over the bound chamber on every
    /// refresh.
    /// </summary>
    private readonly IDevicePartTree? _partTree;
    /// <summary>
    /// Valve keys tried in this order before any token search; a key matches exactly or as the last
    /// dotted segment.
    /// </summary>
    private static readonly string[] PumpValvePreferredKeys = ["pumpValve", "baffleValve"];
    /// <summary>
    /// Fragments searched for in a valve's key or display name, but only when no preferred key
    /// matched.
    /// </summary>
    private static readonly string[] PumpValveTokens = ["pumpvalve", "isolation", "baffle", "foreline", "挡板", "泵阀"];
    /// <summary>
    /// A valve whose key or name holds any of these is skipped by the token search, even if it also
    /// holds a pump-valve fragment.
    /// </summary>
    private static readonly string[] PumpValveExclude = ["vent", "破空", "gauge", "真空计"];
    /// <summary>
    /// Key fragments for the lid cylinder, tried in order; the first fragment with any match wins.
    /// </summary>
    private static readonly string[] LidCylinderKeys = ["chamberLift", "lid", "door", "slit"];
    /// <summary>
    /// Display-name or key fragments for the lid, used only when none of the key fragments matched.
    /// </summary>
    private static readonly string[] LidCylinderNames = ["升降", "腔盖", "腔门"];
    /// <summary>
    /// Same lookup pair for a cylinder that, when found, replaces the pump-valve state taken from
    /// the snapshot valves.
    /// </summary>
    private static readonly string[] BaffleCylinderKeys = ["baffle", "pumpValve"];
    private static readonly string[] BaffleCylinderNames = ["挡板", "泵阀"];
    /// <summary>
    /// Created lazily by EnsureTimer; stays null when no dispatcher is available, and the card is
    /// then filled only once on Start.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set once by Dispose; Refresh checks it so a tick already queued does not update the
    /// properties.
    /// </summary>
    private bool _disposed;

    public ChamberStatusViewModel(IVacChamber chamber, IDevicePartTree? partTree = null)
    {
        _boundChamber = chamber ?? throw new ArgumentNullException(nameof(chamber));
        _partTree = partTree;
        TogglePumpValveCommand = new RelayCommand(() => { }, () => false);
    }

    public string ChamberName { get => _chamberName; private set => SetProperty(ref _chamberName, value); }
    private string _chamberName = "—";

    public string ChamberKey { get => _chamberKey; private set => SetProperty(ref _chamberKey, value); }
    private string _chamberKey = "—";

    public string PumpValveLabel { get => _pumpValveLabel; private set => SetProperty(ref _pumpValveLabel, value); }
    private string _pumpValveLabel = "PumpV";

    public string ChamberStateText { get => _chamberStateText; private set => SetProperty(ref _chamberStateText, value); }
    private string _chamberStateText = "Unknown";

    public double PressurePa { get => _pressurePa; private set => SetProperty(ref _pressurePa, value); }
    private double _pressurePa;

    public string PressureLabel { get => _pressureLabel; private set => SetProperty(ref _pressureLabel, value); }
    private string _pressureLabel = "腔体压力";

    public string PumpLabel { get => _pumpLabel; private set => SetProperty(ref _pumpLabel, value); }
    private string _pumpLabel = "真空泵";

    public bool PumpRunning { get => _pumpRunning; private set => SetProperty(ref _pumpRunning, value); }
    private bool _pumpRunning;

    public bool PumpAvailable { get => _pumpAvailable; private set => SetProperty(ref _pumpAvailable, value); }
    private bool _pumpAvailable;

    public bool PumpValveOpen { get => _pumpValveOpen; private set => SetProperty(ref _pumpValveOpen, value); }
    private bool _pumpValveOpen;

    public bool PumpValveAvailable { get => _pumpValveAvailable; private set => SetProperty(ref _pumpValveAvailable, value); }
    private bool _pumpValveAvailable;

    public bool PumpPathFlowing { get => _pumpPathFlowing; private set => SetProperty(ref _pumpPathFlowing, value); }
    private bool _pumpPathFlowing;

    public bool ManifoldFlowing { get => _manifoldFlowing; private set => SetProperty(ref _manifoldFlowing, value); }
    private bool _manifoldFlowing;

    public bool GasLine0Flowing { get => _gasLine0Flowing; private set => SetProperty(ref _gasLine0Flowing, value); }
    private bool _gasLine0Flowing;

    public bool GasLine1Flowing { get => _gasLine1Flowing; private set => SetProperty(ref _gasLine1Flowing, value); }
    private bool _gasLine1Flowing;

    public bool GasLine2Flowing { get => _gasLine2Flowing; private set => SetProperty(ref _gasLine2Flowing, value); }
    private bool _gasLine2Flowing;

    public bool GasLine3Flowing { get => _gasLine3Flowing; private set => SetProperty(ref _gasLine3Flowing, value); }
    private bool _gasLine3Flowing;

    public double ApcPositionPercent { get => _apcPositionPercent; private set => SetProperty(ref _apcPositionPercent, value); }
    private double _apcPositionPercent;

    public string ApcModeText { get => _apcModeText; private set => SetProperty(ref _apcModeText, value); }
    private string _apcModeText = "—";

    public bool ApcAvailable { get => _apcAvailable; private set => SetProperty(ref _apcAvailable, value); }
    private bool _apcAvailable;

    public string DoorStateText { get => _doorStateText; private set => SetProperty(ref _doorStateText, value); }
    private string _doorStateText = "Unknown";

    /// <summary>
    /// Derived from DoorStateText and has no setter of its own, so RefreshMotion raises its change
    /// notice by hand.
    /// </summary>
    public bool IsDoorOpen => string.Equals(DoorStateText, "Open", StringComparison.OrdinalIgnoreCase);

    public bool LiftPinVisible { get => _liftPinVisible; private set => SetProperty(ref _liftPinVisible, value); }
    private bool _liftPinVisible;

    public bool LiftPinUp { get => _liftPinUp; private set => SetProperty(ref _liftPinUp, value); }
    private bool _liftPinUp;

    public bool IsInteractive
    {
        get => _interactive;
        private set
        {
            // SetProperty returns false when the value is unchanged, which skips the dependent
            // notifications below.
            if (!SetProperty(ref _interactive, value))
                return;
            OnPropertyChanged(nameof(CanToggleValve));
            RefreshCommandStates();
            foreach (var line in GasLines)
                line.SetInteractive(false);
        }
    }
    private bool _interactive;

    /// <summary>
    /// Rows are kept and updated in place by index, so existing bindings to them survive each
    /// refresh.
    /// </summary>
    public ObservableCollection<MimicGasLineItem> GasLines { get; } = new();

    public ObservableCollection<MimicPowerSupplyItem> PowerSupplies { get; } = new();

    public bool CanToggleValve => false;

    public ICommand TogglePumpValveCommand { get; }

    public void SetInteractive(bool interactive) => IsInteractive = interactive;

    public void Start()
    {
        // Refreshing before the timer starts fills the card at once instead of after the first 500
        // ms tick.
        Refresh();
        EnsureTimer();
        _timer?.Start();
    }

    /// <summary>
    /// The timer is kept, so a later Start resumes it without creating a new one.
    /// </summary>
    public void Stop() => _timer?.Stop();

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_timer is null)
            return;
        _timer.Stop();
        // Unhooking Tick stops the timer from calling back into this instance.
        _timer.Tick -= OnTick;
        _timer = null;
    }

    private void EnsureTimer()
    {
        if (_timer is not null)
            return;
        // Dispatcher.FromThread returns null on a thread without a dispatcher, so the
        // application's dispatcher is tried next; with neither, no timer is created.
        var dispatcher = Dispatcher.FromThread(Thread.CurrentThread)
            ?? Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;
        // Background priority lets the ticks run after higher-priority UI work.
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        _timer.Tick += OnTick;
    }

    private void OnTick(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        if (_disposed)
            return;

        // Resolved again on every pass, so a chamber that appears in the part tree is picked up on
        // the next tick.
        var chamber = ResolveChamber();
        // A blank or whitespace display name falls back to the key.
        ChamberName = string.IsNullOrWhiteSpace(chamber.DisplayName) ? chamber.Key : chamber.DisplayName;
        ChamberKey = chamber.Key;
        var snapshot = chamber.GetSnapshot();
        ChamberStateText = snapshot.State.ToString();
        PressurePa = snapshot.ChamberPressure.Pascal;
        PressureLabel = chamber.VacuumGauge?.DisplayName ?? "腔体压力";
        PumpAvailable = snapshot.Pump is not null;
        PumpRunning = snapshot.Pump?.IsRunning ?? false;
        PumpLabel = snapshot.Pump?.DisplayName ?? "真空泵";

        // This result is provisional: RefreshMotion below overwrites all four pump-valve
        // properties when it finds a baffle cylinder.
        var pumpValve = FindValve(snapshot.Valves, PumpValvePreferredKeys, PumpValveTokens, PumpValveExclude);
        PumpValveAvailable = pumpValve is not null;
        PumpValveOpen = pumpValve?.IsOpen ?? false;
        PumpValveLabel = pumpValve is null
            ? "PumpV"
            : string.IsNullOrWhiteSpace(pumpValve.DisplayName) ? pumpValve.Key : pumpValve.DisplayName;
        // With no pump valve, the path shows as flowing while the pump runs; with one, it shows as
        // flowing only while the valve is open. For example, a running pump with a closed valve
        // gives false.
        PumpPathFlowing = PumpValveAvailable ? PumpValveOpen : PumpRunning;

        var apc = snapshot.PressureControl;
        ApcAvailable = apc is not null;
        ApcPositionPercent = apc?.PositionPercent ?? 0;
        ApcModeText = apc?.Mode.ToString() ?? "—";

        // Must run after the valve lookup above, so that the cylinder result overrides the
        // snapshot valve.
        RefreshMotion(chamber);

        RefreshGasLines(snapshot);
        RefreshPowerSupplies(snapshot);
        // Read after RefreshGasLines so the flags reflect this snapshot; lines past index 3 get no
        // flag of their own.
        GasLine0Flowing = IsFlowingAt(0);
        GasLine1Flowing = IsFlowingAt(1);
        GasLine2Flowing = IsFlowingAt(2);
        GasLine3Flowing = IsFlowingAt(3);
        // The manifold counts as flowing when at least one line valve is open; an empty list is not
        // flowing.
        ManifoldFlowing = GasLines.Any(line => line.IsValveOpen);
        RefreshCommandStates();
    }

    private IVacChamber ResolveChamber()
    {
        try
        {
            // Takes the first chamber in the tree, not necessarily the bound one; a null tree or
            // no match yields null and falls back.
            var chamber = _partTree?.Tree
                .PartsOfType<IVacChamber>()
                .FirstOrDefault();
            return chamber ?? _boundChamber;
        }
        catch (Exception)
        {
            // Any exception while walking the tree falls back to the bound chamber, so a refresh
            // tick does not throw from here.
            return _boundChamber;
        }
    }

    private void RefreshMotion(IVacChamber chamber)
    {
        // Only a Chamber exposes cylinders; any other IVacChamber gets an empty list, which leaves
        // the door as "Close" and keeps the valve state from the snapshot.
        var cylinders = chamber is Chamber motionChamber ? motionChamber.Cylinders : Array.Empty<ICylinder>();
        var lid = FindCylinder(cylinders, LidCylinderKeys, LidCylinderNames);
        if (lid is null)
        {
            // A missing lid cylinder is shown as closed rather than unknown.
            DoorStateText = "Close";
        }
        else if (lid.FeedbackFault || lid.State == CylinderState.Fault)
        {
            DoorStateText = "Error";
        }
        else
        {
            // A retracted lid cylinder counts as open and an extended one as closed.
            DoorStateText = lid.IsRetracted ? "Open" : "Close";
        }
        OnPropertyChanged(nameof(IsDoorOpen));

        // Lift pins are always hidden by this refresh.
        LiftPinVisible = false;
        LiftPinUp = false;

        var baffle = FindCylinder(cylinders, BaffleCylinderKeys, BaffleCylinderNames);
        if (baffle is null)
            return;

        PumpValveAvailable = true;
        // The opposite sense from the lid: extended means open, and a feedback fault forces the
        // valve to show closed.
        PumpValveOpen = baffle.IsExtended && !baffle.FeedbackFault;
        PumpValveLabel = string.IsNullOrWhiteSpace(baffle.DisplayName) ? baffle.Key : baffle.DisplayName;
        PumpPathFlowing = PumpValveOpen;
    }

    /// <summary>
    /// The bounds check gives false past the end; for example, with two lines, indexes 2 and 3 are
    /// false.
    /// </summary>
    private bool IsFlowingAt(int index) => index < GasLines.Count && GasLines[index].IsFlowing;

    private void RefreshGasLines(VacChamberSnapshot snapshot)
    {
        var source = snapshot.GasLines;
        // Trims from the end and appends. For example, 3 rows and 5 source lines adds two new
        // rows, and then all five are updated.
        while (GasLines.Count > source.Count)
            GasLines.RemoveAt(GasLines.Count - 1);
        while (GasLines.Count < source.Count)
        {
            var item = new MimicGasLineItem();
            GasLines.Add(item);
            // New rows start non-interactive regardless of this card's IsInteractive.
            item.SetInteractive(false);
        }

        for (var i = 0; i < source.Count; i++)
            GasLines[i].Update(source[i]);
    }

    private void RefreshPowerSupplies(VacChamberSnapshot snapshot)
    {
        // Same trim, append and update pattern as the gas lines, keyed by position in the
        // snapshot.
        while (PowerSupplies.Count > snapshot.PowerSupplies.Count)
            PowerSupplies.RemoveAt(PowerSupplies.Count - 1);
        while (PowerSupplies.Count < snapshot.PowerSupplies.Count)
            PowerSupplies.Add(new MimicPowerSupplyItem());

        for (var i = 0; i < snapshot.PowerSupplies.Count; i++)
            PowerSupplies[i].Update(snapshot.PowerSupplies[i]);
    }

    /// <summary>
    /// Each key is tried against every cylinder before moving to the next key, so key order sets
    /// priority; with both a "chamberLift" and a "door" cylinder present, the lift cylinder wins.
    /// Key matching is a case-insensitive substring test, so "ChamberLiftCyl" matches
    /// "chamberLift". Name fragments are checked against both display name and key, and only when
    /// no key matched.
    /// </summary>
    private static ICylinder? FindCylinder(
        IReadOnlyList<ICylinder> cylinders,
        IReadOnlyList<string> keys,
        IReadOnlyList<string> names)
    {
        foreach (var key in keys)
        {
            var match = cylinders.FirstOrDefault(cylinder =>
                string.Equals(cylinder.Key, key, StringComparison.OrdinalIgnoreCase) ||
                cylinder.Key.Contains(key, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return match;
        }

        return cylinders.FirstOrDefault(cylinder =>
            names.Any(name =>
                ContainsToken(cylinder.DisplayName, name) ||
                ContainsToken(cylinder.Key, name)));
    }

    /// <summary>
    /// Preferred keys match the whole key or a dotted suffix, so "pm1.pumpValve" matches but
    /// "pm1pumpValve" does not. The fallback returns the first valve that holds a token and no
    /// exclude token; for example, "ventIsolation" is skipped even though it holds "isolation".
    /// </summary>
    private static VacValveSnapshot? FindValve(
        IReadOnlyList<VacValveSnapshot> valves,
        IReadOnlyList<string> preferredKeys,
        IReadOnlyList<string> tokens,
        IReadOnlyList<string> excludeTokens)
    {
        foreach (var key in preferredKeys)
        {
            var match = valves.FirstOrDefault(valve =>
                string.Equals(valve.Key, key, StringComparison.OrdinalIgnoreCase) ||
                valve.Key.EndsWith("." + key, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return match;
        }

        return valves.FirstOrDefault(valve =>
            tokens.Any(token => ContainsToken(valve, token)) &&
            !excludeTokens.Any(token => ContainsToken(valve, token)));
    }

    private static bool ContainsToken(VacValveSnapshot valve, string token) =>
        ContainsToken(valve.Key, token) || ContainsToken(valve.DisplayName, token);

    /// <summary>
    /// Null, empty or whitespace text never matches any token.
    /// </summary>
    private static bool ContainsToken(string? text, string token) =>
        !string.IsNullOrWhiteSpace(text) && text.Contains(token, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Raising CanExecuteChanged makes bound controls query the command again.
    /// </summary>
    private void RefreshCommandStates()
    {
        if (TogglePumpValveCommand is RelayCommand relayCommand)
            relayCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>镜像面板中一个气路阀的预览状态。</summary>
internal sealed class MimicGasLineItem : ObservableObject
{
    public MimicGasLineItem()
    {
        ToggleCommand = new RelayCommand(_ => { }, _ => false);
    }

    public string Label { get => _label; private set => SetProperty(ref _label, value); }
    private string _label = string.Empty;

    public bool IsValveOpen { get => _isValveOpen; private set => SetProperty(ref _isValveOpen, value); }
    private bool _isValveOpen;

    public bool IsAvailable { get => _isAvailable; private set => SetProperty(ref _isAvailable, value); }
    private bool _isAvailable;

    public bool IsFlowing { get => _isFlowing; private set => SetProperty(ref _isFlowing, value); }
    private bool _isFlowing;

    public double ActualFlow { get => _actualFlow; private set => SetProperty(ref _actualFlow, value); }
    private double _actualFlow;

    public double SetpointFlow { get => _setpointFlow; private set => SetProperty(ref _setpointFlow, value); }
    private double _setpointFlow;

    public ICommand ToggleCommand { get; }

    public void SetInteractive(bool interactive)
    {
        // Raises CanExecuteChanged so that bound controls query ToggleCommand again.
        if (ToggleCommand is RelayCommand relayCommand)
            relayCommand.RaiseCanExecuteChanged();
    }

    public void Update(VacGasLineSnapshot gasLine)
    {
        // A blank display name falls back to the line key.
        Label = string.IsNullOrWhiteSpace(gasLine.DisplayName) ? gasLine.Key : gasLine.DisplayName;
        IsAvailable = true;
        IsValveOpen = gasLine.IsValveOpen;
        // The flowing flag follows the valve state, not the measured flow.
        IsFlowing = IsValveOpen;
        // Flows are read in sccm; both actual and requested are kept so the card can show them
        // side by side.
        ActualFlow = gasLine.ActualFlow.Sccm;
        SetpointFlow = gasLine.RequestedFlow.Sccm;
        if (ToggleCommand is RelayCommand relayCommand)
            relayCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>镜像面板中一个电源的状态。</summary>
internal sealed class MimicPowerSupplyItem : ObservableObject
{
    public string Label { get => _label; private set => SetProperty(ref _label, value); }
    private string _label = string.Empty;

    public string StateText { get => _stateText; private set => SetProperty(ref _stateText, value); }
    private string _stateText = string.Empty;

    public double ActualPower { get => _actualPower; private set => SetProperty(ref _actualPower, value); }
    private double _actualPower;

    public double SetpointPower { get => _setpointPower; private set => SetProperty(ref _setpointPower, value); }
    private double _setpointPower;

    public void Update(VacPowerSupplySnapshot supply)
    {
        // A blank display name falls back to the key converted to text.
        Label = string.IsNullOrWhiteSpace(supply.DisplayName) ? supply.Key.ToString() : supply.DisplayName;
        StateText = supply.State.ToString();
        // Power values are read in watts, both actual and requested.
        ActualPower = supply.ActualPower.Watts;
        SetpointPower = supply.RequestedPower.Watts;
    }
}
