// Stand-in for the host application's start: registers the host services, then loads a plug-in module
// as the host does (RegisterTypes, OnInitialized).
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Machine.Configuration;
using SDM.Process.Abstractions;
using SDM.UI.Foundation.Abstractions;
using SDM.Variable.Abstractions;

namespace SDM.Host;

public sealed class LoadedHost(ContainerExtension container, HostLog log)
{
    public ContainerExtension Container => container;
    public HostLog Log => log;

    public T Resolve<T>() where T : notnull => container.ServiceProvider.GetRequiredService<T>();
}

public static class HostLoader
{
    private static readonly string[] WpfAssemblies = ["PresentationFramework", "PresentationCore", "WindowsBase", "System.Xaml"];

    public static LoadedHost Load(IModule module, MachineDefinition definition)
    {
        var container = new ContainerExtension();
        var log = new HostLog();
        container.Services
            .AddSingleton<ILogService>(log)
            .AddSingleton<IActiveMachineDefinition>(new MachineConfiguration(definition.Configuration))
            .AddSingleton<IOperationGate>(new OperationGate(definition.Mode))
            .AddSingleton<IEndpointDirectory>(new EndpointDirectory(definition.Endpoints))
            .AddSingleton<IVariableService>(new VariableService(definition.Variables))
            .AddSingleton<IAlarmSystem, AlarmSystem>()
            .AddSingleton<IRecipeEditorShellFactory>(_ => new RecipeEditorShellFactory())
            .AddSingleton<IDevicePartTree>(provider => new DevicePartTree(definition, provider.GetServices<IPartTypeProvider>()))
            .AddSingleton<IProcessSystem>(provider => new ProcessSystem(provider, definition.SafeShutdown));
        try
        {
            module.RegisterTypes(container);
        }
        catch (FileNotFoundException ex) when (WpfAssemblies.Any(name => ex.FileName?.StartsWith(name + ",", StringComparison.Ordinal) == true))
        {
            // Every service is populated before the module registers its WPF views for navigation.
            log.Warn($"[Host] WPF 不在本机，导航视图未注册: {ex.FileName}");
        }
        module.OnInitialized(container);
        return new LoadedHost(container, log);
    }
}

/// <summary>A flow's variables and the production it runs for.</summary>
public sealed class FlowContext : IFlowContext
{
    public ProductionContext? Production { get; init; }
    public ConcurrentDictionary<string, object?> Variables { get; } = new(StringComparer.Ordinal);

    public T? GetVariable<T>(string name) => Variables.TryGetValue(name, out var value) && value is T typed ? typed : default;

    public void SetVariable(string name, object? value) => Variables[name] = value;
}
