/*
 * Code-behind for the chamber parameters view; it only loads its XAML.
 */
using System.Windows;
using SDM.UI.Foundation;

namespace Plugin.Process.VacPlasma.Views;

/// <summary>
/// ChamberParametersView.xaml 的交互逻辑
/// </summary>
public partial class ChamberParametersView : ThemedUserControl
{
    public ChamberParametersView()
    {
        InitializeComponent();
    }
}
