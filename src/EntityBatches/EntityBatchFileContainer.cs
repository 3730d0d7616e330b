/*
 * Marker type whose attribute names the blob container for entity batch files.
 */
using Ixtetor.Galralin.BlobStoring;

namespace Ixtetor.Galralin.Batching.EntityBatches;

[BlobContainerName("entity-batch-files")]
public class EntityBatchFileContainer
{

}
