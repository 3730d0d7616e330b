/*
 * Sets a row's EntityBatchId through ObjectHelper.TrySetProperty, for any row type derived from
 * EntityBatchRow.
 */
using System;

namespace Ixtetor.Galralin.Batching.EntityBatches;

public static class EntityBatchHelper
{
    public static void TrySetEntityBatchId<TEntityRow>(TEntityRow entity, Guid entityBatchId)
        where TEntityRow : EntityBatchRow
    {
        ObjectHelper.TrySetProperty(entity, x => x.EntityBatchId, () => entityBatchId);
    }
}
