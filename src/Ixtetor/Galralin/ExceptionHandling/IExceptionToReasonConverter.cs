/*
 * Declares one contract that maps an exception to a string.
 */
using System;

namespace Ixtetor.Galralin.ExceptionHandling;

public interface IExceptionToReasonConverter
{
    string GetLocalizeExceptionMessageOrNull(Exception exception);
}
