/*
 * Code-behind for the vacuum chamber leak-check view; it only loads its XAML.
 */
using System.Windows;
using SDM.UI.Foundation;

namespace Plugin.Process.VacPlasma.Views;

/// <summary>
/// 真空腔体检漏视图
/// </summary>
public partial class LeakCheckView : ThemedUserControl
{
    public LeakCheckView()
    {
        InitializeComponent();
    }
}
