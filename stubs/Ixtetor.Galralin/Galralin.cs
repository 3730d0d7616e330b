// Stand-in for the Galralin framework, which no registry serves: the core helpers that the batching
// module calls.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Galralin;

public class GalralinException : Exception
{
    public GalralinException()
    {
    }

    public GalralinException(string message)
        : base(message)
    {
    }

    public GalralinException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public static class Check
{
    public static T NotNull<T>(T value, string parameterName)
    {
        if (value == null)
        {
            throw new ArgumentNullException(parameterName);
        }

        return value;
    }

    public static string NotNullOrWhiteSpace(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{parameterName} can not be null, empty or white space!", parameterName);
        }

        return value;
    }

    public static string Length(string value, string parameterName, int maxLength, int minLength = 0)
    {
        if (minLength > 0 && (value == null || value.Length < minLength))
        {
            throw new ArgumentException($"{parameterName} length must be equal to or bigger than {minLength}!", parameterName);
        }

        if (value != null && value.Length > maxLength)
        {
            throw new ArgumentException($"{parameterName} length must be equal to or lower than {maxLength}!", parameterName);
        }

        return value;
    }

    public static T NotDefaultOrNull<T>(T? value, string parameterName)
        where T : struct
    {
        if (value == null || value.Value.Equals(default(T)))
        {
            throw new ArgumentException($"{parameterName} is null or has the default value!", parameterName);
        }

        return value.Value;
    }
}

public static class GalralinExtensions
{
    public static bool IsNullOrWhiteSpace(this string str)
    {
        return string.IsNullOrWhiteSpace(str);
    }

    /// <summary>
    /// Drops the first of the given postfixes that the text ends with, once.
    /// </summary>
    public static string RemovePostFix(this string str, params string[] postFixes)
    {
        if (string.IsNullOrEmpty(str))
        {
            return str;
        }

        foreach (var postFix in postFixes)
        {
            if (!string.IsNullOrEmpty(postFix) && str.EndsWith(postFix, StringComparison.Ordinal))
            {
                return str.Substring(0, str.Length - postFix.Length);
            }
        }

        return str;
    }

    public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        return dictionary.TryGetValue(key, out var value) ? value : default;
    }

    public static bool AddIfNotContains<T>(this ICollection<T> source, T item)
    {
        if (source.Contains(item))
        {
            return false;
        }

        source.Add(item);
        return true;
    }

    public static void LogException(this ILogger logger, Exception exception)
    {
        logger.LogError(exception, "{Message}", exception.Message);
    }
}

public static class ObjectHelper
{
    /// <summary>
    /// Sets the selected property on the object's own type, whatever its setter's access; a property
    /// with no setter is left alone.
    /// </summary>
    public static void TrySetProperty<TObject, TValue>(
        TObject obj,
        Expression<Func<TObject, TValue>> propertySelector,
        Func<TValue> valueFactory)
    {
        if (propertySelector.Body is not MemberExpression { Member: PropertyInfo selected })
        {
            return;
        }

        var property = obj.GetType().GetProperty(selected.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property?.GetSetMethod(true) == null)
        {
            return;
        }

        property.SetValue(obj, valueFactory());
    }
}
