namespace Ixtetor.Galralin.Batching.Example.Localization;

/// <summary>
/// Messages of the "Catalog" error codes (CatalogResource.resx).
/// </summary>
public class CatalogResource
{
}
