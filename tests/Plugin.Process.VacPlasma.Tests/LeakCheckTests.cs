/*
 * Runs the leak-check view model through its commands on hosts built with a chosen mode, simulated
 * leak rate and time scale. A check starts with StartCommand and reports through IsBusy,
 * StatusText and the result properties, so each test waits for IsBusy to fall before reading them.
 */
using Plugin.Process.VacPlasma.ViewModels;
using SDM.Equipment.Operation;
using SDM.Host;
using Xunit;

namespace Plugin.Process.VacPlasma.Tests;

public class LeakCheckTests
{
    private static LeakCheckViewModel ViewModel(OperationMode mode, double leakRatePaPerMin = 0.5, double timeScale = 1000)
    {
        var definition = TestHost.Definition();
        (definition.Mode, definition.Simulation.LeakRatePaPerMin, definition.Simulation.TimeScale) = (mode, leakRatePaPerMin, timeScale);
        return TestHost.Load(definition).Resolve<LeakCheckViewModel>();
    }

    private static void StartAndWait(LeakCheckViewModel viewModel)
    {
        viewModel.StartCommand.Execute(null);
        TestHost.WaitFor(() => !viewModel.IsBusy);
    }

    [Fact]
    public void A_leak_check_gives_begin_and_end_pressure_and_the_rise_rate_and_fails_over_the_limit()
    {
        var viewModel = ViewModel(OperationMode.Debug);
        StartAndWait(viewModel);
        Assert.Equal("完成 · 通过", viewModel.StatusText);
        Assert.True(viewModel.HasResult);
        // At 0.5 Pa/min the rise rate reads back as about 0.5. The end pressure equals begin plus
        // one rate's worth to 6 places, so the measured span works out to one minute.
        Assert.InRange(viewModel.BeginPressurePa!.Value, 0.5, 10);
        Assert.InRange(viewModel.RiseRatePaPerMin!.Value, 0.49, 0.51);
        Assert.Equal(viewModel.BeginPressurePa.Value + viewModel.RiseRatePaPerMin.Value, viewModel.EndPressurePa!.Value, 6);

        // A 5 Pa/min leak is over the limit, so the status reads not passed and the result text
        // starts with LeakRateTooHigh.
        viewModel = ViewModel(OperationMode.Debug, leakRatePaPerMin: 5);
        StartAndWait(viewModel);
        Assert.Equal("完成 · 未通过", viewModel.StatusText);
        Assert.StartsWith("未通过 · LeakRateTooHigh", viewModel.ResultText);
    }

    [Fact]
    public void A_leak_check_refuses_invalid_input_and_outside_debug_mode_and_can_be_aborted()
    {
        var viewModel = ViewModel(OperationMode.Debug);
        // A zero hold time is refused before any check starts.
        viewModel.HoldSec = 0;
        StartAndWait(viewModel);
        Assert.Equal("抽空时间、保压时间和目标压力必须大于零", viewModel.StatusText);

        // Production mode refuses the check, and the status reports the exception from
        // BuildMaintenance.
        viewModel = ViewModel(OperationMode.Production);
        StartAndWait(viewModel);
        Assert.StartsWith("异常: BuildMaintenance", viewModel.StatusText);

        // At a time scale of 1 the check runs long enough to be caught busy, with Start disabled.
        // The abort then leaves the aborted status and no result.
        viewModel = ViewModel(OperationMode.Debug, timeScale: 1);
        viewModel.StartCommand.Execute(null);
        Assert.True(viewModel.IsBusy);
        Assert.False(viewModel.StartCommand.CanExecute(null));
        viewModel.AbortCommand.Execute(null);
        TestHost.WaitFor(() => !viewModel.IsBusy);
        Assert.Equal("已中止", viewModel.StatusText);
        Assert.False(viewModel.HasResult);
    }
}
