/*
 * Builds pack URIs for images embedded in the EdDelo assembly's Images folder.
 */
using System;

namespace EdDelo
{
    internal sealed class ResourceHelper
    {
        public static Uri GetImageUri(string resName)
        {
            return new Uri("pack://application:,,,/EdDelo;component/Images/" + resName);
        }
    }
}
