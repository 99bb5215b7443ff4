using Plugin.Process.VacPlasma;
using SDM.Host;
using SDM.Process.Models;

namespace Plugin.Process.VacPlasma.Tests;

/// <summary>Loads the plug-in as the host does, on the example's machine with simulated time sped up.</summary>
internal static class TestHost
{
    public static MachineDefinition Definition()
    {
        var definition = MachineDefinition.Load(Path.Combine(AppContext.BaseDirectory, "machine.json"));
        definition.Simulation.TimeScale = 1000;
        return definition;
    }

    public static LoadedHost Load(MachineDefinition? definition = null) => HostLoader.Load(new Module(), definition ?? Definition());

    public static void SetParam(this MachineDefinition definition, string path, string name, string value) =>
        definition.Parts.Single(part => part.Path == path).Params[name] = value;

    public static RecipeStep Step(params (string Key, object Value)[] values) =>
        new(values.ToDictionary(value => new RecipeFieldKey(value.Key), value => new StepParam(Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture)!)));
}
