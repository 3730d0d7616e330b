/*
 * Checks how EntityBatchConfiguration derives its names, entity type and display name from a
 * processor type, whether that type is a class or an interface over IEntityBatchProcessor. Also
 * checks how EntityBatchConfigurationCollection resolves a name, and when it throws. The nested
 * row and entity types give configurations whose attributes differ from the example's product row.
 */
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Example.Localization;
using Ixtetor.Galralin.Batching.Example.Products;
using Ixtetor.Galralin.Localization;

namespace Ixtetor.Galralin.Batching.Tests;

public class EntityBatchConfigurationTests
{
    /// <summary>
    /// DisplayNameResource makes the display name a resource lookup rather than fixed text. The
    /// test checks this against the product row's FixedLocalizableString.
    /// </summary>
    [EntityBatch(Name = "Gadgets", DisplayName = "GadgetRows", DisplayNameResource = typeof(CatalogResource))]
    public class GadgetRow : EntityBatchRow<Product>
    {
    }

    public interface IGadgetProcessor : IEntityBatchProcessor<GadgetRow, Product>
    {
    }

    /// <summary>
    /// Widget carries no name attribute, unlike the product entity, so its entity name falls back
    /// to the batch name.
    /// </summary>
    public class Widget : IBatchingEntity
    {
        public Guid? BatchRowId { get; set; }
    }

    /// <summary>
    /// The batch name chosen here equals the products' entity name, so that Find faces an ambiguous
    /// name.
    /// </summary>
    [EntityBatch(Name = "CatalogProduct")]
    public class WidgetBatchRow : EntityBatchRow<Widget>
    {
    }

    public interface IWidgetProcessor : IEntityBatchProcessor<WidgetBatchRow, Widget>
    {
    }

    [Fact]
    public void Names_come_from_the_attributes_or_the_row_type()
    {
        // The configuration is built from the example's concrete processor class. The expected
        // values pin what its row and entity types yield.
        var products = new EntityBatchConfiguration(typeof(ProductBatchProcessor));
        Assert.Equal("Product", products.Name);
        Assert.Equal("CatalogProduct", products.EntityName);
        Assert.Equal(typeof(ProductBatchRow).FullName, products.RowTypeName);
        Assert.Equal(typeof(Product), products.EntityType);
        Assert.Equal("Product", Assert.IsType<FixedLocalizableString>(products.DisplayName).Value);

        // An interface deriving from IEntityBatchProcessor is accepted as well as a class.
        var gadgets = new EntityBatchConfiguration(typeof(IGadgetProcessor));
        Assert.Equal("Gadgets", gadgets.Name);
        var displayName = Assert.IsType<LocalizableString>(gadgets.DisplayName);
        Assert.Equal(typeof(CatalogResource), displayName.ResourceType);
        Assert.Equal("GadgetRows", displayName.Name);

        // The widget entity has no name attribute, so its entity name is the batch name.
        Assert.Equal("CatalogProduct", new EntityBatchConfiguration(typeof(IWidgetProcessor)).EntityName);
    }

    [Fact]
    public void Find_prefers_row_type_name_then_entity_name_then_batch_name_and_Get_refuses_unknowns()
    {
        // The two configurations share the name "CatalogProduct", so the Find checks below show
        // which kind of match wins.
        var collection = new EntityBatchConfigurationCollection();
        collection.Add<ProductBatchProcessor>();
        collection.Add(typeof(IWidgetProcessor));

        // "CatalogProduct" is the products' entity name and the widgets' batch and entity name.
        Assert.Equal(typeof(WidgetBatchRow), collection.Find("CatalogProduct").RowType);
        // A row type's full name matches the products exactly, even though the widgets were added
        // later.
        Assert.Equal(typeof(ProductBatchRow), collection.Find(typeof(ProductBatchRow).FullName).RowType);
        // "Product" is only the products' batch name, so this reaches the last fallback.
        Assert.Equal(typeof(ProductBatchRow), collection.Find("Product").RowType);
        Assert.Equal(typeof(ProductBatchProcessor), collection.Get<ProductBatchRow>().ProcessorType);
        Assert.Equal(2, collection.GetAll().Count);

        // For an unknown name, Find returns null while Get throws.
        Assert.Null(collection.Find("Unknown"));
        Assert.Throws<GalralinException>(() => collection.Get("Unknown"));
        // GadgetRow is declared but never added to the collection, so Get by its row type fails.
        Assert.Throws<GalralinException>(() => collection.Get<GadgetRow>());
        // string is not a batch processor, so Add rejects it.
        Assert.Throws<GalralinException>(() => collection.Add(typeof(string)));
    }
}
