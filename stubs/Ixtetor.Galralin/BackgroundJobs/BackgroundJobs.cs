// Stand-in for the Galralin framework, which no registry serves. The batching workflow takes a
// background job manager but calls none of its members, so the stand-in's manager has none.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.BackgroundJobs;

public interface IBackgroundJobManager
{
}

public class BackgroundJobManager : IBackgroundJobManager
{
}

public class GalralinBackgroundJobsAbstractionsModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.TryAddSingleton<IBackgroundJobManager, BackgroundJobManager>();
    }
}
