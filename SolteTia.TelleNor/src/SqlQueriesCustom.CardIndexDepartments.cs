using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolteTia.Enums;
using SolteTia.Extensions;

namespace SolteTia.TelleNor
{
    /// <summary>Содержит запросы к базе Edelo, не описанные в Hatics</summary>
    public static partial class SqlQueriesCustom
    {
        /// <summary>Подразделения из картотеки, загружаем их fullName</summary>
        public static async Task<List<DepartmentModel>> GetCardIndexDepForGraf(List<CardIndexModel> cards, bool loadNomencl)
        {
            // запрос подразделений из картотеки
            var arrayIn = cards.Select(x => "{" + $"value:\"{x.DCode}\"" + "}");
            var cDepInitTxt = $"{{departmentDue:{{in:[{string.Join("", arrayIn)}]}}}}";
            //edelo отдает слишком много информации в ответе, особенно о потомках, нам это не нужно, пользуем собственный запрос
            var depInitTxt = _cDepartmentQueryFieldsGraf.Replace(_cGrafAllNodesFilter, cDepInitTxt);
            var resultQueryRaw = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(depInitTxt);

            dynamic depInit = resultQueryRaw;
            List<DepartmentModel> result;
            if (depInit.data.source.items.Count == 0)
                result = new List<DepartmentModel>();
            else
            {
                // Тут мы обрабатываем результат и отдаём на обработку анонимный набор тех же данных
                //как-то криво пришлось делать, т.к. информация о вышестоящих бывает в разных местах, так что там есть повторы
                List<DepartmentModel> list = await RecordsetToDepListForGrafAsync(depInit.data.source, loadNomencl);

                // устанавливаем права для всех подразделений
                foreach (var x in list)
                    x.EST_PRAVO = true;

                // добавляем недостающие вышестоящие подразделения, пока у всех не найдутся родительские
                do
                {
                    for (var i = 0; i < list.Count(); i++)
                    {
                        // ищем родительское подразделение текущего в списке
                        var resultItem = list[i];
                        var item = list.FirstOrDefault(x => x.DUE == resultItem.ParentDue);
                        if (item != null)
                            continue;
                        // если в нашем списке нет родительского подразделения
                        // то делаем запрос для его получения
                        var query = "{" + $"source:getDepartment(due:\"{resultItem.ParentDue}\")" +
                                    "{classifName,isnNode,isnHighNode,parentNode{due},due,deleted,startDate,endDate,departmentDue,departmentIndex,isNode,childNodesPg{totalCount}}}";
                        var resultN = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
                        // получаем новое подразделение
                        dynamic depN = resultN;
                        if (Convert.ToInt32(depN.data.source.isnNode) == 0) continue;
                        var departmentNew = await GetDepartmentFromItemAsync(depN.data.source, loadNomencl);
                        // добавляем новое подразделение к списку
                        list.Add(departmentNew);
                        break;
                    }
                } while (!IsAllItemsGotParents(ref list));

                // после каждого цикла будет проверка на наличие высшего узла, если он отсутсвует
                // то вся процедура повторится ещё раз, пока не откроется всё дерево целиком
                var deps = new List<int>();
                var isAllParent = false;
                do
                {
                    // находим подразделения, в которых не хватает высшего
                    foreach (var dep in list)
                    {
                        if (dep.ISN_HIGH_NODE == 0)
                            continue;
                        isAllParent = list.Any(x => x.ISN_NODE == dep.ISN_HIGH_NODE);
                        if (!isAllParent) deps.Add(dep.ISN_HIGH_NODE);
                    }

                    if (!deps.Any())
                    {
                        isAllParent = false;
                        continue;
                    }
                    var arrayInB = deps.Select(x => "{" + $"value:{x.ToString()}" + "}");
                    var cSelectTxtB = $"{{isnNode:{{in:[{string.Join("", arrayInB)}]}}}}";
                    // запрос недостающих вышестоящих подразделений
                    var oneMoreTxt = _cDepartmentQueryFieldsGraf.Replace(_cGrafAllNodesFilter, cSelectTxtB);
                    var resultMore = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(oneMoreTxt);
                    dynamic more = resultMore;
                    if (more.data.source.items.Count == 0)
                        break;
                    List<DepartmentModel> currentMore = await RecordsetToDepListForGrafAsync(more, loadNomencl);
                    // Добавляем и возвращаемся делать полную провеку подразделений на наличие всех родительских
                    list.AddRange(currentMore);
                    isAllParent = true;
                    deps.Clear();
                } while (isAllParent);

                result = list.OrderBy(x => x.CLASSIF_NAME).ToList();
            }
            return result;
        }
    }
}
