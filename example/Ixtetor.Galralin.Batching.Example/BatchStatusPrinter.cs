/*
 * Writes one console line for each of three distributed events: a batch status change, a row
 * status change and a batch completion. Each handler only formats the event's fields and returns
 * an already completed task, so no handler waits or keeps state between events.
 */
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.EventBus.Distributed;

namespace Ixtetor.Galralin.Batching.Example;

/// <summary>
/// Prints the status events of batches and rows as they arrive.
/// </summary>
public class BatchStatusPrinter :
    IDistributedEventHandler<EntityBatchStatusChangedEto>,
    IDistributedEventHandler<EntityBatchRowStatusChangedEto>,
    IDistributedEventHandler<EntityBatchCompletedEto>,
    ITransientDependency
{
    public Task HandleEventAsync(EntityBatchStatusChangedEto eventData)
    {
        // A null Reason prints as nothing, which leaves a trailing space after the new status.
        Console.WriteLine($"  event: batch {eventData.OldStatus} -> {eventData.Status} {eventData.Reason}");
        return Task.CompletedTask;
    }

    public Task HandleEventAsync(EntityBatchRowStatusChangedEto eventData)
    {
        Console.WriteLine($"  event: row {eventData.Id} {eventData.OldStatus} -> {eventData.Status} {eventData.Reason}");
        return Task.CompletedTask;
    }

    public Task HandleEventAsync(EntityBatchCompletedEto eventData)
    {
        Console.WriteLine($"  event: batch {eventData.Id} of {eventData.RowTypeName} completed");
        return Task.CompletedTask;
    }
}
