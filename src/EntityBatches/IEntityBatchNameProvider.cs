/*
 * Contract exposing a single read-only Name.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

public interface IEntityBatchNameProvider
{
    string Name { get; }
}
