using System.Net.Http;
using System.Net.Http.Headers;
using EdExtensions;
using Newtonsoft.Json;

namespace EdDelo
{
    public static class EapiStatiko
    {
        /// <summary>
        /// Shared by the whole process; stays null until something sets it.
        /// </summary>
        public static ParsedOfficeIni Offi { get; set; }
    }
}
