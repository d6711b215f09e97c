/*
 * Keeps the parsed office ini settings in one shared static slot.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using EdExtensions;
using Newtonsoft.Json;

namespace EdDelo
{
    public static class EapiStatic
    {
        public static ParsedOfficeIni OfficeIni { get; set; }
    }
}
