using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.Batching;

/// <summary>
/// The types the batching module shares; it registers nothing of its own.
/// </summary>
public class GalralinBatchingDomainSharedModule : GalralinModule
{
}
