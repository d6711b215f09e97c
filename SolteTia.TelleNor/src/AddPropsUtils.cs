/*
 * Resolves the server-side API names of five additional document properties once after login, and
 * offers helpers to check, read and write such properties. With the Eapi kind the names are fixed
 * strings. Otherwise each name is looked up on the server, misses are gathered in _missingArs, and
 * one ArNotFoundException lists them all after the fifth lookup. The AP_ properties are static and
 * shared, so they hold null or earlier values until FillPropsAfterSuccessLoginAsync has run. All
 * server calls go through DeloProviderHolder.CurrentProvider, so Init and login must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EdDelo;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Loggers;

namespace SolteTia.TelleNor
{
    public static class AddPropsUtils
    {
        /// <summary>
        /// Set only by FillPropsAfterSuccessLoginAsync; outside the Eapi branch a property is null
        /// when its name was not found on the server.
        /// </summary>
        public static string AP_Keywords { get; private set; }
        public static string AP_NoteInInven { get; private set; }
        public static string AP_NumInKeep { get; private set; }
        public static string AP_NzeyDocument { get; private set; }
        public static string AP_NzeyIdDocument { get; private set; }

        #region FillPropsAfterSuccessLoginAsync

        /// <summary>
        /// Called by DeloProviderHolder.CheckConnectionAsync after login. Outside the Eapi branch
        /// it throws only after all five lookups, so the names that were found are already assigned
        /// when the exception is raised.
        /// </summary>
        internal static async Task FillPropsAfterSuccessLoginAsync()
        {
            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
            {
                AP_Keywords = "Keywords";
                AP_NoteInInven = "NoteInInven";
                AP_NumInKeep = "NumInKeep";
                AP_NzeyDocument = "Nzey_Document";
                AP_NzeyIdDocument = "Nzey_Id_Document";
            }
            else
            {
                // The list is recreated before the lookups on every call because
                // FindArByNameV2_IgnoreCase_Async appends to it, and misses from an earlier login
                // would otherwise be reported again.
                _missingArs = new List<string>();
                AP_Keywords = await FindArByNameV2_IgnoreCase_Async("Keywords");
                AP_NoteInInven = await FindArByNameV2_IgnoreCase_Async("NoteInInven");
                AP_NumInKeep = await FindArByNameV2_IgnoreCase_Async("NumInKeep");
                AP_NzeyDocument = await FindArByNameV2_IgnoreCase_Async("NzeyDocument");
                AP_NzeyIdDocument = await FindArByNameV2_IgnoreCase_Async("NzeyIdDocument");

                // For example, if NumInKeep and NzeyDocument are missing, the message ends with
                // "NumInKeep, NzeyDocument.".
                if (_missingArs.Count > 0)
                    throw new ArNotFoundException("Доп. реквизиты не найдены в БД:\r\n\r\n" + string.Join(", ", _missingArs) + ".");
            }

        }

        /// <summary>
        /// Sends the same query as the V2 variant, but throws at the first missing name instead of
        /// collecting it.
        /// </summary>
        private static async Task<string> FindArByName_IgnoreCase_Async(string expectedArName)
        {
            string apiName = await DeloProviderHolder.CurrentProvider.ExecuteScalarAsync<string>(
                "{arDescriptsPg(filter:{gqlApiName:{equal:{value:\"" + expectedArName + "\"}}}){items{gqlApiName}}}"
                );
            // Lowering the first character turns the returned name into camel case:
            // "NzeyIdDocument" becomes "nzeyIdDocument". A null or empty scalar counts as not
            // found.
            if (!string.IsNullOrEmpty(apiName))
                return char.ToLower(apiName[0]).ToString() + apiName.Substring(1);

            throw new ArNotFoundException("Доп. реквизит " + expectedArName + " не найден в БД");
        }

        /// <summary>
        /// Returns null instead of throwing so that all missing names can be reported together. The
        /// caller must have created _missingArs first.
        /// </summary>
        private static async Task<string> FindArByNameV2_IgnoreCase_Async(string expectedArName)
        {
            string apiName = await DeloProviderHolder.CurrentProvider.ExecuteScalarAsync<string>(
                "{arDescriptsPg(filter:{gqlApiName:{equal:{value:\"" + expectedArName + "\"}}}){items{gqlApiName}}}"
                );
            if (!string.IsNullOrEmpty(apiName))
                return char.ToLower(apiName[0]).ToString() + apiName.Substring(1);
            else
            {
                _missingArs.Add(expectedArName);
                return null;
            }

        }

        /// <summary>
        /// Collects the names not found during the current FillPropsAfterSuccessLoginAsync run; it
        /// is null until the first run outside Eapi.
        /// </summary>
        private static List<string> _missingArs;
       
        #endregion

        #region IsDpExistsInDb

        /// <summary>
        /// Returns true only when the count is above zero, meaning the name is in use; any exception
        /// gives false.
        /// </summary>
        public static async Task<bool> IsDpExistsInDbAsync(string apiName)
        {
            bool result;
            
            try
            {
                string query_EPG = string.Empty;
                if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                {
                    // Single quotes are doubled for the SQL literal, so O'Name becomes 'O''Name'.
                    // Unlike the other branch, underscores are kept.
                    query_EPG = "SELECT count(*) FROM AR_DESCRIPT WHERE API_NAME = '" + apiName?.Replace("'", "''") + "'";
                    int scalar = await DeloProviderHolder.CurrentProvider.ExecuteScalarAsync<int>(query_EPG);
                    return scalar > 0;
                }
                // Backslashes are escaped before quotes, so the added escape characters are not
                // doubled again.
                // On the server the name is spelled without underscores ("Nzey_Id_Document" - "NzeyIdDocument").
                query_EPG = "{arDescriptsPg(filter:{gqlApiName:{equal:{value:\"" + apiName?.Replace("_", "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}}}){totalCount}}";
                {
                    // The query asks for totalCount rather than items, so the scalar is the number
                    // of matching descriptions.
                    int scalar = await DeloProviderHolder.CurrentProvider.ExecuteScalarAsync<int>(query_EPG);

                    result = (scalar > 0);
                    return result;
                }
                
            }
            catch
            {
                // по результатам тестирования, если среда 4.0, а доп. отсутствует, 
                // то она бросает исключение  - EdsConnectionException
                // так что false возвращаем после отлова исключения НЕ только EdsNotFoundException
            }

            // Reached only after an exception was caught, because both branches return from inside
            // the try.
            result = false;

            return result;
        }
        #endregion

        #region SetApValueAsync
        /// <summary>
        /// Logs the card ISN, name and value before the edit. On failure it logs the root message
        /// and rethrows with throw;, so the caller still gets the original exception and stack
        /// trace.
        /// </summary>
        public static async Task SetApValueAsync(int rcIsn, string apiName, string value, DataTypeKind dataType)
        {
            try
            {
                LoggerBase<TraceLogger>.Instance.Write($"Изменение допа:{apiName} для РК:{rcIsn}, значение:\"{value}\"",
                    nameof(SetApValueAsync));
                await DeloProviderHolder.CurrentProvider.StoredProcedures.EditArAsync(rcIsn, apiName, value, dataType);
                LoggerBase<TraceLogger>.Instance.Write("Изменение допа OK", nameof(SetApValueAsync));
            }
            catch (Exception ex)
            {
                LoggerBase<TraceLogger>.Instance.Write("Изменение допа: " + ex.GetRootMessage(), nameof(SetApValueAsync));
                throw;                
            }
        } 
        #endregion


        public static string GetAddPropValue(EdRcOut rc, string apiName)
        {
            // The match ignores case, and the first matching property wins when names repeat.
            string val = rc.AddProps.FirstOrDefault(x => x.APIName.Equals(apiName, StringComparison.OrdinalIgnoreCase))?.ValueAsStr;
            // A missing property and an empty value both give a single space rather than an empty
            // string, so this result cannot tell them apart.
            return string.IsNullOrEmpty(val) ? " " : val;
        }

        /// <summary>
        /// Uses the same case-insensitive match as GetAddPropValue but only reports presence, so a
        /// property with an empty value still returns true.
        /// </summary>
        public static bool IsRcContainsAddProp(EdRcOut rc, string apiName)
        {
            foreach (var item in rc.AddProps)
            {
                if (item.APIName.Equals(apiName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
