namespace Ixtetor.Galralin.Batching.Localization;

/// <summary>
/// The batching module's localization resource.
/// </summary>
public class GalralinBatchingResource
{
}
