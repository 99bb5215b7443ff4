/*
 * Code-behind for the manual debug view; it only loads its XAML.
 */
using System.Windows;
using SDM.UI.Foundation;

namespace Plugin.Process.VacPlasma.Views;

/// <summary>
/// ManualView.xaml 的交互逻辑
/// </summary>
public partial class ManualView : ThemedUserControl
{
    public ManualView()
    {
        InitializeComponent();
    }
}
