// Stand-in for the Galralin framework, which no registry serves.
using System;
using System.Collections.Generic;

namespace Ixtetor.Galralin.ExceptionHandling
{
    public interface IHasErrorCode
    {
        /// <summary>
        /// "Namespace:Code"; the namespace picks the localization resource.
        /// </summary>
        string Code { get; }
    }
}

namespace Ixtetor.Galralin.ExceptionHandling.Localization
{
    public class GalralinExceptionHandlingResource
    {
    }
}

namespace Ixtetor.Galralin.Localization.ExceptionHandling
{
    public class GalralinExceptionLocalizationOptions
    {
        /// <summary>
        /// Error-code namespace to the resource type holding that namespace's messages.
        /// </summary>
        public Dictionary<string, Type> ErrorCodeNamespaceMappings { get; } = new Dictionary<string, Type>();
    }
}
