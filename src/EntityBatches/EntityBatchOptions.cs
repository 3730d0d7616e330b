using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchOptions
{
    public EntityBatchWorkersOptions Workers { get; } = new EntityBatchWorkersOptions();

    /// <summary>
    /// Rows a processor fetches per page.
    /// </summary>
    public int MaxRowSize { get; set; } = 100;

    public TimeSpan DelayBetweenBatches { get; set; } = TimeSpan.FromSeconds(1);

    public TimeSpan DelayBetweenRows { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// How long after its last row was processed a batch waits for the completed sweep.
    /// </summary>
    public TimeSpan MinimumCompletedLifespan { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A row still processing after this long is taken as abandoned and queued again.
    /// </summary>
    public TimeSpan InProgressLeaseDuration { get; set; } = TimeSpan.FromMinutes(5);
}

public class EntityBatchWorkersOptions
{
    public EntityBatchesWorkerOptions Completed { get; } = new EntityBatchesWorkerOptions();

    public EntityBatchesWorkerOptions Interrupted { get; } = new EntityBatchesWorkerOptions();

    public EntityBatchesWorkerOptions Processing { get; } = new EntityBatchesWorkerOptions();
}

public class EntityBatchesWorkerOptions
{
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Milliseconds between two runs of the worker.
    /// </summary>
    public int Period { get; set; } = 5000;

    /// <summary>
    /// Batches taken per run; zero or less takes them all.
    /// </summary>
    public int MaxRowSize { get; set; } = 100;
}
