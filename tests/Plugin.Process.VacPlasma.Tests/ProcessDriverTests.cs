/*
 * Exercises the process driver and process system on simulated parts. It covers full recipes, the
 * operation gate and chamber-key checks, debug runs that close and reopen the chamber, step
 * failures, deviation retries and cool down. It also covers the shutdown that End performs for
 * each end reason. Steps are built from recipe field values and run through ExecuteStep with the
 * production context unless a debug one is needed. End then decides what to shut down from its
 * reason, the step in the context and any configured shutdown items. Each test loads its own host
 * and reads parts back by path to check the hardware state left behind.
 */
using System.Diagnostics;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Actions;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Host;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using Xunit;
using K = Plugin.Process.VacPlasma.Recipe.VacPlasmaRecipeFieldKeys;

namespace Plugin.Process.VacPlasma.Tests;

public class ProcessDriverTests
{
    /// <summary>
    /// Key of the single RF supply in the test chamber, used to build power fields.
    /// </summary>
    private static readonly PowerSupplyKey Rf1 = new("RF1");
    /// <summary>
    /// Production-origin context with no shutdown configuration, shared by the tests that need
    /// nothing else.
    /// </summary>
    private static readonly ProcessExecutionContext Production = TestHost.Context(ProcessRunOrigin.Production, null);

    [Fact]
    public async Task A_recipe_runs_every_step_kind_and_ends_with_power_off_gas_closed_and_cooling_off()
    {
        var host = TestHost.Load();
        // Four steps covering every operation: cycle purge then pump down, a powered Ar process
        // followed by cool down, a plain hold, and a vent.
        var result = await host.Resolve<IProcessSystem>().StartAsync(TestHost.Start(
            TestHost.Step((K.CyclePurgeCount, 2), (K.TargetPressure, 10)),
            TestHost.Step((K.GasFlow("Ar"), 200), (K.PowerWatts(Rf1), 300), (K.GasStabilizeSeconds, 2),
                (K.PowerStabilizeSeconds, 0.1), (K.StepDurationSeconds, 0.2), (K.CoolTimeoutSeconds, 1)),
            TestHost.Step((K.StepDurationSeconds, 0.1)),
            TestHost.Step((K.VentFlow, 500))));

        // After a successful run, power is off, every gas and chamber valve is closed and the
        // chamber is back at Atmosphere.
        Assert.True(result.Success, result.ErrorMessage);
        var chamber = host.Resolve<IVacChamber>();
        Assert.Equal(PlasmaPowerSupplyState.Off, chamber.PowerSupplies.Single().State);
        Assert.All(chamber.GasLines, line => Assert.False(line.IsValveOpen));
        Assert.All(chamber.Valves, valve => Assert.False(valve.IsOpen));
        Assert.Equal(VacChamberState.Atmosphere, chamber.GetSnapshot().State);
        // The log marks each operation change with an arrow. These lines confirm purge before pump
        // down, process before cool down, and the Hold and Vent sequences.
        var log = string.Join("\n", host.Log.Entries.Select(entry => entry.Message));
        Assert.Contains("CyclePurge → PumpDown", log);
        Assert.Contains("Process → CoolDown", log);
        Assert.Contains("动作序列: Hold", log);
        Assert.Contains("动作序列: Vent", log);
    }

    [Fact]
    public void Prepare_is_refused_by_the_gate_and_by_another_chamber_key()
    {
        var driver = TestHost.Load().Resolve<IProcessDriver>();
        // In the default operation mode the gate rejects a debug-origin run with
        // ProcessOperationNotAllowed.
        var refused = driver.Prepare(TestHost.Context(ProcessRunOrigin.Debug, null));
        Assert.Equal((EqpCommandStatus.Rejected, "ProcessOperationNotAllowed"), (refused.Command.Status, refused.Command.Code));

        // PC9 is not the bound chamber, so Prepare, ExecuteStep and End all refuse it with
        // ProcessTargetMismatch, and End reports it as its single failure.
        var other = new ProcessExecutionContext { ChamberKey = "PC9", Run = new ProcessRunInfo(ProcessRunOrigin.Production) };
        Assert.Equal("ProcessTargetMismatch", driver.Prepare(other).Command.Code);
        Assert.Equal("ProcessTargetMismatch", driver.ExecuteStep(TestHost.Step((K.StepDurationSeconds, 1)), other).Command.Code);
        Assert.Equal("ProcessTargetMismatch", Assert.Single(driver.End(other, ProcessEndReason.Success).Failures).Code);
    }

