/*
 * Checks what loading the plugin registers and how its Options reach the driver. The driver binds
 * to the one chamber in the part tree and refuses a tree with two. Option values from the
 * definition's configuration, or the defaults when that section is absent, decide the
 * reflected-power check that ends a step. HoldWithRfOn is the shared probe: it turns RF1 on at 300
 * W with a given reflected share and runs a 0.1 s hold.
 */
using System.ComponentModel.DataAnnotations;
using Plugin.Process.VacPlasma.Cfg;
using Plugin.Process.VacPlasma.Drivers;
using Plugin.Process.VacPlasma.Nodes;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.Host;
using SDM.Plugin.SDK.Exps;
using SDM.Plugin.SDK.Navigation;
using SDM.Plugin.SDK.Recipe;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using SDM.UI.Foundation.Settings;
using Xunit;
using K = Plugin.Process.VacPlasma.Recipe.VacPlasmaRecipeFieldKeys;

namespace Plugin.Process.VacPlasma.Tests;

public class PluginLoadTests
{
    [Fact]
    public void Loading_registers_every_service_and_binds_the_driver_to_the_single_chamber()
    {
        var host = TestHost.Load();

        Assert.NotNull(host.Resolve<IProcessDebugManualPanel>());
        Assert.NotNull(host.Resolve<IProcessDebugMimicPanel>());
        Assert.NotNull(host.Resolve<IProcessDebugParameterPanel>());
        Assert.NotNull(host.Resolve<RunProcessNode>());
        Assert.NotNull(host.Resolve<PauseNode>());
        Assert.NotNull(host.Resolve<AbortNode>());
        Assert.NotNull(host.Resolve<StatusNode>());
        // The leak check is offered as a workspace task with this view id, and the exps provider
        // points at the recipe profile the plugin registers.
        Assert.Equal("VacPlasma.LeakCheck", host.Resolve<WorkspaceTaskDefinition>().ViewId);
        Assert.Equal(host.Resolve<IRecipeProfileDef>().ProfileId, host.Resolve<IProductExpsProvider>().Def.RecipeProfileId);
        // Loading adds no navigation entries, and the log carries a line naming
        // PresentationFramework.
        Assert.Empty(host.Container.Navigation);
        Assert.Contains(host.Log.Entries, entry => entry.Message.Contains("PresentationFramework"));

        var chamber = host.Resolve<IVacChamber>();
        // Resolving IVacChamber returns the very instance that sits in the part tree.
        Assert.Same(host.Resolve<IDevicePartTree>().Tree!.PartsOfType<IVacChamber>().Single(), chamber);
        var driver = Assert.IsType<ProcessDriver>(host.Resolve<IProcessDriver>());
        Assert.True(driver.ExecuteStep(TestHost.Step((K.StepDurationSeconds, 0.05)), TestHost.Context(ProcessRunOrigin.Production, null)).Success);
    }

    [Fact]
    public void A_tree_with_two_chambers_is_refused_when_the_driver_is_resolved()
    {
        var definition = TestHost.Definition();
        var first = definition.Parts.Single(part => part.Type == "VacChamber");
        // The second chamber reuses the first one's params. Loading still works, and only
        // resolving the driver throws, with a message counting 2.
        definition.Parts.Add(new PartDefinition { Type = "VacChamber", Path = "PC2", Params = first.Params });

        var error = Assert.Throws<InvalidOperationException>(() => TestHost.Load(definition).Resolve<IProcessDriver>());
        Assert.Contains("有 2 个", error.Message);
    }

    [Fact]
    public void Options_are_a_machine_settings_member_and_a_configured_value_reaches_the_driver()
    {
        Assert.Contains(TestHost.Load().Container.Services, service => service.ImplementationInstance is CompositeMachineMember
        {
            // The options are registered as a machine settings member of the general process
            // composite.
            OptionsType: var type, CompositeId: "Composite.Process.General"
        } && type == typeof(Options));

        // 300 W at a 5 % reflected share gives 15 W: under the default 50 W limit, over a configured 10 W.
        var definition = TestHost.Definition();
        Assert.True(HoldWithRfOn(definition, 0.05).Success);
        // With a 10 W limit, the same 15 W of reflection fails the step, and both values appear in
        // the message with one decimal.
        definition.SetOption(nameof(Options.MaxReflectedPowerW), 10);
        var result = HoldWithRfOn(definition, 0.05);
        Assert.False(result.Success);
        Assert.Contains("RF1 反射功率 15.0W 超过阈值 10.0W", result.ErrorMessage);
        // With matching disabled, the reflected-power check no longer fails the step, even at the
        // 10 W limit.
        definition.SetOption(nameof(Options.MatchingEnabled), false);
        Assert.True(HoldWithRfOn(definition, 0.05).Success);
    }

    [Fact]
    public void A_configured_value_out_of_its_range_is_refused_and_an_absent_section_gives_the_defaults()
    {
        var definition = TestHost.Definition();
        // 0 lies outside the allowed range for DefaultVacTimeoutSec, so resolving the driver
        // throws ValidationException.
        definition.SetOption(nameof(Options.DefaultVacTimeoutSec), 0);
        Assert.Throws<ValidationException>(() => TestHost.Load(definition).Resolve<IProcessDriver>());

        // With no configuration at all the defaults apply: 20 % of 300 W is 60 W, which is over
        // the 50 W default.
        definition.Configuration.Clear();
        var result = HoldWithRfOn(definition, 0.2);
        Assert.Contains("RF1 反射功率 60.0W 超过阈值 50.0W", result.ErrorMessage);
    }

    /// <summary>A 0.1 s hold with RF1 on at 300 W and the given reflected share.</summary>
    internal static ProcessStepResult HoldWithRfOn(MachineDefinition definition, double reflectedShare)
    {
        // Culture-invariant formatting keeps a decimal point whatever the machine culture.
        definition.SetParam("PC1/RF1", "ReflectedShare", reflectedShare.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var host = TestHost.Load(definition);
        var supply = host.Part<IPlasmaPowerSupply>("PC1/RF1");
        // Power is set before the supply is enabled, and both calls are waited on so that RF1 is
        // already on when the step runs.
        supply.SetPowerAsync(new Power(300), default).AsTask().Wait();
        supply.EnableAsync(default).AsTask().Wait();
        return host.Resolve<IProcessDriver>().ExecuteStep(TestHost.Step((K.StepDurationSeconds, 0.1)), TestHost.Context(ProcessRunOrigin.Production, null));
    }
}
