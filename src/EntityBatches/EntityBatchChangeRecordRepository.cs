// Stand-in persistence: the module's change-record repository on the framework stand-in's in-memory
// store, in place of a database.
using System;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchChangeRecordRepository : InMemoryRepository<EntityBatchChangeRecord, Guid>, IEntityBatchChangeRecordRepository, ITransientDependency
{
}