    [Fact]
    public void A_debug_run_closes_the_chamber_in_prepare_and_opens_it_only_after_a_clean_end()
    {
        var definition = TestHost.Definition();
        // Debug mode lets a debug-origin run pass the gate.
        definition.Mode = OperationMode.Debug;
        var host = TestHost.Load(definition);
        var driver = host.Resolve<IProcessDriver>();
        var door = host.Part<SimCylinder>("PC1/door");
        var debug = TestHost.Context(ProcessRunOrigin.Debug, null);

        // Prepare closes the chamber by extending the door cylinder.
        Assert.True(driver.Prepare(debug).Success);
        Assert.True(door.IsExtended);
        // An Error end succeeds but keeps the door closed; only a Success end retracts it.
        Assert.True(driver.End(debug, ProcessEndReason.Error).Success);
        Assert.True(door.IsExtended);
        Assert.True(driver.End(debug, ProcessEndReason.Success).Success);
        Assert.True(door.IsRetracted);

        // Once the chamber has been pumped to 10 Pa, a Success end does not open it and says so in
        // its error message.
        Assert.True(driver.ExecuteStep(TestHost.Step((K.TargetPressure, 10)), debug).Success);
        var underVacuum = driver.End(debug, ProcessEndReason.Success);
        Assert.Contains("调试结束开腔", underVacuum.ErrorMessage);
    }

    [Fact]
    public void A_step_without_an_effective_parameter_or_with_a_setpoint_for_a_missing_gas_line_fails()
    {
        var driver = TestHost.Load().Resolve<IProcessDriver>();
        // A step with only a name has nothing to run, so it fails as ProcessStepException.
        var empty = driver.ExecuteStep(TestHost.Step((K.Name, "空")), Production);
        Assert.Equal("ProcessStepException", empty.Command.Code);
        Assert.Contains("没有有效执行参数", empty.ErrorMessage);

        // The N2 setpoint fails because the chamber has no N2 line. An N2 setpoint of 0 is
        // ignored, and that step passes.
        var foreign = driver.ExecuteStep(TestHost.Step((K.GasFlow("Ar"), 100), (K.GasFlow("N2"), 50)), Production);
        Assert.Contains("没有对应实际设备的气路设定", foreign.ErrorMessage);
        Assert.True(driver.ExecuteStep(TestHost.Step((K.GasFlow("Ar"), 100), (K.GasFlow("N2"), 0)), Production).Success);
    }

    [Fact]
    public void Gas_released_before_a_failed_pump_down_is_closed_again()
    {
        var host = TestHost.Load();
        // PreGasRelease opens Ar before pumping. A 0.2 Pa target is refused as
        // TargetBelowBasePressure, and the Ar valve must end up closed again.
        var result = host.Resolve<IProcessDriver>().ExecuteStep(
            TestHost.Step((K.PreGasRelease, true), (K.GasFlow("Ar"), 100), (K.TargetPressure, 0.2)), Production);
        Assert.Equal("TargetBelowBasePressure", result.Command.Code);
        Assert.False(host.Part<IMassFlowCtrl>("PC1/Ar").IsValveOpen);
    }

    [Fact]
    public void Gas_that_never_settles_times_out()
    {
        var definition = TestHost.Definition();
        // A flow factor of 0.5 leaves the actual Ar flow well off its 100 sccm setpoint, so it
        // never settles within the 0.5 s allowed and the step ends as a timeout.
        definition.SetParam("PC1/Ar", "FlowFactor", "0.5");
        var result = TestHost.Load(definition).Resolve<IProcessDriver>().ExecuteStep(
            TestHost.Step((K.GasFlow("Ar"), 100), (K.GasStabilizeSeconds, 0.5)), Production);
        Assert.Equal((EqpCommandStatus.Timeout, "GasStabilizeTimeout"), (result.Command.Status, result.Command.Code));
    }

