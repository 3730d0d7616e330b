/*
 * Holds one parsed products line as a batch row for Product; the public constructor sets the row
 * id, links the row to its batch through EntityBatchHelper, then copies SKU, name and price.
 */
using Ixtetor.Galralin.Batching.EntityBatches;

namespace Ixtetor.Galralin.Batching.Example.Products;

/// <summary>
/// One line of a products file: sku,name,price.
/// </summary>
public class ProductBatchRow : EntityBatchRow<Product>
{
    public virtual string Sku { get; protected set; }

    public virtual string Name { get; protected set; }

    public virtual decimal Price { get; protected set; }

    protected ProductBatchRow()
    {
    }

    public ProductBatchRow(Guid id, Guid entityBatchId, string sku, string name, decimal price)
    {
        Id = id;
        EntityBatchHelper.TrySetEntityBatchId(this, entityBatchId);
        Sku = sku;
        Name = name;
        Price = price;
    }
}
