/*
 * Ties the chamber status view model to the control's lifetime, starting it when the control loads
 * and stopping it when it unloads.
 */
using System.Windows;
using SDM.UI.Foundation;
using Plugin.Process.VacPlasma.ViewModels;

namespace Plugin.Process.VacPlasma.Views;

/// <summary>
/// 腔体状态视图
/// </summary>
public partial class ChamberStatusView : ThemedUserControl
{
    public ChamberStatusView()
    {
        InitializeComponent();

        // WPF can raise Loaded and Unloaded more than once, for example on re-parenting, so Start
        // and Stop may each run repeatedly.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        (DataContext as ChamberStatusViewModel)?.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        (DataContext as ChamberStatusViewModel)?.Stop();
    }
}
