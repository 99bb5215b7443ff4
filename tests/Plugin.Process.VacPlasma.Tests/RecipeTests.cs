/*
 * Checks the recipe profile built from the chamber and the compiler that turns one step into a
 * list of chamber operations. Gas and power fields are generated per gas line and per supply, each
 * tied to a process-value variable, so a chamber without supplies gets no power group. A failed
 * profile build is kept and rethrown on every read.
 */
using Plugin.Process.VacPlasma.Drivers;
using SDM.Equipment.Capabilities;
using SDM.Plugin.SDK.Recipe;
using Xunit;
using K = Plugin.Process.VacPlasma.Recipe.VacPlasmaRecipeFieldKeys;

namespace Plugin.Process.VacPlasma.Tests;

public class RecipeTests
{
    [Fact]
    public void Profile_fields_groups_and_process_values_follow_the_chamber_gas_lines_and_supplies()
    {
        var profile = TestHost.Load().Resolve<IRecipeProfileDef>();
        // The four common fields lead the field order.
        Assert.Equal([K.Step, K.Name, K.Enabled, K.Remarks], profile.FieldKeys.Take(4));
        Assert.Contains(K.GasFlow("O2"), profile.FieldKeys);
        // Each generated field points at the live variable of its part, here the actual Ar flow,
        // the RF1 forward power and the chamber pressure.
        Assert.Equal("massFlow/Ar/actualSccm", profile.FieldDefinitions[K.GasFlow("Ar")].ProcessValueVariable.Value);
        Assert.Equal("rfPower/RF1/forwardPower", profile.FieldDefinitions[K.PowerWatts(new PowerSupplyKey("RF1"))].ProcessValueVariable.Value);
        Assert.Equal("vacChamber/PC1/pressurePa", profile.FieldDefinitions[K.TargetPressure].ProcessValueVariable.Value);
        // The groups appear in this fixed order.
        Assert.Equal(["vacuum", "gas", "power", "time", "temperature", "runtime", "control", "monitor"],
            profile.FieldGroups.Select(group => group.GroupId));
        // A new step's defaults must lie within each field's range.
        foreach (var field in profile.FieldDefinitions.Values.Where(field => field.MinValue is not null))
            Assert.InRange(double.Parse(field.DefaultValue, System.Globalization.CultureInfo.InvariantCulture), field.MinValue!.Value, field.MaxValue!.Value);

        var definition = TestHost.Definition();
        // An empty PowerSupplyPaths leaves the chamber without supplies, so neither the power
        // group nor any power field is built.
        definition.SetParam("PC1", "PowerSupplyPaths", "");
        var withoutPower = TestHost.Load(definition).Resolve<IRecipeProfileDef>();
        Assert.DoesNotContain(withoutPower.FieldGroups, group => group.GroupId == "power");
        Assert.DoesNotContain(withoutPower.FieldKeys, K.IsPowerWatts);

        // A build that fails leaves nothing half built: every later read fails the same way.
        var sharedKey = TestHost.Definition();
        // A second Ar line under PC2 gives two lines the same gas key, and building the profile
        // then throws ArgumentException.
        sharedKey.Parts.Add(new SDM.Host.PartDefinition { Type = "MassFlowController", Path = "PC2/Ar" });
        sharedKey.SetParam("PC1", "GasLinePaths", "PC1/Ar; PC2/Ar");
        var broken = TestHost.Load(sharedKey).Resolve<IRecipeProfileDef>();
        Assert.Throws<ArgumentException>(() => broken.FieldKeys);
        Assert.Throws<ArgumentException>(() => broken.FieldDefinitions);
    }

    [Fact]
    public void A_step_compiles_to_its_operations_in_order()
    {
        var chamber = TestHost.Load().Resolve<IVacChamber>();
        // Local helper that compiles one step against the loaded chamber into its list of
        // operation kinds.
        IReadOnlyList<ChamberOpKind> Plan(params (SDM.Process.Models.RecipeFieldKey, object)[] values) =>
            RecipeCompiler.Compile(TestHost.Step(values), chamber);

        // Field order does not matter: purge count and target pressure compile to CyclePurge
        // followed by PumpDown.
        Assert.Equal([ChamberOpKind.CyclePurge, ChamberOpKind.PumpDown], Plan((K.TargetPressure, 10), (K.CyclePurgeCount, 2)));
        Assert.Equal([ChamberOpKind.Process], Plan((K.GasFlow("Ar"), 100), (K.StepDurationSeconds, 5)));
        // Power alone compiles to Process followed by CoolDown.
        Assert.Equal([ChamberOpKind.Process, ChamberOpKind.CoolDown], Plan((K.PowerWatts(new PowerSupplyKey("RF1")), 100)));
        // A duration together with a vent flow compiles to Hold alone; the vent flow gives Vent
        // only when no duration is set.
        Assert.Equal([ChamberOpKind.Hold], Plan((K.StepDurationSeconds, 5), (K.VentFlow, 500)));
        Assert.Equal([ChamberOpKind.Vent], Plan((K.VentFlow, 500)));
        Assert.Equal([ChamberOpKind.CoolDown], Plan((K.CoolTimeoutSeconds, 5)));
        // A setpoint for a gas the chamber lacks makes compilation throw.
        Assert.Throws<InvalidOperationException>(() => Plan((K.GasFlow("N2"), 100)));
    }
}
