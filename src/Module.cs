/*
 * Registers the vacuum plasma process plugin's services with the Prism container. It fills a
 * Microsoft DI ServiceCollection with process nodes, recipe and product providers, composite
 * settings, a workspace task, the vacuum chamber, the process driver and the debug panels. It then
 * copies that collection into Prism with Populate and finally registers the leak-check navigation
 * view. The lambda registrations are singleton factories, so they run when the service is first
 * resolved, not while the module registers. A missing or ambiguous chamber therefore surfaces as
 * an exception at resolution time.
 */
using System;
using System.Linq;
using Plugin.Process.VacPlasma.Cfg;
using Plugin.Process.VacPlasma.Drivers;
using Plugin.Process.VacPlasma.Equipment;
using Plugin.Process.VacPlasma.Nodes;
using Plugin.Process.VacPlasma.Recipe;
using Plugin.Process.VacPlasma.Views;
using SDM.Core.Abstractions;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Exps;
using SDM.Plugin.SDK.Navigation;
using SDM.Plugin.SDK.Recipe;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Abstractions;
using SDM.UI.Foundation.Abstractions;
using SDM.UI.Foundation.Settings;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using Plugin.Process.VacPlasma.ViewModels;
using SDM.Equipment.Abstractions;
using SDM.Variable.Abstractions;

namespace Plugin.Process.VacPlasma;

[AutoRegister]
public class Module : IModule
{
    /// <summary>
    /// Order matters: everything must be added to services before Populate copies it, and
    /// navigation is then registered directly on the Prism registry.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // A separate collection is used so the DI extension methods below can be applied; its
        // contents reach Prism only through Populate.
        var services = new ServiceCollection();

        services.AddSingleton<ChamberPartTypeProvider>();
        services.AddSingletonAlias<IPartTypeProvider, ChamberPartTypeProvider>();

        // 节点
        services.AddTransient<AbortNode>();
        // Transient, so each resolution yields a fresh node instance.
        services.AddTransient<PauseNode>();
        services.AddTransient<RunProcessNode>();
        services.AddTransient<StatusNode>();

        // ==========================================
        // 手动配置
        // ==========================================
        ConfigureManual(services);

        // Anything added to services after this call would not be seen by the container.
        containerRegistry.Populate(services);

