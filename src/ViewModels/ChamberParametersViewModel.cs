/*
 * Builds an editable table of vacuum chamber parameters and sends user-entered setpoints to the
 * chamber hardware. The table covers the chamber pressure, the pressure controller's position and
 * pressure, each gas line and each power supply. Refresh looks the chamber up again in the part
 * tree, rebuilds the row specs, reconciles Rows in place, pushes snapshot values into each row and
 * then recomputes which rows may be edited. A row is editable only when service control is on, no
 * write is running, the process status and operation gate allow it, and the matching part exists.
 * Each row's SetCommand calls back into SetAsync, which validates and writes the value, reports
 * the outcome in StatusMessage and always ends with a Refresh.
 */
namespace Plugin.Process.VacPlasma.ViewModels;

using System.Collections.ObjectModel;
using System.Windows.Input;
using SDM.UI.Foundation.Mvvm;
using EqCapabilities = SDM.Equipment.Capabilities;

/// <summary>真空腔工艺参数设置对话框。真正设置前重新读取子部件和工艺状态。</summary>
internal sealed class ChamberParametersViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Only this chamber's Key is used after construction; the hardware itself is always reached
    /// through CurrentChamber.
    /// </summary>
    private readonly EqCapabilities.IVacChamber _chamber;
    private readonly SDM.Core.Abstractions.ILogService _logger;
    private readonly SDM.Equipment.Operation.IOperationGate _operationGate;
    private readonly SDM.Process.Abstractions.IProcessSystem _process;
    private readonly SDM.Equipment.Parts.IDevicePartTree _partTree;
    /// <summary>
    /// Once set, Refresh returns at once and CanWrite is false.
    /// </summary>
    private bool _disposed;
    private bool _serviceControlEnabled;
    /// <summary>
    /// True while SetAsync is writing; CanWrite then reports false, so every row is disabled and a
    /// second write is ignored.
    /// </summary>
    private bool _writing;
    private string _statusMessage = "服务控制模式下可设置设备参数。";

    /// <summary>
    /// Rows are reused by key across refreshes, so a row's EditText survives each Refresh.
    /// </summary>
    public ObservableCollection<ParameterRow> Rows { get; } = [];

    public ChamberParametersViewModel(
        SDM.Core.Abstractions.ILogService logger,
        EqCapabilities.IVacChamber chamber,
        SDM.Equipment.Operation.IOperationGate operationGate,
        SDM.Process.Abstractions.IProcessSystem process,
        SDM.Equipment.Parts.IDevicePartTree partTree)
    {
        _logger = logger;
        _chamber = chamber ?? throw new ArgumentNullException(nameof(chamber));
        _operationGate = operationGate;
        _process = process;
        _partTree = partTree;
        // Refresh runs here so the table is filled as soon as the view model exists.
        Refresh();
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool ServiceControlEnabled
    {
        get => _serviceControlEnabled;
        // Editability is recomputed only when the value actually changes.
        set { if (SetProperty(ref _serviceControlEnabled, value)) UpdateEditable(); }
    }

    /// <summary>刷新反馈值与表格结构。</summary>
    public void Refresh()
    {
        if (_disposed) return;
        try
        {
            EqCapabilities.IVacChamber chamber = CurrentChamber;
            EqCapabilities.VacChamberSnapshot snapshot = chamber.GetSnapshot();
            // Row order is fixed: pressure, then controller position and pressure, then gases,
            // then supplies. For example, a chamber with a controller, two gas lines and one
            // supply gives chamber.pressure, tv.pos, tv.press, gas.0, gas.1 and power.0.
            List<ParameterRowSpec> definitions =
            [
                new("chamber.pressure", ShortLabel(chamber.VacuumGauge?.DisplayName, "腔体压力"), ParameterKind.ChamberPressure),
            ];
            if (chamber.PressureController is { } apc)
            {
                string label = ShortLabel(apc.DisplayName, "APC");
                definitions.Add(new("tv.pos", label + " 开度", ParameterKind.TvPosition));
                definitions.Add(new("tv.press", label + " 压力", ParameterKind.TvPressure));
            }

            for (int index = 0; index < snapshot.GasLines.Count; index++)
            {
                EqCapabilities.VacGasLineSnapshot line = snapshot.GasLines[index];
                // Gas and power rows are keyed by their position in the snapshot, not by the part
                // key, so a row follows its index.
                definitions.Add(new($"gas.{index}", ShortLabel(line.DisplayName, line.Key), ParameterKind.GasFlow, GasIndex: index));
            }
            for (int index = 0; index < snapshot.PowerSupplies.Count; index++)
            {
                EqCapabilities.VacPowerSupplySnapshot supply = snapshot.PowerSupplies[index];
                definitions.Add(new($"power.{index}", ShortLabel(supply.DisplayName, supply.Key.ToString()), ParameterKind.PowerSupply, PowerIndex: index));
            }

            // SyncRows runs first so that new rows also get feedback, and UpdateEditable runs last
            // because CanEdit depends on the IsAvailable value that UpdateFeedback sets.
            SyncRows(definitions);
            foreach (ParameterRow row in Rows) row.UpdateFeedback(snapshot);
            UpdateEditable();
        }
        catch (Exception ex)
        {
            // A failure, including a failed chamber lookup, is only logged and leaves the table as
            // it was.
            _logger.Warn("[VacPlasma] Parameter 快照刷新失败: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // With _disposed set, CanWrite is false, so this disables every row.
        UpdateEditable();
    }

    /// <summary>
    /// Single throws unless exactly one chamber in the tree has the same key, compared without
    /// regard to case.
    /// </summary>
    private EqCapabilities.IVacChamber CurrentChamber =>
        _partTree.Tree.PartsOfType<EqCapabilities.IVacChamber>()
            .Single(chamber => string.Equals(chamber.Key, _chamber.Key, StringComparison.OrdinalIgnoreCase));

    private bool CanWrite
    {
        get
        {
            // The local flags are checked before the process system or the gate is queried.
            if (_disposed || _writing || !ServiceControlEnabled) return false;
            SDM.Process.Models.ProcessStatus status = _process.GetStatus(_chamber.Key);
            // These statuses block writing; any other status falls through to the operation gate.
            if (status is SDM.Process.Models.ProcessStatus.Run
                or SDM.Process.Models.ProcessStatus.RunEnd
                or SDM.Process.Models.ProcessStatus.SubRun
                or SDM.Process.Models.ProcessStatus.Paused
                or SDM.Process.Models.ProcessStatus.Aborting)
            {
                return false;
            }
            // Permission to write is taken from whether the gate allows a Purge command from the
            // user UI.
            return _operationGate.CanExecute(
                SDM.Equipment.Operation.OperationCommand.Purge,
                SDM.Equipment.Operation.CommandSource.UserUi).Allowed;
        }
    }

    private void UpdateEditable()
    {
        bool editable = CanWrite;
        EqCapabilities.IVacChamber chamber = CurrentChamber;
        foreach (ParameterRow row in Rows)
        {
            // Availability is checked against the live chamber's part counts, not the snapshot.
            // ChamberPressure falls into the default case, so it is never editable.
            bool available = row.Kind switch
            {
                ParameterKind.GasFlow => row.GasIndex >= 0 && row.GasIndex < chamber.GasLines.Count,
                ParameterKind.PowerSupply => row.PowerIndex >= 0 && row.PowerIndex < chamber.PowerSupplies.Count,
                ParameterKind.TvPosition or ParameterKind.TvPressure => chamber.PressureController is not null,
                _ => false,
            };
            row.SetEditable(editable && available);
        }
    }

    internal async Task SetAsync(ParameterRow row)
    {
        // A write that is already running makes this return before the try, with no status message
        // and no refresh.
        if (_writing) return;
        try
        {
            // The state is checked again here because it may have changed since the button was
            // enabled; the exception is reported by the catch below.
            if (!CanWrite || !row.CanEdit)
                throw new InvalidOperationException("当前模式或工艺状态禁止手动设置。");
            // Any exception raised by this gate check also ends in the catch below.
            _operationGate.EnsureCanExecute(
                SDM.Equipment.Operation.OperationCommand.Purge,
                SDM.Equipment.Operation.CommandSource.UserUi);
            _writing = true;
            // With _writing set, this disables every row for the duration of the write.
            UpdateEditable();

            EqCapabilities.IVacChamber chamber = CurrentChamber;
            // Parsing uses the current culture, so the decimal separator follows the UI locale;
            // NumberStyles.Float also accepts an exponent, so "1e2" reads as 100. NaN, infinities
            // and negative numbers are rejected.
            if (!double.TryParse(row.EditText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out double value)
                || !double.IsFinite(value)
                || value < 0d)
            {
                throw new ArgumentException("请输入非负有限数值。");
            }

            EqCapabilities.EqpCommandResult result;
            switch (row.Kind)
            {
                case ParameterKind.GasFlow:
                    EqCapabilities.IMassFlowCtrl gas = chamber.GasLines[row.GasIndex];
                    // The upper limit comes from the device's own maximum flow.
                    if (value > gas.MaximumFlow.Sccm)
                        throw new ArgumentException($"流量不能超过 {gas.MaximumFlow.Sccm} sccm。");
                    // A value of exactly zero closes the gas line rather than setting a flow of
                    // zero.
                    result = value == 0d
                        ? await gas.CloseAsync(CancellationToken.None)
                        : await gas.SetFlowAsync(new EqCapabilities.FlowRate(value), CancellationToken.None);
                    break;
                case ParameterKind.PowerSupply:
                    EqCapabilities.IPlasmaPowerSupply power = chamber.PowerSupplies[row.PowerIndex];
                    if (value > power.MaximumPower.Watts)
                        throw new ArgumentException($"功率不能超过 {power.MaximumPower.Watts} W。");
                    result = await power.SetPowerAsync(new EqCapabilities.Power(value), CancellationToken.None);
                    break;
                case ParameterKind.TvPosition:
                    // Position must be between 0 and 100 percent; pressure has only the
                    // non-negative check made above.
                    if (value > 100d) throw new ArgumentException("开度须在 0–100% 之间。");
                    // The controller is read from the chamber resolved at the start of this call.
                    result = await chamber.PressureController!.SetPositionAsync(value, CancellationToken.None);
                    break;
                case ParameterKind.TvPressure:
                    result = await chamber.PressureController!.SetPressureAsync(
                        new EqCapabilities.Pressure(value), CancellationToken.None);
                    break;
                default:
                    throw new InvalidOperationException("该参数只读。");
            }

            // A device result that is not a success is shown together with its code and message
            // and is also logged.
            StatusMessage = result.IsSuccess
                ? row.Label + " 设置成功"
                : $"{row.Label} 设置失败：{result.Code} {result.Message}";
            if (!result.IsSuccess) _logger.Warn("[VacPlasma] " + StatusMessage);
        }
        catch (Exception ex)
        {
            // This covers validation errors, gate refusals and exceptions raised by the device
            // calls alike.
            StatusMessage = row.Label + " 设置失败：" + ex.Message;
            _logger.Warn("[VacPlasma] " + StatusMessage);
        }
        finally
        {
            // The flag is cleared before Refresh so that UpdateEditable inside Refresh can enable
            // the rows again and the new setpoints are read back.
            _writing = false;
            Refresh();
        }
    }

    /// <summary>
    /// For each position i, the row with the same key is inserted there or moved there. Rows left
    /// over past the end of the list are then removed. For example, with Rows [chamber.pressure,
    /// gas.0, gas.1] and new specs [chamber.pressure, tv.pos, tv.press, gas.0], tv.pos and tv.press
    /// are inserted at positions 1 and 2. gas.0 is then already at position 3, and gas.1, now at
    /// position 4, is removed.
    /// </summary>
    private void SyncRows(IReadOnlyList<ParameterRowSpec> definitions)
    {
        for (int i = 0; i < definitions.Count; i++)
        {
            ParameterRowSpec definition = definitions[i];
            ParameterRow? existing = Rows.FirstOrDefault(item => item.Key == definition.Key);
            if (existing is null)
            {
                // New rows get SetAsync as their write callback.
                Rows.Insert(i, new ParameterRow(definition.Key, definition.Label, definition.Kind,
                    definition.GasIndex, definition.PowerIndex, SetAsync));
            }
            else
            {
                // An existing row is retargeted in place, keeping its EditText and feedback.
                existing.Label = definition.Label;
                existing.Kind = definition.Kind;
                existing.GasIndex = definition.GasIndex;
                existing.PowerIndex = definition.PowerIndex;
                int current = Rows.IndexOf(existing);
                if (current != i) Rows.Move(current, i);
            }
        }
        while (Rows.Count > definitions.Count)
            Rows.RemoveAt(Rows.Count - 1);
    }

    /// <summary>
    /// A blank name falls back to the given text, and the result is cut before the first full-width
    /// or ASCII opening parenthesis. For example, "Ar MFC (500 sccm)" becomes "Ar MFC". A
    /// parenthesis at position 0 leaves the text whole.
    /// </summary>
    private static string ShortLabel(string? displayName, string fallback)
    {
        string text = string.IsNullOrWhiteSpace(displayName) ? fallback : displayName.Trim();
        int split = text.IndexOfAny(['（', '(']);
        return split > 0 ? text[..split].Trim() : text;
    }
}

/// <summary>
/// An index of -1 marks a row that is neither a gas row nor a power row.
/// </summary>
internal sealed record ParameterRowSpec(string Key, string Label, ParameterKind Kind, int GasIndex = -1, int PowerIndex = -1);

/// <summary>参数行视图模型。反馈值只读；编辑框为空时以设定值填充。</summary>
internal sealed class ParameterRow : ObservableObject
{
    private string _label;
    private bool _isAvailable;
    private bool _editable;
    private string _feedback = "—";
    private string _setPoint = "—";
    private string _editText = string.Empty;

    public ParameterRow(string key, string label, ParameterKind kind, int gasIndex, int powerIndex, Func<ParameterRow, Task> set)
    {
        Key = key;
        _label = label;
        Kind = kind;
        GasIndex = gasIndex;
        PowerIndex = powerIndex;
        // The command's CanExecute is CanEdit, and executing it hands this row to the owner's
        // write callback.
        SetCommand = new RelayCommand(async _ => await set(this), _ => CanEdit);
    }

    public string Key { get; }
    /// <summary>
    /// Kind and the indexes are settable so that SyncRows can retarget a reused row.
    /// </summary>
    public ParameterKind Kind { get; set; }
    public int GasIndex { get; set; }
    public int PowerIndex { get; set; }
    /// <summary>
    /// Unit is derived from Kind each time it is read.
    /// </summary>
    public string Unit { get => Kind switch
    {
        ParameterKind.ChamberPressure or ParameterKind.TvPressure => "Pa",
        ParameterKind.TvPosition => "%",
        ParameterKind.GasFlow => "sccm",
        ParameterKind.PowerSupply => "W",
        _ => string.Empty,
    }; }
    public string Label { get => _label; set => SetProperty(ref _label, value); }
    public string Feedback { get => _feedback; private set => SetProperty(ref _feedback, value); }
    public string SetPoint { get => _setPoint; private set => SetProperty(ref _setPoint, value); }
    public string EditText { get => _editText; set => SetProperty(ref _editText, value); }
    public bool IsAvailable { get => _isAvailable; set => SetProperty(ref _isAvailable, value); }
    public ICommand SetCommand { get; }
    /// <summary>
    /// Raises the CanEdit change and asks WPF's CommandManager to query SetCommand's CanExecute
    /// again.
    /// </summary>
    public void SetEditable(bool editable)
    {
        _editable = editable;
        OnPropertyChanged(nameof(CanEdit));
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// The chamber pressure row is read-only whatever the other flags say.
    /// </summary>
    public bool CanEdit => _editable && IsAvailable && Kind != ParameterKind.ChamberPressure;

    /// <summary>
    /// IsAvailable is set from the snapshot, and values are formatted with one decimal, so 12.345
    /// becomes "12.3". EditText is filled only while it is blank, so a value the user is typing is
    /// not overwritten by a refresh.
    /// </summary>
    public void UpdateFeedback(EqCapabilities.VacChamberSnapshot snapshot)
    {
        switch (Kind)
        {
            case ParameterKind.ChamberPressure:
                IsAvailable = snapshot.IsPressureValid;
                Feedback = snapshot.IsPressureValid ? snapshot.ChamberPressure.Pascal.ToString("F1") : "—";
                SetPoint = "—";
                break;

            case ParameterKind.TvPosition or ParameterKind.TvPressure:
                EqCapabilities.VacPressureControlSnapshot? ctrl = snapshot.PressureControl;
                IsAvailable = ctrl is not null;
                if (ctrl is null)
                {
                    Feedback = "—";
                    SetPoint = "—";
                    break;
                }

                if (Kind == ParameterKind.TvPosition)
                {
                    Feedback = ctrl.PositionPercent.ToString("F1");
                    // The snapshot gives only the current position, so the setpoint shown equals
                    // the feedback.
                    SetPoint = ctrl.PositionPercent.ToString("F1");
                    if (string.IsNullOrWhiteSpace(EditText)) EditText = ctrl.PositionPercent.ToString("F1");
                }
                else
                {
                    // Pressure feedback here is the chamber pressure from the snapshot, not a
                    // reading from the controller.
                    Feedback = snapshot.IsPressureValid ? snapshot.ChamberPressure.Pascal.ToString("F1") : "—";
                    SetPoint = ctrl.PressureSetpoint.Pascal.ToString("F1");
                    if (string.IsNullOrWhiteSpace(EditText)) EditText = ctrl.PressureSetpoint.Pascal.ToString("F1");
                }
                break;

            case ParameterKind.GasFlow:
                // An index outside the snapshot's gas lines makes the row unavailable and shows
                // dashes.
                EqCapabilities.VacGasLineSnapshot? gas = GasIndex >= 0 && GasIndex < snapshot.GasLines.Count
                    ? snapshot.GasLines[GasIndex]
                    : null;
                IsAvailable = gas is not null;
                if (gas is null)
                {
                    Feedback = "—";
                    SetPoint = "—";
                }
                else
                {
                    Feedback = gas.ActualFlow.Sccm.ToString("F1");
                    SetPoint = gas.RequestedFlow.Sccm.ToString("F1");
                    if (string.IsNullOrWhiteSpace(EditText)) EditText = gas.RequestedFlow.Sccm.ToString("F1");
                }
                break;

            case ParameterKind.PowerSupply:
                EqCapabilities.VacPowerSupplySnapshot? pwr = PowerIndex >= 0 && PowerIndex < snapshot.PowerSupplies.Count
                    ? snapshot.PowerSupplies[PowerIndex]
                    : null;
                IsAvailable = pwr is not null;
                if (pwr is null)
                {
                    Feedback = "—";
                    SetPoint = "—";
                }
                else
                {
                    Feedback = pwr.ActualPower.Watts.ToString("F1");
                    SetPoint = pwr.RequestedPower.Watts.ToString("F1");
                    if (string.IsNullOrWhiteSpace(EditText)) EditText = pwr.RequestedPower.Watts.ToString("F1");
                }
                break;

            default:
                // Kinds with no case of their own show dashes and are marked unavailable.
                IsAvailable = false;
                Feedback = "—";
                SetPoint = "—";
                break;
        }
    }
}
