/*
 * Contract for entities that carry a nullable batch row id.
 */
using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public interface IBatchingEntity
{
    Guid? BatchRowId { get; set; }
}
