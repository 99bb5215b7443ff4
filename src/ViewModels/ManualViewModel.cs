/*
 * Shows a read-only snapshot of the chamber's state and pressure on the manual page. LoadAsync
 * reads it once, and the refresh command reads it again. A failure to read the snapshot is logged
 * and shown as an unavailable state instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using SDM.Core.Abstractions;
using SDM.Equipment.Capabilities;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Process.VacPlasma.ViewModels;

/// <summary>手动作业（腔体状态快照）。</summary>
internal sealed class ManualViewModel : ObservableObject, IDisposable
{
    private readonly IVacChamber _chamber;
    private readonly ILogService _logger;
    private double _pressurePa;
    private string _chamberStateText = "Unknown";
    private bool _disposed;

    public ManualViewModel(ILogService logger, IVacChamber chamber)
    {
        _logger = logger;
        _chamber = chamber ?? throw new ArgumentNullException(nameof(chamber));
        RefreshCommand = new RelayCommand(_ => RefreshStatus());
    }

    public string ChamberName => string.IsNullOrWhiteSpace(_chamber.DisplayName) ? _chamber.Key : _chamber.DisplayName;

    public string ChamberKey => _chamber.Key;

    public bool IsLoaded { get; private set; }

    public string ChamberStateText { get => _chamberStateText; set => SetProperty(ref _chamberStateText, value); }

    public double PressurePa { get => _pressurePa; set => SetProperty(ref _pressurePa, value); }

    public ICommand RefreshCommand { get; }

    public string ActionPanelHint => $"腔体复合动作将作用于 {ChamberName} ({ChamberKey})";

    /// <summary>
    /// Completes synchronously; because RefreshStatus swallows its own errors, IsLoaded becomes
    /// true even when the first snapshot fails.
    /// </summary>
    public Task LoadAsync()
    {
        if (IsLoaded)
            return Task.CompletedTask;
        RefreshStatus();
        IsLoaded = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only marks the model disposed; there is no token or resource to release.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
    }

    private void RefreshStatus()
    {
        try
        {
            var snap = _chamber.GetSnapshot();
            ChamberStateText = snap.State.ToString();
            PressurePa = snap.ChamberPressure.Pascal;
        }
        catch (Exception ex)
        {
            // Only the state text changes here; the pressure keeps its last value.
            ChamberStateText = "Unavailable";
            _logger.Warn($"[VacPlasma] 手动页快照刷新失败: {ex.Message}");
        }
    }
}
