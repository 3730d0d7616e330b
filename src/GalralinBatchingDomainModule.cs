/*
 * Module setup for batching. During pre-configuration it starts collecting every registered
 * implementation of IEntityBatchProcessor<,> and later copies them into
 * GalralinEntityBatchOptions. Configuration adds the open generic EntityBatchManager<>, and
 * post-configuration applies extension settings to EntityBatch. At application start, and only
 * when the EntityBatchFeature global feature is on, it adds each of the three background workers
 * whose options enable it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.BackgroundWorkers;
using Ixtetor.Galralin.BlobStoring;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain;
using Ixtetor.Galralin.GlobalFeatures;
using Ixtetor.Galralin.Identity;
using Ixtetor.Galralin.Localization;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.ObjectExtending;
using Ixtetor.Galralin.ObjectExtending.Modularity;
using Ixtetor.Galralin.Reflection;

using Ixtetor.Galralin.Batching.EntityBatches;
using Ixtetor.Galralin.Batching.GlobalFeatures;
using Ixtetor.Galralin.Threading;

namespace Ixtetor.Galralin.Batching;

[DependsOn(
    typeof(GalralinDddDomainModule),
    typeof(GalralinBackgroundJobsAbstractionsModule),
    typeof(GalralinBlobStoringModule),
    typeof(GalralinIdentityDomainModule),
    typeof(GalralinBatchingDomainSharedModule)
    )]
public class GalralinBatchingDomainModule : GalralinModule
{
    /// <summary>
    /// Static, so the extension configuration below runs once per process even if
    /// PostConfigureServices is called again.
    /// </summary>
    private static readonly OneTimeRunner OneTimeRunner = new OneTimeRunner();

    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // The hook must be attached before later registrations happen, because it only sees
        // services registered after it is in place.
        RegisterEntityBatchProcessors(context.Services);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        RegisterDefaultServices(context);
    }

    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        OneTimeRunner.Run(() =>
        {
            // Maps the "Batching" module's "EntityBatch" extension settings onto the EntityBatch
            // type.
            ModuleExtensionConfigurationHelper
                .ApplyEntityConfigurationToEntity(
                    "Batching",
                    "EntityBatch",
                    typeof(EntityBatch)
                );
        });
    }

    /// <summary>
    /// Registers the entity batch background workers.
    /// </summary>
    /// <remarks>
    /// Workers are added only when the entity batch global feature is enabled.
    /// Each worker is only added if it is enabled in the entity batch options.
    /// </remarks>
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // With the feature off, no worker is added, whatever the options say.
        if (GlobalFeatureManager.Instance.IsEnabled<EntityBatchFeature>())
        {
            var backgroundWorkerManager = context.ServiceProvider.GetRequiredService<IBackgroundWorkerManager>();
            // Worker switches are read here through IOptions, separately from the option snapshot
            // each worker takes in its own constructor.
            var batchOptions = context.ServiceProvider.GetRequiredService<IOptions<EntityBatchOptions>>().Value;

            if (batchOptions.Workers.Completed.IsEnabled)
            {
                await backgroundWorkerManager.AddAsync(context.ServiceProvider.GetRequiredService<EntityBatchesCompletedWorker>())
                    .ConfigureAwait(false);
            }
            
            if (batchOptions.Workers.Interrupted.IsEnabled)
            {
                await backgroundWorkerManager.AddAsync(context.ServiceProvider.GetRequiredService<EntityBatchesInterruptedWorker>())
                    .ConfigureAwait(false);
            }
            
            if (batchOptions.Workers.Processing.IsEnabled)
            {
                await backgroundWorkerManager.AddAsync(context.ServiceProvider.GetRequiredService<EntityBatchesProcessingWorker>())
                    .ConfigureAwait(false);
            }
        }
    }

    protected virtual void RegisterDefaultServices(ServiceConfigurationContext context)
    {
        // TryAdd keeps any EntityBatchManager<> registration made earlier instead of replacing it.
        context.Services.TryAddTransient(typeof(EntityBatchManager<>));
    }

    private static void RegisterEntityBatchProcessors(IServiceCollection services)
    {
        var batchProcessorTypes = new List<Type>();

        // Collects each registered type that implements IEntityBatchProcessor<,>; AddIfNotContains
        // keeps a type registered twice in the list only once.
        services.OnRegistered(context =>
        {
            if (ReflectionHelper.IsAssignableToGenericType(context.ImplementationType, typeof(IEntityBatchProcessor<,>)))
            {
                batchProcessorTypes.AddIfNotContains(context.ImplementationType);
            }
        });

        // The list is captured by this lambda, which runs only when the options are built, by
        // which time registration is over and the list is filled.
        services.Configure<GalralinEntityBatchOptions>(options =>
        {
            foreach (var batchProcessorType in batchProcessorTypes)
            {
                options.Entities.Add(batchProcessorType);
            }
        });
    }
}
