/*
 * Wraps an injected ManualViewModel. Each CreateView starts the model's load and returns a new
 * view bound to that same model.
 */
using System.Windows;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Exps;
using Plugin.Process.VacPlasma.ViewModels;
using Plugin.Process.VacPlasma.Views;

namespace Plugin.Process.VacPlasma.Drivers;

/// <summary>
/// 手动动作面板供给器（<see cref="IProcessDebugManualPanel"/>）。
/// </summary>
internal sealed class ManualViewProvider : IProcessDebugManualPanel
{
    private readonly ManualViewModel _viewModel;
    public ManualViewProvider(ManualViewModel viewModel) => _viewModel = viewModel;

    public string Key => "VacPlasma";

    // 启动 ViewModel 的异步加载后返回绑定好的视图。
    public FrameworkElement CreateView()
    {
        // The load is started but not awaited, so the view may appear before loading finishes. It
        // is restarted on every CreateView.
        _viewModel.LoadAsync();
        return new ManualView { DataContext = _viewModel };
    }
}