        // ==========================================
        // Prism 配置（导航）
        // ==========================================
        ConfigurePrism(containerRegistry);
    }

    /// <summary>
    /// Holds every registration that uses a factory or an extension helper; it only adds to the
    /// collection and resolves nothing.
    /// </summary>
    private void ConfigureManual(IServiceCollection services)
    {
        // 配方定义
        services.AddSingleton<RecipeProfile>();
        services.AddSingletonAlias<IRecipeProfileDef, RecipeProfile>();

        // 产品数据提供器
        services.AddSingleton<ExpsProvider>();
        services.AddSingletonAlias<IProductExpsProvider, ExpsProvider>();

        // 配方编辑器视图提供器
        services.AddSingleton<RecipeEditorProvider>();
        services.AddSingletonAlias<IRecipeEditorViewProvider, RecipeEditorProvider>();

        // ==========================================
        // 组合设置
        // ==========================================
        services.RegisterCompositeMachineMember<Options>(
            "Composite.Process.General",
            titleKey: "VacPlasma.SettingsTitle",
            order: 21,
            true,
            supportedOperationModes: OperationMode.Debug,
            industryPackIds: ["3C"]);

        // ==========================================
        // 工作区任务注册
        // ==========================================
        services.AddSingleton(new WorkspaceTaskDefinition
        {
            TaskId = "Process.LeakCheck",
            WorkspaceId = "Workspace.Process",
            ViewId = "VacPlasma.LeakCheck",
            TextKey = "Main.NavProcessLeakCheck",
            Icon = "Process",
            Order = 40,
            DefaultIntent = "Debug",
            IndustryPackIds = ["3C"],
            ShowInWorkspaceTaskBar = true,
        });

        // ==========================================
        // 部件实例注册：从设备树按类型取真空腔体部件
        // ==========================================
        services.AddSingleton<IVacChamber>(ctx =>
        {
            // Fails at first resolution of IVacChamber when the device tree has no loaded tree.
            var tree = ctx.GetRequiredService<IDevicePartTree>().Tree
                ?? throw new InvalidOperationException("设备部件树不可用，无法装配真空腔体。");
            var chambers = tree.PartsOfType<IVacChamber>().ToArray();
            // Exactly one chamber is accepted: with two on the tree, the message reports "2" and
            // nothing is chosen.
            return chambers.Length switch
            {
                1 => chambers[0],
                0 => throw new InvalidOperationException("设备部件树上没有真空腔体。"),
                _ => throw new InvalidOperationException($"当前插件只接受一个已确定的真空腔体，但设备树上有 {chambers.Length} 个。")
            };
        });

        // ==========================================
        // 工艺驱动器
        // ==========================================
        services.AddSingleton<IProcessDriver>(ctx =>
        {
            // Required services throw when absent; the optional ones resolved below become null
            // arguments to ProcessDriver instead.
            var logService = ctx.GetRequiredService<ILogService>();
            // The "Process"/"VacPlasma" configuration is read only once, when the singleton driver
            // is built, so later changes don't reach this instance.
            var cfg = ctx.GetRequiredService<IActiveMachineDefinition>()
                .Capture()
                .ReadConfiguration<Options>(
                    "Process",
                    "VacPlasma");
            var vacChamber = ctx.GetRequiredService<IVacChamber>();
            var gate = ctx.GetRequiredService<IOperationGate>();
            // The endpoint directory, variable service and alarm system may be null here.
            var epDirectory = ctx.GetService<IEndpointDirectory>();
            var variableService = ctx.GetService<IVariableService>();
            var alarmSystem = ctx.GetService<IAlarmSystem>();

            return new ProcessDriver(logService, cfg, vacChamber, gate, epDirectory, variableService, alarmSystem);
        });

        // 工艺版本号提供器
        services.AddSingleton<IProcessVersionProvider, ProcessVersionProvider>();

        // ==========================================
        // 手动调试视图
        // ==========================================
        services.AddSingleton(ctx => new ManualViewModel(
            ctx.GetRequiredService<ILogService>(),
            ctx.GetRequiredService<IVacChamber>()));

        // 检漏视图
        services.AddSingleton(ctx => new LeakCheckViewModel(
            ctx.GetRequiredService<ILogService>(),
            ctx.GetRequiredService<IVacChamber>(),
            ctx.GetRequiredService<IOperationGate>()));

        // Wraps the singleton ManualViewModel, so this panel and any other consumer of that view
        // model share the same state.
        services.AddSingleton<IProcessDebugManualPanel>(ctx =>
            new ManualViewProvider(ctx.GetRequiredService<ManualViewModel>()));

        // 工艺调试扩展点面板提供器
        services.AddSingleton<IProcessDebugMimicPanel>(ctx =>
            new ChamberStatusViewProvider(
                ctx.GetRequiredService<ILogService>(),
                ctx.GetRequiredService<IVacChamber>(),
                ctx.GetService<IDevicePartTree>()));

        // 工艺参数面板提供器
        services.AddSingleton<IProcessDebugParameterPanel>(ctx =>
            new ChamberParametersViewProvider(
                ctx.GetRequiredService<ILogService>(),
                ctx.GetRequiredService<IVacChamber>(),
                ctx.GetRequiredService<IOperationGate>(),
                ctx.GetRequiredService<IProcessSystem>(),
                ctx.GetRequiredService<IDevicePartTree>()));
    }

    /// <summary>
    /// The navigation key must match the ViewId of the Process.LeakCheck workspace task above, or
    /// the task opens nothing.
    /// </summary>
    private void ConfigurePrism(IContainerRegistry containerRegistry)
    {
        // 注册导航视图
        containerRegistry.RegisterForNavigation<LeakCheckView, LeakCheckViewModel>("VacPlasma.LeakCheck");
    }

    /// <summary>
    /// No work runs after the container is built; every service is created on demand.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
