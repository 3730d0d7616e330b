/*
 * Falls back to the exception's own Message when the converter gives no localized message.
 */
using System;
using JetBrains.Annotations;

namespace Ixtetor.Galralin.ExceptionHandling;

public static class ExceptionToReasonConverterExtensions
{
    public static string GetLocalizeExceptionMessageOrDefault(
        [NotNull] this IExceptionToReasonConverter converter,
        [NotNull] Exception exception)
    {
        return converter.GetLocalizeExceptionMessageOrNull(exception) ?? exception.Message;
    }
}
