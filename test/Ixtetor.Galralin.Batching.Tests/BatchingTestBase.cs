/*
 * Base class for the batching tests. The constructor signs a fresh user in on
 * Thread.CurrentPrincipal, where CurrentUser reads the id claim. xUnit's InitializeAsync then
 * builds the application from the example's module, and DisposeAsync stops its background workers
 * and container. The Create helpers build batches in successive workflow states, each by calling
 * the one before it and adding the next manager calls, so a test can start at draft, parsing,
 * parsed or started. Services and the repositories are resolved from the application, so they are
 * usable only after InitializeAsync has run.
 */
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Example;
using Ixtetor.Galralin.Batching.Example.Products;
using Ixtetor.Galralin.Modularity;

// The global features are process-wide, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtetor.Galralin.Batching.Tests;

/// <summary>
/// Starts the application with the example's module, as the example does, and signs a user in.
/// </summary>
public abstract class BatchingTestBase : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own user id.
    /// </summary>
    protected Guid UserId { get; } = Guid.NewGuid();

    protected GalralinApplication Application { get; private set; }

    /// <summary>
    /// This is null until InitializeAsync has assigned Application, so the constructor and field
    /// initializers must not use it.
    /// </summary>
    protected IServiceProvider Services => Application.ServiceProvider;

    protected EntityBatchManager<ProductBatchRow> Manager => Services.GetRequiredService<EntityBatchManager<ProductBatchRow>>();

    protected IEntityBatchRepository Batches => Services.GetRequiredService<IEntityBatchRepository>();

    protected IEntityBatchRowRepository<ProductBatchRow> Rows => Services.GetRequiredService<IEntityBatchRowRepository<ProductBatchRow>>();

    protected EntityBatchesProcessingService ProcessingService => Services.GetRequiredService<EntityBatchesProcessingService>();

    protected BatchingTestBase()
    {
        // This runs before InitializeAsync, so the principal is already set during module
        // initialization and every later manager call.
        SignIn(UserId);
    }

    protected static void SignIn(Guid userId)
    {
        // CurrentUser parses the NameIdentifier claim as a Guid, so the value must be a Guid
        // string. The non-empty authentication type makes the identity count as authenticated.
        Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }, "Test"));
    }

    public virtual async Task InitializeAsync()
    {
        // CreateAsync runs the delegate after every module has configured its services, so a
        // derived class's registrations come after the modules' own.
        Application = await GalralinApplication.CreateAsync<CatalogExampleModule>(ConfigureServices);
    }

    protected virtual void ConfigureServices(IServiceCollection services)
    {
    }

    public async Task DisposeAsync()
    {
        // Disposing stops the background worker manager, if one is registered, before the
        // container goes.
        await Application.DisposeAsync();
    }

    protected async Task<EntityBatch> CreateDraftBatchAsync()
    {
        var configuration = Services.GetRequiredService<IOptions<GalralinEntityBatchOptions>>().Value.Entities.Get<ProductBatchRow>();
        // The entity name and row type name come from the product row's registered configuration.
        // The name "Products" is what the Update test later expects to stay unchanged.
        return await Batches.InsertAsync(new EntityBatch(Guid.NewGuid(), configuration.EntityName, configuration.RowTypeName, "Products", "Test products"));
    }

    /// <summary>
    /// A batch imported and being parsed.
    /// </summary>
    protected async Task<EntityBatch> CreateParsingBatchAsync()
    {
        var batch = await CreateDraftBatchAsync();
        // The batch must be imported before it can be parsed. The file name and token given here
        // are what the intake test reads back from the parsed batch.
        await Manager.ImportAsync(batch.Id, UserId, "products.csv", "file-token", null);
        return await Manager.ParseAsync(batch.Id, UserId, null);
    }

    /// <summary>
    /// A batch imported and parsed with one valid row per SKU.
    /// </summary>
    protected async Task<EntityBatch> CreateParsedBatchAsync(params string[] skus)
    {
        var batch = await CreateParsingBatchAsync();
        foreach (var sku in skus)
        {
            // Rows are written straight to the repository as a parser would write them. Repeating
            // a SKU is allowed here, and the processing tests rely on that to produce a failed
            // row.
            await Rows.InsertAsync(new ProductBatchRow(Guid.NewGuid(), batch.Id, sku, "Product " + sku, 1m));
        }

        // An empty count dictionary reports no invalid rows, which leaves the batch
        // ParsingSucceed.
        return await Manager.CompleteParseAsync(batch.Id, UserId, new Dictionary<EntityBatchRowStatus, int>(), null);
    }

    /// <summary>
    /// A parsed batch submitted, accepted, approved and started: Waiting with its rows queued.
    /// </summary>
    protected async Task<EntityBatch> CreateStartedBatchAsync(params string[] skus)
    {
        // Each step requires the status that the previous step set, so the order submit, accept,
        // approve, start cannot change.
        var batch = await CreateParsedBatchAsync(skus);
        await Manager.SubmitAsync(batch.Id, UserId, null);
        await Manager.AcceptAsync(batch.Id, UserId, "Reviewed", null);
        await Manager.ApproveAsync(batch.Id, UserId, "Approved", null);
        return await Manager.StartAsync(batch.Id, UserId, null);
    }

    protected async Task<List<EntityBatchRowStatus>> GetRowStatusesAsync(Guid batchId)
    {
        // These are the statuses of all of the batch's rows, in the order the repository returns
        // them.
        return (await Rows.GetRowsAsync(batchId)).Select(x => x.Status).ToList();
    }
}
