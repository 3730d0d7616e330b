// Stand-in for the Galralin framework, which no registry serves.
using System.Collections.Generic;

namespace Ixtetor.Galralin.Data;

public static class GalralinCommonDbProperties
{
    public static string DbTablePrefix { get; set; } = "Galralin";

    public static string DbSchema { get; set; } = null;
}

public interface IHasExtraProperties
{
    Dictionary<string, object> ExtraProperties { get; }
}

public static class HasExtraPropertiesExtensions
{
    public static T GetProperty<T>(this IHasExtraProperties source, string name)
    {
        return source.ExtraProperties.TryGetValue(name, out var value) && value is T typed ? typed : default;
    }

    public static void SetProperty(this IHasExtraProperties source, string name, object value)
    {
        source.ExtraProperties[name] = value;
    }
}
