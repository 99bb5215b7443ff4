/*
 * Supplies the mimic debug panel by lazily creating one ChamberStatusViewModel and binding each
 * new view to it. If building the ViewModel or view throws, the error is logged and an orange-red
 * TextBlock showing the exception is returned in place of the view. The host's manual-mode flag is
 * not stored, so a mode sent before a ViewModel exists does not reach it.
 */
using System.Windows;
using System.Windows.Controls;
using SDM.Core.Abstractions;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Exps;
using Plugin.Process.VacPlasma.ViewModels;
using Plugin.Process.VacPlasma.Views;

namespace Plugin.Process.VacPlasma.Drivers;

/// <summary>
/// 动态状态视图供给器（<see cref="IProcessDebugMimicPanel"/>）。
/// NotifyHostMode 把宿主的手动模式转交给 ViewModel。
/// </summary>
internal sealed class ChamberStatusViewProvider : IProcessDebugMimicPanel
{
    private readonly ILogService _logger;
    private readonly IVacChamber _chamber;
    /// <summary>
    /// The part tree is optional and is passed to the ViewModel as is, possibly null.
    /// </summary>
    private readonly IDevicePartTree? _partTree;
    private ChamberStatusViewModel? _viewModel;

    public ChamberStatusViewProvider(ILogService logger, IVacChamber chamber, IDevicePartTree? partTree = null)
    {
        _logger = logger;
        _chamber = chamber;
        _partTree = partTree;
    }

    public string Key => "VacPlasma";

    // 只承担视图与 ViewModel 绑定；创建失败时返回错误提示。
    public FrameworkElement CreateView()
    {
        try
        {
            // If the constructor throws, _viewModel stays null and the next CreateView tries
            // again. If only the view fails, the created ViewModel is kept.
            _viewModel ??= new ChamberStatusViewModel(_chamber, _partTree);
            return new ChamberStatusView { DataContext = _viewModel };
        }
        catch (Exception ex)
        {
            // 创建失败必须落日志，禁止静默吞。
            _logger.Error($"[VacPlasma] 腔体动画视图创建失败: {ex}");
            return new TextBlock
            {
                Text = $"腔体动画加载失败\n\n{ex}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8),
                Foreground = System.Windows.Media.Brushes.OrangeRed,
                FontSize = 11
            };
        }
    }

    /// <summary>
    /// This call is dropped while no ViewModel has been created.
    /// </summary>
    public void NotifyHostMode(bool isManualMode) => _viewModel?.SetInteractive(isManualMode);
}
