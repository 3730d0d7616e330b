/*
 * Repository for entity batches. It offers a file-token lookup, reads of waiting or interrupted
 * batches that take a maxRowSize argument, not-completed reads over a set of ids, and a count and
 * a list that share the same filter parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public interface IEntityBatchRepository : IRepository<EntityBatch, Guid>
{
    Task<string> GetFileTokenAsync(Guid id, CancellationToken cancellationToken = default);

    Task<List<EntityBatch>> GetWaitingAsync(int maxRowSize, CancellationToken cancellationToken = default);

    Task<List<EntityBatch>> GetInterruptedAsync(int maxRowSize, CancellationToken cancellationToken = default);

    Task<List<EntityBatch>> GetNotCompletedByIdsAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);
    
    Task<List<Guid>> GetNotCompletedIdsByIdsAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(
        string filterText = null,
        string entityName = null, string name = null,
        EntityBatchStatus? status = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// By default nothing is skipped and every match is returned. Passing the same filters to
    /// GetCountAsync gives the total behind a page.
    /// </summary>
    Task<List<EntityBatch>> GetListAsync(
        string filterText = null,
        string entityName = null, string name = null,
        EntityBatchStatus? status = null,
        string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default);
}
