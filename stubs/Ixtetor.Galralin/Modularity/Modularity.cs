// Stand-in for the Galralin framework, which no registry serves: modules and the application
// bootstrap that a host runs to load them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.BackgroundWorkers;
using Ixtetor.Galralin.DependencyInjection;

namespace Ixtetor.Galralin.Modularity;

public abstract class GalralinModule
{
    public virtual void PreConfigureServices(ServiceConfigurationContext context)
    {
    }

    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }

    public virtual void PostConfigureServices(ServiceConfigurationContext context)
    {
    }

    public virtual Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        return Task.CompletedTask;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class DependsOnAttribute : Attribute
{
    public Type[] DependedModuleTypes { get; }

    public DependsOnAttribute(params Type[] dependedModuleTypes)
    {
        DependedModuleTypes = dependedModuleTypes ?? Type.EmptyTypes;
    }
}

public class ServiceConfigurationContext
{
    public IServiceCollection Services { get; }

    public ServiceConfigurationContext(IServiceCollection services)
    {
        Services = services;
    }
}

public class ApplicationInitializationContext
{
    public IServiceProvider ServiceProvider { get; }

    public ApplicationInitializationContext(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }
}

/// <summary>
/// Loads a startup module and its DependsOn graph, dependencies first, builds the container and
/// initializes the modules. Disposing it stops the background workers and the container.
/// </summary>
public sealed class GalralinApplication : IAsyncDisposable
{
    private readonly IContainer _container;

    public IServiceProvider ServiceProvider { get; }

    private GalralinApplication(IContainer container)
    {
        _container = container;
        ServiceProvider = container.Resolve<IServiceProvider>();
    }

    /// <param name="configureServices">Runs after every module has configured its services.</param>
    public static async Task<GalralinApplication> CreateAsync<TStartupModule>(Action<IServiceCollection> configureServices = null)
        where TStartupModule : GalralinModule
    {
        var modules = new List<GalralinModule>();
        AddModule(typeof(TStartupModule), modules, new HashSet<Type>());

        var services = new ServiceCollection();
        services.AddOptions();
        services.AddLogging();
        var context = new ServiceConfigurationContext(services);

        foreach (var module in modules)
        {
            module.PreConfigureServices(context);
        }

        var registeredAssemblies = new HashSet<Assembly>();
        foreach (var module in modules)
        {
            if (registeredAssemblies.Add(module.GetType().Assembly))
            {
                services.AddConventionalServices(module.GetType().Assembly);
            }

            module.ConfigureServices(context);
        }

        foreach (var module in modules)
        {
            module.PostConfigureServices(context);
        }

        configureServices?.Invoke(services);

        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule<LazyServiceProviderInjectionModule>();
        var application = new GalralinApplication(builder.Build());

        var initializationContext = new ApplicationInitializationContext(application.ServiceProvider);
        foreach (var module in modules)
        {
            await module.OnApplicationInitializationAsync(initializationContext).ConfigureAwait(false);
        }

        return application;
    }

    private static void AddModule(Type moduleType, List<GalralinModule> modules, HashSet<Type> visited)
    {
        if (!visited.Add(moduleType))
        {
            return;
        }

        foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>(true).SelectMany(x => x.DependedModuleTypes))
        {
            AddModule(dependency, modules, visited);
        }

        modules.Add((GalralinModule)Activator.CreateInstance(moduleType));
    }

    public async ValueTask DisposeAsync()
    {
        if (ServiceProvider.GetService<IBackgroundWorkerManager>() is { } backgroundWorkerManager)
        {
            await backgroundWorkerManager.StopAsync().ConfigureAwait(false);
        }

        await _container.DisposeAsync().ConfigureAwait(false);
    }
}
