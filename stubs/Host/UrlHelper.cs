// Stand-in for the host program's URL helper.
using System;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UrlHelper
    {
        /// <summary>The absolute URL the text holds, or null.</summary>
        public static Uri ExtractUrl(string text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var url) ? url : null;
        }
    }
}
