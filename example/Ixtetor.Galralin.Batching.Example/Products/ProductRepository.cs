// Stand-in persistence: the products on the framework stand-in's in-memory store.
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.Batching.Example.Products;

public class ProductRepository : InMemoryRepository<Product, Guid>, ITransientDependency
{
}
