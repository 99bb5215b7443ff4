/*
 * Runs a chamber leak check from the UI and shows its measurements. Start goes through Fire, which
 * marks the model busy and creates the cancellation source. StartAsync then looks up the
 * LeakCheckChamber action, passes the operation gate, validates the inputs and executes the
 * action, while Abort cancels that source. Figures are taken from LastLeakCheck only when the run
 * left a new object there.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Navigation.Regions;
using SDM.Core.Abstractions;
using SDM.Equipment.Actions;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Process.VacPlasma.ViewModels;

/// <summary>真空腔体检漏界面，通过 <see cref="EquipmentAction"/> 调用。</summary>
internal sealed class LeakCheckViewModel : ObservableObject, INavigationAware, IRegionMemberLifetime, IDisposable
{
    private readonly IVacChamber _chamber;
    private readonly IOperationGate _operationGate;
    private readonly ILogService _logger;
    /// <summary>
    /// Exists only while a run is in flight: Fire creates it before the action and disposes and
    /// clears it in finally, so it is null when idle.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _busy;
    private bool _disposed;
    private string _statusText = "待命";
    private string _resultText = "—";
    private string _chamberStateText = "Unknown";
    private double? _pressurePa;
    private double _targetVacPa = 10;
    private double _pumpTimeSec = 120;
    private double _holdSec = 60;
    private double? _beginPressurePa;
    private double? _endPressurePa;
    private double? _riseRatePaPerMin;
    private bool _hasResult;

    public LeakCheckViewModel(ILogService logger, IVacChamber chamber, IOperationGate operationGate)
    {
        _logger = logger;
        _chamber = chamber ?? throw new ArgumentNullException(nameof(chamber));
        _operationGate = operationGate ?? throw new ArgumentNullException(nameof(operationGate));
        // Start is enabled only while idle and Abort only while busy; the IsBusy setter re-queries
        // both, so the buttons flip at the start and end of each run.
        StartCommand = new RelayCommand(() => Fire(StartAsync), () => !IsBusy);
        AbortCommand = new RelayCommand(_ => { _cts?.Cancel(); }, _ => IsBusy);
        RefreshCommand = new RelayCommand(_ => RefreshStatus());
    }

    public string ChamberName => string.IsNullOrWhiteSpace(_chamber.DisplayName) ? _chamber.Key : _chamber.DisplayName;

    public string ChamberKey => _chamber.Key;

    public bool IsLoaded { get; private set; }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (SetProperty(ref _busy, value))
                RefreshCommandStates();
        }
    }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    public string ResultText { get => _resultText; private set => SetProperty(ref _resultText, value); }

    public string ChamberStateText { get => _chamberStateText; private set => SetProperty(ref _chamberStateText, value); }

    public double? PressurePa { get => _pressurePa; private set => SetProperty(ref _pressurePa, value); }

    public double TargetVacPa { get => _targetVacPa; set => SetProperty(ref _targetVacPa, value); }

    public double PumpTimeSec { get => _pumpTimeSec; set => SetProperty(ref _pumpTimeSec, value); }

    public double HoldSec { get => _holdSec; set => SetProperty(ref _holdSec, value); }

    public double? BeginPressurePa { get => _beginPressurePa; private set => SetProperty(ref _beginPressurePa, value); }

    public double? EndPressurePa { get => _endPressurePa; private set => SetProperty(ref _endPressurePa, value); }

    public double? RiseRatePaPerMin { get => _riseRatePaPerMin; private set => SetProperty(ref _riseRatePaPerMin, value); }

    public bool HasResult { get => _hasResult; private set => SetProperty(ref _hasResult, value); }

    public ICommand StartCommand { get; }

    public ICommand AbortCommand { get; }

    public ICommand RefreshCommand { get; }

    public bool KeepAlive => true;

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads once; if the first refresh throws, IsLoaded stays false and the next navigation
        // retries.
        if (IsLoaded)
            return;
        try
        {
            RefreshStatus();
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            StatusText = $"异常: {ex.Message}";
            _logger.Warn(ex.Message);
        }
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _cts?.Cancel();
        _cts?.Dispose();
    }

    private async Task StartAsync()
    {
        // Clears the previous run's figures first, so a failed or cancelled run never shows stale
        // measurements.
        StatusText = "检漏中";
        ResultText = "—";
        HasResult = false;
        BeginPressurePa = null;
        EndPressurePa = null;
        RiseRatePaPerMin = null;
        EquipmentAction executable;
        try
        {
            // A missing action, reported as KeyNotFoundException, ends the run here with its
            // message as status instead of reaching Fire's generic handler.
            executable = _chamber.Actions.GetRequired(new EquipmentActionKey("LeakCheckChamber"));
        }
        catch (KeyNotFoundException ex)
        {
            StatusText = $"异常: {ex.Message}";
            return;
        }

        // Checked before the inputs are validated; an exception from this call ends the run and is
        // shown as status by Fire's catch.
        _operationGate.EnsureCanExecute(
            OperationCommand.BuildMaintenance,
            CommandSource.Operator);

        // NaN and infinities fail IsFinite, so all three inputs must be finite and strictly
        // positive; for example, a hold time of 0 seconds stops the run here.
        if (!double.IsFinite(PumpTimeSec) || PumpTimeSec <= 0
            || !double.IsFinite(HoldSec) || HoldSec <= 0
            || !double.IsFinite(TargetVacPa) || TargetVacPa <= 0)
        {
            StatusText = "抽空时间、保压时间和目标压力必须大于零";
            return;
        }

        var args = new LeakCheckArgs(PumpTimeSec, HoldSec, TargetVacPa);
        var previousLeak = _chamber.LastLeakCheck;
        // _cts is non-null here only because Fire creates it before invoking this method; calling
        // StartAsync outside Fire would throw.
        var result = await executable.ExecuteAsync(args, _cts!.Token).ConfigureAwait(true);
        var leak = _chamber.LastLeakCheck;
        // The reference comparison separates a new measurement from one left by an earlier run: if
        // the action does not replace LastLeakCheck, HasResult stays false.
        if (leak is not null && !ReferenceEquals(previousLeak, leak))
        {
            BeginPressurePa = leak.BeginPressure.Pascal;
            EndPressurePa = leak.EndPressure.Pascal;
            RiseRatePaPerMin = leak.RiseRatePaPerMin;
            HasResult = true;
        }
        // A success with data appends the rise rate with two decimals, so 0.456 shows as 0.46
        // Pa/min; a failure shows the result code and message.
        ResultText = result.IsSuccess
            ? (HasResult ? $"通过 · {RiseRatePaPerMin:F2} Pa/min" : "动作完成，未提供测量数据")
            : $"未通过 · {result.Code}: {result.Message}";
        // Maps the command status to the final status; any status other than succeeded, cancelled
        // or timeout counts as not passed.
        StatusText = result.Status switch
        {
            EqpCommandStatus.Succeeded => "完成 · 通过",
            EqpCommandStatus.Cancelled => "已中止",
            EqpCommandStatus.Timeout => "等待超时",
            _ => "完成 · 未通过",
        };
        // IsBusy is still true at this point, so this refresh updates state and pressure but
        // leaves the status just written in place.
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        var snap = _chamber.GetSnapshot();
        ChamberStateText = snap.State.ToString();
        PressurePa = snap.IsPressureValid ? snap.ChamberPressure.Pascal : null;
        // Status is overwritten only while idle and without a result, so a finished check keeps
        // its outcome text.
        if (!IsBusy && !HasResult)
            StatusText = snap.IsPressureValid ? "待命" : "设备未就绪或压力反馈无效";
    }

    private void Fire(Func<Task> action) =>
        AsyncUi.FireAndForget(async () =>
        {
            IsBusy = true;
            _cts = new CancellationTokenSource();
            try
            {
                await action().ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                StatusText = "已中止";
            }
            catch (Exception ex)
            {
                StatusText = $"异常: {ex.Message}";
                _logger.Warn(ex.Message);
            }
            finally
            {
                // Runs in every case, so the busy flag clears and the commands re-enable even
                // after an exception.
                _cts?.Dispose();
                _cts = null;
                IsBusy = false;
            }
        }, "VacPlasma.LeakCheck");

    private void RefreshCommandStates()
    {
        (StartCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (AbortCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
