/*
 * Lets the user pick an organization from the records system's organization directory in a list
 * dialog. SelectOrganiz loads the list by running GetOrganizationsAsync on the thread pool and
 * blocking until it finishes. It then shows the names in SelectWindow and maps the chosen position
 * back to its model. GetOrganizationsAsync sends either an SQL query or a structured query string,
 * depending on DeloProviderHolder.ApiKind. Both filters keep records with deleted = 0 and node =
 * 1, sorted by name.
 */
using EdDelo;
using SolteTia.CommonUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    /// <summary>
    /// Выбор из справочников СЭД в диалоге
    /// </summary>
    public static class ApiQueriesUI
    {
        /// <summary>
        /// Организация из справочника организаций СЭД; null - выбор отменен
        /// </summary>
        public static OrganizModel SelectOrganiz()
        {
            List<OrganizModel> organizations;
            try
            {
                // Task.Run starts the load on a pool thread, so its continuations do not need the
                // blocked calling thread. GetAwaiter().GetResult() rethrows the original exception
                // rather than an AggregateException.
                organizations = Task.Run(GetOrganizationsAsync).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A load failure is reported, and the dialog still opens, with an empty list.
                DialogFactory.ShowError(ex.Message, "Ошибка");
                organizations = new List<OrganizModel>();
            }
            int index = SelectWindow.GetSelectedItemIndex("Выбор организации", organizations.Select(x => x.Name).ToList());
            // A negative index means cancel and yields null. Otherwise the index addresses the
            // same list whose names were shown, so the positions match.
            return index < 0 ? null : organizations[index];
        }

        private static async Task<List<OrganizModel>> GetOrganizationsAsync()
        {
            var result = new List<OrganizModel>();
            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
            {
                DataTable table = await DeloProviderHolder.CurrentProvider.ExecuteSelectQueryAsync(
                    "SELECT CLASSIF_NAME, INN FROM ORGANIZ_CL WHERE DELETED = 0 AND IS_NODE = 1 ORDER BY CLASSIF_NAME", CommandBehavior.Default);
                foreach (DataRow row in table.Rows)
                    result.Add(new OrganizModel(Convert.ToString(row["CLASSIF_NAME"]), Convert.ToString(row["INN"])));
            }
            else
            {
                // For other providers, first:100000 caps the page at 100000 items, and the filter
                // matches the SQL branch's WHERE clause.
                dynamic response = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(
                    "{source:organizClsPg(first:100000,filter:{and:[{deleted:{equal:{value:0}}}{isNode:{equal:{value:1}}}]}){items{classifName,inn}}}");
                foreach (dynamic item in response.data.source.items)
                    result.Add(new OrganizModel(Convert.ToString(item.classifName), Convert.ToString(item.inn)));
                // This query string has no ordering, so the result is sorted here by Name instead
                // of by ORDER BY.
                result = result.OrderBy(x => x.Name).ToList();
            }
            return result;
        }
    }

    /// <summary>
    /// Организация справочника СЭД
    /// </summary>
    public sealed class OrganizModel
    {
        public OrganizModel(string name, string inn)
        {
            Name = name;
            Inn = inn;
        }

        public string Name { get; }
        public string Inn { get; }
    }
}
