using Ixtetor.Galralin.ExceptionHandling;

namespace Ixtetor.Galralin.Batching.Example.Products;

/// <summary>
/// A product with the SKU exists already; the SKU goes in Data for the localized message.
/// </summary>
public class DuplicateSkuException : GalralinException, IHasErrorCode
{
    public string Code => "Catalog:DuplicateSku";

    public DuplicateSkuException(string sku)
        : base($"A product with the SKU {sku} exists already.")
    {
        Data["Sku"] = sku;
    }
}
