/*
 * Names the distributed locks of the processing, completed and interrupted batch workers, one
 * constant per worker in its own nested class; the three strings all differ.
 */
namespace Ixtetor.Galralin.Batching;

public static class GalralinBatchingConsts
{
    public static class EntityBatches
    {
        public static class ProcessingWorker
        {
            public const string DistributedLockName = "GalralinBatching.EntityBatches.ProcessingWorker";
        }

        public static class CompletedWorker
        {
            public const string DistributedLockName = "GalralinBatching.EntityBatches.CompletedWorker";
        }

        public static class InterruptedWorker
        {
            public const string DistributedLockName = "GalralinBatching.EntityBatches.InterruptedWorker";
        }
    }
}
