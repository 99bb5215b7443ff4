// Stand-in for Prism: module, container registry and provider over Microsoft's DI container, and the
// navigation interfaces.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        /// <summary>Copies every registration of the collection into the container.</summary>
        void Populate(IServiceCollection services);

        /// <summary>Registers the view under the navigation name, with the view model it binds.</summary>
        void RegisterForNavigation<TView, TViewModel>(string name);
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public sealed class ContainerExtension : IContainerRegistry, IContainerProvider
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private readonly Dictionary<string, (Type View, Type ViewModel)> _navigation = new(StringComparer.Ordinal);
        private ServiceProvider? _provider;

        public IServiceCollection Services => _services;

        public IReadOnlyDictionary<string, (Type View, Type ViewModel)> Navigation => _navigation;

        /// <summary>Built at the first resolution; later registrations no longer reach it.</summary>
        public IServiceProvider ServiceProvider => _provider ??= _services.BuildServiceProvider();

        public void Populate(IServiceCollection services)
        {
            foreach (var descriptor in services) _services.Add(descriptor);
        }

        public void RegisterForNavigation<TView, TViewModel>(string name)
        {
            _services.AddTransient(typeof(TView));
            _navigation[name] = (typeof(TView), typeof(TViewModel));
        }

        public object Resolve(Type type) => ServiceProvider.GetRequiredService(type);
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Navigation.Regions
{
    public sealed class NavigationContext
    {
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }
}
