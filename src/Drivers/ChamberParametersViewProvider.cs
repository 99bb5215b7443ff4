/*
 * Supplies the parameter debug panel. The logger, chamber, operation gate, process system and part
 * tree are held only to build a ChamberParametersViewModel on the first CreateView, and that
 * ViewModel is reused afterwards. The service-control flag is cached, so a notification that
 * arrives before any view exists is applied when the ViewModel is created. Refresh does nothing
 * until then.
 */
using System.Windows;
using SDM.Core.Abstractions;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Exps;
using SDM.Process.Abstractions;
using Plugin.Process.VacPlasma.ViewModels;
using Plugin.Process.VacPlasma.Views;

namespace Plugin.Process.VacPlasma.Drivers;

/// <summary>
/// 参数调试视图供给器（<see cref="IProcessDebugParameterPanel"/>）：只做视图与 ViewModel 绑定，
/// Host 以 <see cref="CreateView"/> 获取视图。
/// </summary>
internal sealed class ChamberParametersViewProvider : IProcessDebugParameterPanel
{
    private readonly ILogService _logger;
    private readonly IVacChamber _chamber;
    private readonly IOperationGate _operationGate;
    private readonly IProcessSystem _process;
    private readonly IDevicePartTree _partTree;
    /// <summary>
    /// This holds the last value from NotifyServiceControl, for the moment the ViewModel gets
    /// created.
    /// </summary>
    private bool _serviceControl;
    private ChamberParametersViewModel? _viewModel;

    public ChamberParametersViewProvider(ILogService logger, IVacChamber chamber, IOperationGate operationGate,
        IProcessSystem process, IDevicePartTree partTree)
    {
        _logger = logger;
        _chamber = chamber;
        _operationGate = operationGate;
        _process = process;
        _partTree = partTree;
    }

    public string Key => "VacPlasma";

    // ViewModel 在首次请求视图时才创建。
    public FrameworkElement CreateView()
    {
        _viewModel ??= new ChamberParametersViewModel(_logger, _chamber, _operationGate, _process, _partTree)
        { ServiceControlEnabled = _serviceControl };
        // Every call builds a new view, but all views share the same ViewModel instance.
        return new ChamberParametersView { DataContext = _viewModel };
    }

    public void Refresh() => _viewModel?.Refresh();

    /// <summary>Host 通知服务控制是否可用。</summary>
    public void NotifyServiceControl(bool enabled)
    {
        _serviceControl = enabled;
        // Once the ViewModel exists, changes are pushed to it directly as well as being cached.
        if (_viewModel is not null) _viewModel.ServiceControlEnabled = enabled;
    }
}
