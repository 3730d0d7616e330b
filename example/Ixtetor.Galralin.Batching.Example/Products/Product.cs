/*
 * Defines the product a batch row becomes: SKU, name and price are set once in the constructor and
 * kept behind protected setters, plus a nullable BatchRowId that anyone may set.
 */
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Domain.Entities;

namespace Ixtetor.Galralin.Batching.Example.Products;

/// <summary>
/// The business entity that a product batch creates.
/// </summary>
[EntityBatchName("CatalogProduct")]
public class Product : Entity<Guid>, IBatchingEntity
{
    public virtual string Sku { get; protected set; }

    public virtual string Name { get; protected set; }

    public virtual decimal Price { get; protected set; }

    public virtual Guid? BatchRowId { get; set; }

    public Product(Guid id, string sku, string name, decimal price)
        : base(id)
    {
        Sku = sku;
        Name = name;
        Price = price;
    }
}
