// Stand-in for the Galralin framework, which no registry serves: events go to the handlers
// registered in this process's container.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.EventBus.Distributed;

public interface IDistributedEventHandler<in TEvent>
{
    Task HandleEventAsync(TEvent eventData);
}

public interface IDistributedEventBus
{
    /// <summary>
    /// With onUnitOfWorkComplete, the handlers run when the open unit of work completes, and never
    /// if it is disposed uncompleted; without an open one they run at once.
    /// </summary>
    Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true)
        where TEvent : class;

    Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true);
}

public class InProcessDistributedEventBus : IDistributedEventBus
{
    protected IServiceScopeFactory ServiceScopeFactory { get; }

    protected IUnitOfWorkManager UnitOfWorkManager { get; }

    public InProcessDistributedEventBus(IServiceScopeFactory serviceScopeFactory, IUnitOfWorkManager unitOfWorkManager)
    {
        ServiceScopeFactory = serviceScopeFactory;
        UnitOfWorkManager = unitOfWorkManager;
    }

    public virtual Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true)
        where TEvent : class
    {
        return PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete, useOutbox);
    }

    public virtual Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true)
    {
        var unitOfWork = UnitOfWorkManager.Current;
        if (onUnitOfWorkComplete && unitOfWork != null)
        {
            unitOfWork.OnCompleted(() => TriggerHandlersAsync(eventType, eventData));
            return Task.CompletedTask;
        }

        return TriggerHandlersAsync(eventType, eventData);
    }

    protected virtual async Task TriggerHandlersAsync(Type eventType, object eventData)
    {
        using var scope = ServiceScopeFactory.CreateScope();
        var handlerType = typeof(IDistributedEventHandler<>).MakeGenericType(eventType);
        var handleMethod = handlerType.GetMethod(nameof(IDistributedEventHandler<object>.HandleEventAsync));
        foreach (var handler in scope.ServiceProvider.GetServices(handlerType))
        {
            await ((Task)handleMethod!.Invoke(handler, new[] { eventData })!).ConfigureAwait(false);
        }
    }
}
