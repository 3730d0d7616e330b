// Stand-in for the Galralin framework, which no registry serves. String lookup is
// Microsoft.Extensions.Localization's (resources of .resx files).
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixtetor.Galralin.Localization;

public interface ILocalizableString
{
}

public class FixedLocalizableString : ILocalizableString
{
    public string Value { get; }

    public FixedLocalizableString(string value)
    {
        Value = value;
    }
}

public class LocalizableString : ILocalizableString
{
    public Type ResourceType { get; }

    public string Name { get; }

    public LocalizableString(Type resourceType, string name)
    {
        ResourceType = Check.NotNull(resourceType, nameof(resourceType));
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }
}

public class GalralinLocalizationOptions
{
    public Type DefaultResourceType { get; set; }
}

/// <summary>
/// The resource-file localizer factory, plus a localizer for the configured default resource.
/// </summary>
public class GalralinStringLocalizerFactory : ResourceManagerStringLocalizerFactory
{
    private readonly GalralinLocalizationOptions _options;

    public GalralinStringLocalizerFactory(
        IOptions<LocalizationOptions> localizationOptions,
        ILoggerFactory loggerFactory,
        IOptions<GalralinLocalizationOptions> options)
        : base(localizationOptions, loggerFactory)
    {
        _options = options.Value;
    }

    public virtual IStringLocalizer CreateDefaultOrNull()
    {
        return _options.DefaultResourceType == null ? null : Create(_options.DefaultResourceType);
    }
}

public static class StringLocalizerFactoryExtensions
{
    /// <summary>
    /// Null unless a default resource type is configured.
    /// </summary>
    public static IStringLocalizer CreateDefaultOrNull(this IStringLocalizerFactory factory)
    {
        return (factory as GalralinStringLocalizerFactory)?.CreateDefaultOrNull();
    }
}

public class LocalizationContext
{
    public IServiceProvider ServiceProvider { get; }

    public IStringLocalizerFactory LocalizerFactory { get; }

    public LocalizationContext(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
        LocalizerFactory = serviceProvider.GetRequiredService<IStringLocalizerFactory>();
    }
}

public interface ILocalizeErrorMessage
{
    string LocalizeMessage(LocalizationContext context);
}