    [Fact]
    public async Task Pressure_out_of_bounds_fails_at_once_while_flow_and_reflected_power_deviations_are_retried()
    {
        var host = TestHost.Load();
        var driver = host.Resolve<IProcessDriver>();
        // Pumps to 10 Pa first so the next step starts under vacuum.
        Assert.True(driver.ExecuteStep(TestHost.Step((K.TargetPressure, 10)), Production).Success);
        // Runs in the background so the chamber can be vented while the 5 s process step is still
        // in progress.
        var step = Task.Run(() => driver.ExecuteStep(TestHost.Step((K.GasFlow("Ar"), 100), (K.StepDurationSeconds, 5),
            (K.ChamberPressureHigh, 1000), (K.MaxRetryCount, 2)), Production));
        TestHost.WaitFor(() => host.Part<IMassFlowCtrl>("PC1/Ar").IsValveOpen);
        await Task.Delay(200);
        // Venting toward 90000 Pa pushes the pressure over the step's 1000 Pa upper bound.
        await host.Resolve<IVacChamber>().Actions.GetRequired(new EquipmentActionKey("VentChamber")).ExecuteAsync(new VentArgs(90000, 60, 0), default);
        var pressure = await step;
        // Exceeding the pressure bound ends the step at once: despite MaxRetryCount 2, RetryCount
        // stays 0 and no deviation-retry line is logged.
        Assert.Contains("PressureOutOfRange: 腔体压力超过上限", pressure.ErrorMessage);
        Assert.Equal(0, pressure.OutputData["RetryCount"]);
        Assert.DoesNotContain(host.Log.Entries, entry => entry.Message.Contains("过程偏差重试"));

        // 194 of 200 sccm settles within 5 % but stays over the 5 sccm deviation limit.
        var definition = TestHost.Definition();
        definition.SetParam("PC1/Ar", "FlowFactor", "0.97");
        definition.SetParam("PC1/RF1", "ReflectedShare", "0.05");
        host = TestHost.Load(definition);
        driver = host.Resolve<IProcessDriver>();
        // The flow deviation is confirmed after 0.1 s and retried once, the one retry allowed, and
        // then the step fails. The log shows retry 1/1, and the DeviationConfirmed alarm is
        // raised.
        var flow = driver.ExecuteStep(TestHost.Step((K.GasFlow("Ar"), 200), (K.StepDurationSeconds, 1),
            (K.DeviationConfirmSeconds, 0.1), (K.MaxRetryCount, 1)), Production);
        Assert.Contains("DeviationConfirmed", flow.ErrorMessage);
        Assert.Equal(1, flow.OutputData["RetryCount"]);
        Assert.Contains(host.Log.Entries, entry => entry.Message.Contains("过程偏差重试 1/1"));
        Assert.Contains(((AlarmSystem)host.Resolve<IAlarmSystem>()).Raised, alarm => alarm.AlarmId == "VacPlasma.DeviationConfirmed");

        // RF1 at 300 W with a 5 % reflected share gives 15 W. With MaxRetryCount 0, the step fails
        // on persistent reflected power without any retry.
        var reflected = driver.ExecuteStep(TestHost.Step((K.PowerWatts(Rf1), 300), (K.StepDurationSeconds, 1),
            (K.DeviationConfirmSeconds, 0.1), (K.MaxRetryCount, 0)), Production);
        Assert.Contains("反射功率持续超限", reflected.ErrorMessage);
        Assert.Equal(0, reflected.OutputData["RetryCount"]);
    }

