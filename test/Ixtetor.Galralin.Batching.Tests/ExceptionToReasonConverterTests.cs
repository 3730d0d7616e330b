/*
 * Checks the IExceptionToReasonConverter taken from the container, which turns an exception into
 * reason text. A coded exception whose code maps to a localized text gets that text with its
 * placeholders filled. Anything else yields null from the OrNull method and the exception message
 * from the OrDefault method. An exception that localizes itself takes precedence over its code.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.Batching.Example.Products;
using Ixtetor.Galralin.ExceptionHandling;
using Ixtetor.Galralin.Localization;

namespace Ixtetor.Galralin.Batching.Tests;

public class ExceptionToReasonConverterTests : BatchingTestBase
{
    /// <summary>
    /// Every instance has the message "Raw message", so the fallback text can be compared against a
    /// known value.
    /// </summary>
    private class CodedException : Exception, IHasErrorCode
    {
        public string Code { get; }

        public CodedException(string code)
            : base("Raw message")
        {
            Code = code;
        }
    }

    private class SelfLocalizingException : CodedException, ILocalizeErrorMessage
    {
        public SelfLocalizingException()
            : base("Catalog:DuplicateSku")
        {
        }

        public string LocalizeMessage(LocalizationContext context)
        {
            // Returns null when the context has no localizer factory. The expected text in the
            // test therefore shows that the converter passes a context with a factory.
            return context.LocalizerFactory == null ? null : "Localized by the exception";
        }
    }

    private IExceptionToReasonConverter Converter => Services.GetRequiredService<IExceptionToReasonConverter>();

    [Fact]
    public void A_mapped_code_fills_its_placeholders_and_other_exceptions_fall_back_to_their_message()
    {
        // The SKU given to the exception, "X-1", lands in the placeholder of the mapped text.
        Assert.Equal("The SKU X-1 is already taken by another product.", Converter.GetLocalizeExceptionMessageOrDefault(new DuplicateSkuException("X-1")));

        // No namespace, an unmapped namespace, a mapped namespace without the key, no code at all.
        foreach (var exception in new[] { new CodedException("NoColon"), new CodedException("Unmapped:Code"), new CodedException("Catalog:Missing"), new Exception("Raw message") })
        {
            Assert.Null(Converter.GetLocalizeExceptionMessageOrNull(exception));
            Assert.Equal("Raw message", Converter.GetLocalizeExceptionMessageOrDefault(exception));
        }
    }

    [Fact]
    public void An_exception_that_localizes_itself_wins_over_its_error_code()
    {
        // This exception also carries an error code, but the text it produces itself is what comes
        // back.
        Assert.Equal("Localized by the exception", Converter.GetLocalizeExceptionMessageOrNull(new SelfLocalizingException()));
    }
}
