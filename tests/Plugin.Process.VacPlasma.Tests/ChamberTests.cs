/*
 * Checks the vacuum chamber part loaded through TestHost. It confirms that the chamber's roles
 * come from configured paths and that its snapshot state follows pressure, pump and gauge
 * validity. It also checks that the manual view model keeps showing loaded values until it is
 * refreshed. Each test loads its own host, sometimes from an edited definition, so no state
 * carries over between tests, and chamber actions are run by key through the chamber's action
 * table.
 */
using Plugin.Process.VacPlasma.ViewModels;
using SDM.Equipment.Actions;
using SDM.Equipment.Capabilities;
using SDM.Host;
using Xunit;

namespace Plugin.Process.VacPlasma.Tests;

public class ChamberTests
{
    /// <summary>
    /// Looks the action up by key, so GetRequired throws if the chamber lacks it, and blocks on the
    /// async result so the facts can stay synchronous. Pass null for actions that take no
    /// arguments.
    /// </summary>
    private static EqpCommandResult Run(IVacChamber chamber, string action, object? args = null) =>
        chamber.Actions.GetRequired(new EquipmentActionKey(action)).ExecuteAsync(args, default).GetAwaiter().GetResult();

    [Fact]
    public void The_chamber_resolves_its_roles_from_paths_and_its_state_follows_pressure_and_pump()
    {
        var chamber = TestHost.Load().Resolve<IVacChamber>();
        Assert.Equal("PC1/Pump", chamber.VacuumPump!.Path);
        Assert.Equal(["Ar", "O2"], chamber.GasLines.Select(line => line.Key));
        Assert.Equal("RF1", chamber.PowerSupplies.Single().Key.Value);
        Assert.Equal(4, chamber.Valves.Count);
        // A freshly loaded chamber starts at Atmosphere, and its pressure variable reads 101325
        // Pa.
        Assert.Equal(VacChamberState.Atmosphere, chamber.GetSnapshot().State);
        var pressureTag = chamber.Variables.Single(variable => variable.Path == "vacChamber/PC1/pressurePa");
        Assert.Equal(101325d, pressureTag.Read());

        // Evacuates toward 10 Pa with 60 and 0 as the other arguments. The action returns while
        // the pump is still running, so the state is Evacuating and the pressure already lies
        // between 0.5 and 10 Pa.
        Assert.True(Run(chamber, "EvacuateChamber", new EvacuateArgs(10, 60, 0)).IsSuccess);
        var pumping = chamber.GetSnapshot();
        Assert.Equal(VacChamberState.Evacuating, pumping.State);
        Assert.InRange(pumping.ChamberPressure.Pascal, 0.5, 10);

        // SafeShutdown leaves the chamber at Vacuum instead of bringing it back to Atmosphere.
        Assert.True(Run(chamber, "SafeShutdown").IsSuccess);
        Assert.Equal(VacChamberState.Vacuum, chamber.GetSnapshot().State);
    }

    [Fact]
    public void An_invalid_gauge_gives_unknown_state_and_zero_pressure()
    {
        var definition = TestHost.Definition();
        definition.SetParam("PC1/Gauge", "IsValid", "false");
        var snapshot = TestHost.Load(definition).Resolve<IVacChamber>().GetSnapshot();
        // With the gauge marked invalid, the snapshot reports Unknown state, 0 Pa and
        // IsPressureValid false instead of a reading.
        Assert.Equal((VacChamberState.Unknown, 0d, false), (snapshot.State, snapshot.ChamberPressure.Pascal, snapshot.IsPressureValid));
    }

    [Fact]
    public void Role_configuration_needs_every_parameter_refuses_duplicates_and_leaves_empty_roles_out()
    {
        var definition = TestHost.Definition();
        definition.Parts.Single(part => part.Path == "PC1").Params.Remove("CylinderPaths");
        // Removing one role parameter makes resolution throw, and the message names the missing
        // key.
        var missing = Assert.Throws<InvalidOperationException>(() => TestHost.Load(definition).Resolve<IVacChamber>());
        Assert.Contains("缺少角色配置 CylinderPaths", missing.Message);

        definition = TestHost.Definition();
        // Paths are compared without regard to case, so PC1/Ar and pc1/ar count as the same part
        // and the duplicate is refused.
        definition.SetParam("PC1", "GasLinePaths", "PC1/Ar; pc1/ar");
        Assert.Contains("重复引用", Assert.Throws<InvalidOperationException>(() => TestHost.Load(definition).Resolve<IVacChamber>()).Message);

        definition = TestHost.Definition();
        // A blank path means the role is absent, so the chamber resolves with no pressure
        // controller and its snapshot carries no pressure-control data.
        definition.SetParam("PC1", "PressureControllerPath", " ");
        var chamber = TestHost.Load(definition).Resolve<IVacChamber>();
        Assert.Null(chamber.PressureController);
        Assert.Null(chamber.GetSnapshot().PressureControl);
    }

    [Fact]
    public void The_manual_panel_shows_state_and_pressure_and_refreshes()
    {
        var host = TestHost.Load();
        var viewModel = host.Resolve<ManualViewModel>();
        // The values are read straight after this unawaited call, so the test relies on the load
        // having finished by then.
        viewModel.LoadAsync();
        Assert.Equal(("Atmosphere", 101325d), (viewModel.ChamberStateText, viewModel.PressurePa));

        Run(host.Resolve<IVacChamber>(), "EvacuateChamber", new EvacuateArgs(10, 60, 0));
        // A second LoadAsync still shows Atmosphere after the evacuation; only RefreshCommand
        // picks up Evacuating and the lower pressure.
        viewModel.LoadAsync();
        Assert.Equal("Atmosphere", viewModel.ChamberStateText);
        viewModel.RefreshCommand.Execute(null);
        Assert.Equal("Evacuating", viewModel.ChamberStateText);
        Assert.True(viewModel.PressurePa <= 10);
    }
}
