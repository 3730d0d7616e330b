/*
 * Repository of batch change records keyed by Guid, adding nothing to IRepository.
 */
using System;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public interface IEntityBatchChangeRecordRepository : IRepository<EntityBatchChangeRecord, Guid>
{
}
