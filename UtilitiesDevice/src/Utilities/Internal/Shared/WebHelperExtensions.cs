/*
 * Swaps a URI's scheme and keeps only its scheme and host, as an extension method on Uri.
 */
namespace Utilities.Internal.Shared
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    internal static class WebHelperExtensions
    {
        public static Uri WithScheme(this Uri uri, string scheme)
        {
            return new Uri(new UriBuilder(uri) { Scheme = scheme }.Uri.GetComponents(UriComponents.Scheme | UriComponents.Host, UriFormat.Unescaped));
        }
    }
}
