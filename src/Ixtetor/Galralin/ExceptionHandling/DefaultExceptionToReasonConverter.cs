/*
 * Turns an exception into a localized message or null. Exceptions that localize themselves are
 * asked directly. Otherwise the exception needs an error code with a colon; the part before the
 * first colon picks a localization resource from the options, the full code is the key, and the
 * exception's Data entries fill matching placeholders.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using JetBrains.Annotations;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.ExceptionHandling.Localization;
using Ixtetor.Galralin.Localization;
using Ixtetor.Galralin.Localization.ExceptionHandling;

namespace Ixtetor.Galralin.ExceptionHandling;

public class DefaultExceptionToReasonConverter : IExceptionToReasonConverter, ITransientDependency
{
    protected GalralinExceptionLocalizationOptions LocalizationOptions { get; }

    protected IStringLocalizerFactory StringLocalizerFactory { get; }
    protected IStringLocalizer<GalralinExceptionHandlingResource> L { get; }
    protected IServiceProvider ServiceProvider { get; }

    public DefaultExceptionToReasonConverter(
        IOptions<GalralinExceptionLocalizationOptions> localizationOptions,
        IStringLocalizerFactory stringLocalizerFactory,
        IStringLocalizer<GalralinExceptionHandlingResource> stringLocalizer,
        IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
        StringLocalizerFactory = stringLocalizerFactory;
        L = stringLocalizer;
        LocalizationOptions = localizationOptions.Value;
    }

    public virtual string GetLocalizeExceptionMessageOrNull(Exception exception)
    {
        if (exception is ILocalizeErrorMessage localizeErrorMessage)
        {
            // A new scope is created for the localization context and disposed once the message is
            // built.
            using var scope = ServiceProvider.CreateScope();
            return localizeErrorMessage.LocalizeMessage(new LocalizationContext(scope.ServiceProvider));
        }

        if (exception is not IHasErrorCode hasErrorCode)
        {
            return null;
        }

        // A code such as "Batching:0001" gives the namespace "Batching"; a code without a colon
        // has no namespace and yields null.
        if (hasErrorCode.Code.IsNullOrWhiteSpace() ||
            !hasErrorCode.Code.Contains(':'))
        {
            return null;
        }

        var codeNamespace = hasErrorCode.Code.Split(':')[0];
        var localizationResourceType = LocalizationOptions.ErrorCodeNamespaceMappings.GetOrDefault(codeNamespace);
        if (localizationResourceType == null)
        {
            return null;
        }

        var localizer = StringLocalizerFactory.Create(localizationResourceType);
        // The lookup key is the full code, colon part included.
        var localizedString = localizer[hasErrorCode.Code];

        if (localizedString.ResourceNotFound)
        {
            return null;
        }

        var exceptionMessage = localizedString.Value;

        // With Data["Name"] = "Orders", "{Name}" becomes "Orders"; a null Data value removes the
        // placeholder, and placeholders without a matching key stay as they are.
        if (exception.Data != null && exception.Data.Count > 0)
        {
            foreach (var key in exception.Data.Keys)
            {
                exceptionMessage = exceptionMessage.Replace("{" + key + "}", exception.Data[key]?.ToString());
            }
        }

        return exceptionMessage;
    }
}
