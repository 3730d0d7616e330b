/*
 * Holds the entity batch configurations in a get-only collection that starts empty.
 */
namespace Ixtetor.Galralin.Batching.EntityBatches;

public class GalralinEntityBatchOptions
{
    public EntityBatchConfigurationCollection Entities { get; }

    public GalralinEntityBatchOptions()
    {
        Entities = new EntityBatchConfigurationCollection();
    }
}
