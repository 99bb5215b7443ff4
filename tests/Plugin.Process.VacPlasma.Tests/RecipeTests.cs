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
        Assert.Equal([K.Step, K.Name, K.Enabled, K.Remarks], profile.FieldKeys.Take(4));
        Assert.Contains(K.GasFlow("O2"), profile.FieldKeys);
        Assert.Equal("massFlow/Ar/actualSccm", profile.FieldDefinitions[K.GasFlow("Ar")].ProcessValueVariable.Value);
        Assert.Equal("rfPower/RF1/forwardPower", profile.FieldDefinitions[K.PowerWatts(new PowerSupplyKey("RF1"))].ProcessValueVariable.Value);
        Assert.Equal("vacChamber/PC1/pressurePa", profile.FieldDefinitions[K.TargetPressure].ProcessValueVariable.Value);
        Assert.Equal(["vacuum", "gas", "power", "time", "temperature", "runtime", "control", "monitor"],
            profile.FieldGroups.Select(group => group.GroupId));

        var definition = TestHost.Definition();
        definition.SetParam("PC1", "PowerSupplyPaths", "");
        var withoutPower = TestHost.Load(definition).Resolve<IRecipeProfileDef>();
        Assert.DoesNotContain(withoutPower.FieldGroups, group => group.GroupId == "power");
        Assert.DoesNotContain(withoutPower.FieldKeys, K.IsPowerWatts);
    }

    [Fact]
    public void A_step_compiles_to_its_operations_in_order()
    {
        var chamber = TestHost.Load().Resolve<IVacChamber>();
        IReadOnlyList<ChamberOpKind> Plan(params (SDM.Process.Models.RecipeFieldKey, object)[] values) =>
            RecipeCompiler.Compile(TestHost.Step(values), chamber);

        Assert.Equal([ChamberOpKind.CyclePurge, ChamberOpKind.PumpDown], Plan((K.TargetPressure, 10), (K.CyclePurgeCount, 2)));
        Assert.Equal([ChamberOpKind.Process], Plan((K.GasFlow("Ar"), 100), (K.StepDurationSeconds, 5)));
        Assert.Equal([ChamberOpKind.Process, ChamberOpKind.CoolDown], Plan((K.PowerWatts(new PowerSupplyKey("RF1")), 100)));
        Assert.Equal([ChamberOpKind.Hold], Plan((K.StepDurationSeconds, 5), (K.VentFlow, 500)));
        Assert.Equal([ChamberOpKind.Vent], Plan((K.VentFlow, 500)));
        Assert.Equal([ChamberOpKind.CoolDown], Plan((K.CoolTimeoutSeconds, 5)));
        Assert.Throws<InvalidOperationException>(() => Plan((K.GasFlow("N2"), 100)));
    }
}
