using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading.Tasks;

namespace EdDelo
{
    /// <summary>
    /// Провайдер
    /// </summary>
    public sealed partial class GrafProvider : BaseProvider, IDeloProvider
    {
        #region API

        public async Task<bool> IsRcContainsArAsync(int rcIsn, string apiName)
        {
            if (string.IsNullOrEmpty(apiName))
                throw new ArgumentNullException(nameof(apiName));

            var safeApiName = apiName.Replace("\\", "\\\\").Replace("\"", "\\\"");

            return
                await ExecuteScalarAsync<int>("{" +
                    "docRcsPg(" +
                        $"filter:{{and:[{{isnDoc:{{equal:{{value:{rcIsn}}}}}}}," +
                        $"{{docgroupCl:{{matches:{{arDocgroups:{{any:{{arDescript:{{matches:{{gqlApiName:{{equal:{{value:\"{safeApiName}\"}}}}}}}}}}}}}}}}}}]}}){{totalCount}}" +
                "}") == 1;
        }
        #endregion
    }
}
