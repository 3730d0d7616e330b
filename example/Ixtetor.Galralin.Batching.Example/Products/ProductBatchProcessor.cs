/*
 * Turns a product row into a saved Product: EntityFactory copies the row's SKU, name and price
 * into a new entity with a fresh id, and SaveAsync inserts it through ProductRepository unless a
 * stored product already has that SKU.
 */
using Ixtetor.Galralin.Batching.EntityBatches;

namespace Ixtetor.Galralin.Batching.Example.Products;

public class ProductBatchProcessor : EntityBatchProcessor<ProductBatchRow, Product>
{
    protected ProductRepository ProductRepository { get; }

    public ProductBatchProcessor(
        IEntityBatchRowRepository<ProductBatchRow> repository,
        EntityBatchManager<ProductBatchRow> manager,
        ProductRepository productRepository)
        : base(repository, manager)
    {
        ProductRepository = productRepository;
    }

    protected override Product EntityFactory(ProductBatchRow row)
    {
        return new Product(Guid.NewGuid(), row.Sku, row.Name, row.Price);
    }

    /// <summary>
    /// Refuses a SKU that a saved product has already.
    /// </summary>
    protected override async Task SaveAsync(Product entity)
    {
        if ((await ProductRepository.GetListAsync(x => x.Sku == entity.Sku).ConfigureAwait(false)).Count > 0)
        {
            // The exception carries the code Catalog:DuplicateSku, and CatalogExampleModule maps
            // the Catalog prefix to CatalogResource for its message.
            throw new DuplicateSkuException(entity.Sku);
        }

        await ProductRepository.InsertAsync(entity).ConfigureAwait(false);
    }
}
