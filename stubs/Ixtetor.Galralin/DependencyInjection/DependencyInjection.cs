// Stand-in for the Galralin framework, which no registry serves: lifetime markers, conventional
// registration with its OnRegistered actions, and property injection of LazyServiceProvider.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.DependencyInjection;

public interface ITransientDependency
{
}

public interface ISingletonDependency
{
}

public class OnServiceRegisteredContext
{
    public Type ImplementationType { get; }

    public OnServiceRegisteredContext(Type implementationType)
    {
        ImplementationType = implementationType;
    }
}

public static class ServiceCollectionConventionalRegistrationExtensions
{
    private sealed class OnRegisteredActionList : List<Action<OnServiceRegisteredContext>>
    {
    }

    /// <summary>
    /// The action runs for each class that a later conventional registration adds.
    /// </summary>
    public static void OnRegistered(this IServiceCollection services, Action<OnServiceRegisteredContext> registrationAction)
    {
        GetOnRegisteredActions(services).Add(registrationAction);
    }

    /// <summary>
    /// Registers each concrete class of the assembly that carries a lifetime marker, as itself and as
    /// each of its interfaces (one instance per resolve or per singleton), and raises the
    /// OnRegistered actions for it.
    /// </summary>
    public static void AddConventionalServices(this IServiceCollection services, Assembly assembly)
    {
        var actions = GetOnRegisteredActions(services);
        foreach (var type in assembly.GetTypes().Where(x => x.IsClass && !x.IsAbstract && !x.IsGenericTypeDefinition))
        {
            ServiceLifetime lifetime;
            if (typeof(ISingletonDependency).IsAssignableFrom(type))
            {
                lifetime = ServiceLifetime.Singleton;
            }
            else if (typeof(ITransientDependency).IsAssignableFrom(type))
            {
                lifetime = ServiceLifetime.Transient;
            }
            else
            {
                continue;
            }

            services.Add(new ServiceDescriptor(type, type, lifetime));
            foreach (var serviceType in type.GetInterfaces()
                         .Where(x => x != typeof(ITransientDependency) && x != typeof(ISingletonDependency)))
            {
                services.Add(new ServiceDescriptor(serviceType, provider => provider.GetRequiredService(type), lifetime));
            }

            foreach (var action in actions)
            {
                action(new OnServiceRegisteredContext(type));
            }
        }
    }

    private static OnRegisteredActionList GetOnRegisteredActions(IServiceCollection services)
    {
        var actions = services.FirstOrDefault(x => x.ServiceType == typeof(OnRegisteredActionList))?.ImplementationInstance as OnRegisteredActionList;
        if (actions == null)
        {
            actions = new OnRegisteredActionList();
            services.AddSingleton(actions);
        }

        return actions;
    }
}

/// <summary>
/// Sets a public IServiceProvider property named LazyServiceProvider on every instance the container
/// activates, open generic registrations included, with the provider of the resolving scope.
/// </summary>
public class LazyServiceProviderInjectionModule : Autofac.Module
{
    protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, IComponentRegistration registration)
    {
        registration.PipelineBuilding += (_, pipeline) =>
            pipeline.Use(PipelinePhase.Activation, MiddlewareInsertionMode.EndOfPhase, (context, next) =>
            {
                next(context);
                var property = context.Instance?.GetType().GetProperty("LazyServiceProvider");
                if (property != null && property.PropertyType == typeof(IServiceProvider) && property.CanWrite)
                {
                    property.SetValue(context.Instance, context.Resolve<IServiceProvider>());
                }
            });
    }
}
