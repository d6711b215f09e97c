namespace SolteTia.TelleNor
{
    using System;
    using System.Linq.Expressions;
    using System.Threading.Tasks;

    using EdDelo;

    using SolteTia.Extensions;

    public static partial class SqlQueriesCustom
    {
        private static string GetDepas(dynamic parrent)
        {
            return CheckOnNull(parrent.organiz)
                ? (string)parrent.organiz.Names
                : (CheckOnNull(parrent.Parent) && CheckOnNull(parrent.Parent.isn))
                    ? (string)GetDepas(parrent.Parent)
                    : string.Empty;
        }

        public static bool CheckOnNull(dynamic value)
        {
            if (value == null) return false;
            if (value is DBNull) return false;
            return true;
        }

        public static async Task<int?> GetEdsTypeIsnByNameAsync(string name)
        {
            var sqlName = name?.Replace("'", "''");
            var graphName = name?.Replace("\\", "\\\\").Replace("\"", "\\\"");
            string query_EPG = DeloProviderHolder.ApiKind == DeloApiKind.Eapi
                ? $"SELECT ISN_LCLASSIF FROM SIGN_KIND_CL where CLASSIF_NAME = '{sqlName}'" 
                : $"{{signKindClsPg(filter:{{classifName:{{equal:{{value:\"{graphName}\"}}}}}}){{items{{isnLclassif}}}}}}";
            var scalar = await DeloProviderHolder.CurrentProvider.ExecuteScalarAsync<string>(query_EPG);
            int? result = null;
            if (string.IsNullOrEmpty(scalar)) return result;
            int.TryParse(scalar, out var isn);
            result = isn;
            return result;
        }
    }
}
