/*
 * Carries the id and row type name of a completed batch.
 */
using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public class EntityBatchCompletedEto
{
    public Guid Id { get; set; }

    public string RowTypeName { get; set; }
}
