/*
 * Builds test fixtures for the VacPlasma plug-in: loads the machine definition, loads the host
 * through HostLoader, and provides helpers for recipe steps, run contexts and start requests.
 * Tests edit the definition with SetParam or SetOption before passing it to Load.
 */
using Plugin.Process.VacPlasma;
using SDM.Equipment.Parts;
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

    /// <summary>
    /// Without an argument, each call reads machine.json again, so tests never share one
    /// definition.
    /// </summary>
    public static LoadedHost Load(MachineDefinition? definition = null) => HostLoader.Load(new Module(), definition ?? Definition());

    /// <summary>
    /// Single throws unless exactly one part has this path.
    /// </summary>
    public static void SetParam(this MachineDefinition definition, string path, string name, string value) =>
        definition.Parts.Single(part => part.Path == path).Params[name] = value;

    /// <summary>
    /// Both configuration sections must already exist; a missing one yields null and the indexing
    /// then throws.
    /// </summary>
    public static void SetOption(this MachineDefinition definition, string name, object value) =>
        definition.Configuration["Process"]!["VacPlasma"]![name] = System.Text.Json.JsonSerializer.SerializeToNode(value);

    /// <summary>
    /// The cast goes through object, so a part that is not T throws InvalidCastException.
    /// </summary>
    public static T Part<T>(this LoadedHost host, string path) where T : class =>
        (T)(object)host.Resolve<IDevicePartTree>().Tree!.Parts.Single(part => part.Path == path);

    /// <summary>
    /// Values are formatted with the invariant culture, so 1.5 becomes "1.5" under any locale; a
    /// repeated key makes ToDictionary throw.
    /// </summary>
    public static RecipeStep Step(params (RecipeFieldKey Key, object Value)[] values) =>
        new(values.ToDictionary(value => value.Key,
            value => new StepParam(Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture)!)));

    public static ProcessExecutionContext Context(ProcessRunOrigin origin, SafeShutdownCfg? shutdown, params RecipeStep[] steps) => new()
    {
        RecipeName = "test",
        ChamberKey = "PC1",
        Steps = steps.Select((step, index) => new ProcessExecutionStep(index, step)).ToArray(),
        Run = new ProcessRunInfo(origin),
        SafeShutdownCfg = shutdown ?? new SafeShutdownCfg(),
    };

    public static ProcessStart Start(params RecipeStep[] steps) =>
        new(ProcessVersionProvider.ProcessVersionId, new ProcessBinding("PLASMA-01", "VacPlasma", "PC1"),
            new ProcessRecipe("test", 1, steps), ProcessRunOrigin.Production);

    /// <summary>
    /// Polls for up to 20 seconds, then fails the test.
    /// </summary>
    public static void WaitFor(Func<bool> condition) =>
        Xunit.Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(20)), "condition not reached in time");
}