    [Fact]
    public void Cool_down_cuts_power_then_reaches_its_target_times_out_with_a_temperature_source_or_runs_out_without_one()
    {
        var host = TestHost.Load();
        var driver = host.Resolve<IProcessDriver>();
        var supply = host.Part<IPlasmaPowerSupply>("PC1/RF1");
        // Enables RF1 first so the cool-down step has power to cut.
        supply.EnableAsync(default).AsTask().Wait();
        var watch = Stopwatch.StartNew();
        // Here the cool-down target is reached well inside the 5 s timeout, in under 3 s, and the
        // supply ends Off.
        Assert.True(driver.ExecuteStep(TestHost.Step((K.CoolTimeoutSeconds, 5)), Production).Success);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3));
        Assert.Equal(PlasmaPowerSupplyState.Off, supply.State);

        // Writing 100 to the chamber temperature variable keeps it above the target. The 0.3 s
        // cool down then times out as CoolDownTimeout and reports the measured 100.0.
        host.Resolve<IVariableService>().Set("Plasma/Temp/Chamber", 100d, new WriteOrigin("test"));
        var hot = driver.ExecuteStep(TestHost.Step((K.CoolTimeoutSeconds, 0.3)), Production);
        Assert.Equal((EqpCommandStatus.Timeout, "CoolDownTimeout"), (hot.Command.Status, hot.Command.Code));
        Assert.Contains("实测 100.0", hot.ErrorMessage);

        var definition = TestHost.Definition();
        // With an empty temperature path there is no source to check, so the cool down passes only
        // after waiting out its full 0.3 s.
        definition.SetOption("ChamberTempVariablePath", "");
        watch.Restart();
        Assert.True(TestHost.Load(definition).Resolve<IProcessDriver>().ExecuteStep(TestHost.Step((K.CoolTimeoutSeconds, 0.3)), Production).Success);
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(0.3));
    }

    [Fact]
    public void An_error_end_cuts_only_power_and_gas_while_other_ends_also_shut_the_chamber_down()
    {
        // Error and Aborted ends both cut gas and power, but only the Aborted end also stops the
        // pump.
        foreach (var (reason, pumpStillRunning) in new[] { (ProcessEndReason.Error, true), (ProcessEndReason.Aborted, false) })
        {
            var host = TestHost.Load();
            var driver = host.Resolve<IProcessDriver>();
            // Pumping first starts the pump, so its state after End shows whether the end shut the
            // chamber down.
            Assert.True(driver.ExecuteStep(TestHost.Step((K.TargetPressure, 10)), Production).Success);
            host.Part<IMassFlowCtrl>("PC1/Ar").SetFlowAsync(new FlowRate(100), default).AsTask().Wait();
            host.Part<IPlasmaPowerSupply>("PC1/RF1").EnableAsync(default).AsTask().Wait();

            Assert.True(driver.End(Production, reason).Success);
            Assert.False(host.Part<IMassFlowCtrl>("PC1/Ar").IsValveOpen);
            Assert.Equal(PlasmaPowerSupplyState.Off, host.Part<IPlasmaPowerSupply>("PC1/RF1").State);
            Assert.Equal(pumpStillRunning, host.Part<SimPump>("PC1/Pump").IsRunning);
        }
    }

    [Fact]
    public void Nitrogen_vent_uses_its_valve_and_a_missing_valve_is_reported_while_shutdown_goes_on()
    {
        // The context's step asks for nitrogen venting, so End vents through the nitrogen vent
        // valve and leaves that valve closed.
        var nitrogen = TestHost.Context(ProcessRunOrigin.Production, null, TestHost.Step((K.NitrogenVent, true)));
        var host = TestHost.Load();
        Assert.True(host.Resolve<IProcessDriver>().End(nitrogen, ProcessEndReason.Success).Success);
        Assert.False(host.Part<IProcessValve>("PC1/nitrogenVentValve").IsOpen);

        var definition = TestHost.Definition();
        // ValvePaths leaves out the nitrogen vent valve. End then reports a single
        // NitrogenVentValveMissing failure but still goes on and stops the pump.
        definition.SetParam("PC1", "ValvePaths", "PC1/pumpValve; PC1/ventValve; PC1/coolingValve");
        host = TestHost.Load(definition);
        var driver = host.Resolve<IProcessDriver>();
        Assert.True(driver.ExecuteStep(TestHost.Step((K.TargetPressure, 10)), Production).Success);
        var missing = driver.End(nitrogen, ProcessEndReason.Success);
        Assert.Equal("NitrogenVentValveMissing", Assert.Single(missing.Failures).Code);
        Assert.False(host.Part<SimPump>("PC1/Pump").IsRunning);
    }

    [Fact]
    public void Configured_shutdown_items_run_when_enabled_and_collect_their_failures()
    {
        var host = TestHost.Load();
        var endpoints = (EndpointDirectory)host.Resolve<IEndpointDirectory>();
        // The interlock output is set beforehand so that its reset to 0 shows the shutdown item
        // ran.
        endpoints.Port("DO.RfInterlock", EndpointKind.DigitalOutput).Set(true);
        var temperature = Guid.Parse("3f1c2b7e-0a4d-4c55-9d7e-6a1b2c3d4e5f");
        // Items run in Order. HardwarePath is matched without regard to case, so do.rfinterlock
        // reaches DO.RfInterlock. The disabled item never overwrites the 100 written by the item
        // before it with its SafeValue 5.
        var shutdown = new SafeShutdownCfg
        {
            IsEnabled = true,
            Items =
            [
                new() { Name = "missing DO", Order = 1, ActionType = ShutdownActionType.DigitalOutput, HardwarePath = "DO.Missing" },
                new() { Name = "interlock", Order = 2, ActionType = ShutdownActionType.DigitalOutput, HardwarePath = "do.rfinterlock" },
                new() { Name = "apc", Order = 3, ActionType = ShutdownActionType.AnalogOutput, HardwarePath = "AO.ApcPosition", SafeValue = 100 },
                new() { Name = "disabled", Order = 4, IsEnabled = false, ActionType = ShutdownActionType.AnalogOutput, HardwarePath = "AO.ApcPosition", SafeValue = 5 },
                new() { Name = "temperature", Order = 5, ActionType = ShutdownActionType.Variable, VariableId = temperature, SafeValue = 20 },
                new() { Name = "unknown variable", Order = 6, ActionType = ShutdownActionType.Variable, VariableId = Guid.NewGuid() },
            ],
        };

        var end = host.Resolve<IProcessDriver>().End(TestHost.Context(ProcessRunOrigin.Production, shutdown), ProcessEndReason.Success);
        // Only the unknown output and the freshly generated variable id fail. Each failure is
        // named after its item and coded ConfiguredShutdownException, and the remaining items
        // still run.
        Assert.Equal(["missing DO", "unknown variable"], end.Failures.Select(failure => failure.Source));
        Assert.All(end.Failures, failure => Assert.Equal("ConfiguredShutdownException", failure.Code));
        Assert.Equal(0, endpoints.Port("DO.RfInterlock", EndpointKind.DigitalOutput).Value);
        Assert.Equal(100, endpoints.Port("AO.ApcPosition", EndpointKind.AnalogOutput).Value);
        Assert.Equal(20d, host.Resolve<IVariableService>().Get("Plasma/Temp/Chamber")!.Value.Value);
    }
}
