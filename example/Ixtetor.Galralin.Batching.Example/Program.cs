/*
 * Runs the products example from the command line: it reads a CSV file, builds the application
 * around CatalogExampleModule, creates a batch and takes it through import, parse, row insertion
 * and parse completion. An invalid parse stops there with the invalid rows listed; otherwise the
 * batch is submitted, accepted, approved and started, and the program polls it until it is
 * completed. It then prints the rows, the saved products and the batch's change records. The exit
 * code is 1 for a missing or empty file or a timeout, and 0 otherwise.
 */
using System.Globalization;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Example;
using Ixtetor.Galralin.Batching.Example.Products;
using Ixtetor.Galralin.Batching.GlobalFeatures;
using Ixtetor.Galralin.GlobalFeatures;
using Ixtetor.Galralin.Modularity;

// The host's part: starts the application with the batching module, then takes a products file
// (sku,name,price with a header line) through the batch workflow.
if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.Error.WriteLine(args.Length == 0
        ? "Usage: dotnet run --project example/Ixtetor.Galralin.Batching.Example -- <products.csv>"
        : $"{args[0]} does not exist.");
    return 1;
}

// Skip(1) drops the header and blank lines are dropped, so a file with only a header counts as
// having no rows.
var lines = File.ReadAllLines(args[0]).Skip(1).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
if (lines.Count == 0)
{
    Console.Error.WriteLine($"{args[0]} has no rows.");
    return 1;
}

// Turned on before the application is created; EntityBatchFeature's own comment ties the
// background workers to it, and the wait loop below relies on the processing worker.
GlobalFeatureManager.Instance.Enable<EntityBatchFeature>();
await using var application = await GalralinApplication.CreateAsync<CatalogExampleModule>();
var services = application.ServiceProvider;

var userId = Guid.NewGuid();
// The principal carries the same user id that each manager call below receives.
Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }, "Example"));

var configuration = services.GetRequiredService<IOptions<GalralinEntityBatchOptions>>().Value.Entities.Get<ProductBatchRow>();
var batchRepository = services.GetRequiredService<IEntityBatchRepository>();
var rowRepository = services.GetRequiredService<IEntityBatchRowRepository<ProductBatchRow>>();
var manager = services.GetRequiredService<EntityBatchManager<ProductBatchRow>>();

var fileName = Path.GetFileName(args[0]);
var batch = await batchRepository.InsertAsync(new EntityBatch(Guid.NewGuid(), configuration.EntityName, configuration.RowTypeName, "Products", $"Products of {fileName}"));
Console.WriteLine($"Batch {batch.Id} ({configuration.EntityName}, {configuration.RowTypeName})");

await manager.ImportAsync(batch.Id, userId, fileName, $"file-{batch.Id:N}", null);
await manager.ParseAsync(batch.Id, userId, null);
foreach (var line in lines)
{
    var fields = line.Split(',').Select(x => x.Trim()).ToArray();
    // Split always yields at least one field, so fields[0] exists; a line with fewer fields gets a
    // null name or price text, and a null price text fails to parse.
    var priceText = fields.ElementAtOrDefault(2);
    // The invariant culture reads "12.50" as 12.5 on every machine; on failure price stays 0, and
    // the row is still inserted but marked Invalid with a reason.
    var isPrice = decimal.TryParse(priceText, NumberStyles.Number, CultureInfo.InvariantCulture, out var price);
    var row = new ProductBatchRow(Guid.NewGuid(), batch.Id, fields[0], fields.ElementAtOrDefault(1), price);
    if (!isPrice)
    {
        row.SetStatus(EntityBatchRowStatus.Invalid, $"The price '{priceText}' is not a number.");
    }

    await rowRepository.InsertAsync(row);
}

// Counts rows per status, for example {Created: 2, Invalid: 1} for two good lines and one bad
// price; the batch that CompleteParseAsync returns is checked for Invalid next.
var rowStats = (await rowRepository.GetRowsAsync(batch.Id)).GroupBy(x => x.Status).ToDictionary(x => x.Key, x => x.Count());
batch = await manager.CompleteParseAsync(batch.Id, userId, rowStats, null);
// Invalid is the same value as ParsingFailed.
if (batch.Status == EntityBatchStatus.Invalid)
{
    Console.WriteLine($"Batch status: {batch.Status}");
    Console.WriteLine($"Permitted actions: {string.Join(", ", await manager.GetPermittedActionsAsync(batch.Id))}");
    Console.WriteLine("Invalid rows:");
    foreach (var row in await rowRepository.GetInvalidRowsAsync(batch.Id))
    {
        Console.WriteLine($"  {row.Sku}: {row.StatusReason}");
    }

    return 0;
}

await manager.SubmitAsync(batch.Id, userId, null);
await manager.AcceptAsync(batch.Id, userId, "Reviewed", null);
await manager.ApproveAsync(batch.Id, userId, "Approved", null);
await manager.StartAsync(batch.Id, userId, null);

// The processing worker that the module started takes the waiting batch from here.
for (var waited = 0; !batch.IsCompleted; waited += 100)
{
    // waited grows by 100 per pass, so after 301 polls of about 100 ms each the program gives up
    // with exit code 1.
    if (waited > 30000)
    {
        Console.Error.WriteLine("The batch was not completed within 30 seconds.");
        return 1;
    }

    await Task.Delay(100);
    // Re-read each pass so that IsCompleted reflects the worker's changes to the stored batch.
    batch = await batchRepository.GetAsync(batch.Id);
}

Console.WriteLine($"Batch status: {batch.Status}");
Console.WriteLine("Rows:");
foreach (var row in await rowRepository.GetRowsAsync(batch.Id))
{
    Console.WriteLine($"  {row.Sku}: {row.Status} {row.StatusReason} {row.ErrorCode} {row.ExceptionData}");
}

Console.WriteLine("Products:");
foreach (var product in await services.GetRequiredService<ProductRepository>().GetListAsync(x => true))
{
    Console.WriteLine($"  {product.Sku} {product.Name} {product.Price.ToString(CultureInfo.InvariantCulture)}");
}

Console.WriteLine("Change records:");
var changeRecords = await services.GetRequiredService<IEntityBatchChangeRecordRepository>().GetListAsync(x => x.EntityBatchId == batch.Id);
// Ordered by creation time, so the status changes print in the order they were recorded.
foreach (var record in changeRecords.OrderBy(x => x.CreationTime))
{
    Console.WriteLine($"  {record.OldStatus} -> {record.NewStatus} (version {record.EntityBatchVersion}) {record.Reason}");
}

return 0;
