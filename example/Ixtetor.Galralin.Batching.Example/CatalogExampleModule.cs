using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.Example.Localization;
using Ixtetor.Galralin.Localization.ExceptionHandling;
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.Batching.Example;

/// <summary>
/// The host's module: loads the batching module with short worker periods and maps the "Catalog"
/// error codes to the example's resource.
/// </summary>
[DependsOn(typeof(GalralinBatchingDomainModule))]
public class CatalogExampleModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.Configure<EntityBatchOptions>(options =>
        {
            options.Workers.Processing.Period = 200;
            options.Workers.Completed.Period = 1000;
            options.Workers.Interrupted.Period = 1000;
            options.DelayBetweenBatches = TimeSpan.FromMilliseconds(20);
            options.DelayBetweenRows = TimeSpan.Zero;
        });

        context.Services.Configure<GalralinExceptionLocalizationOptions>(options =>
        {
            options.ErrorCodeNamespaceMappings["Catalog"] = typeof(CatalogResource);
        });
    }
}
