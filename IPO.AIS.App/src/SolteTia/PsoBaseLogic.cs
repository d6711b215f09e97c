using SolteTia.Database;
using SolteTia.Services;
using SolteTia.Constants;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using SolteTia.Extensions;
using SolteTia.Loggers;

namespace SolteTia
{
    /// <summary>
    /// Shared checks for PSO records.
    /// </summary>
    public static class PsoBaseLogic
    {
        #region Общее
        /// <summary>
        /// Проверяет, что ПСО с указанными числовым и буквенным индексами существует в БД.
        /// В данном случае считается, что если ПСО с указанными числовым и буквенным индексами не существует в БД,
        /// значит она была физически удалена другим пользователем.
        /// </summary>
        /// <param name="pso">Текущее ПСО, присутствующее в БД.</param>
        /// <param name="numberIndex">Числовой индекс ПСО.</param>
        /// <param name="storeAttribute">Буквенный индекс ПСО.</param>
        public static void CheckPsoPhysicallyDeleted(PSO_LIST_ITEM pso, string numberIndex, string storeAttribute)
        {
            // A null pso is taken to mean the record was physically deleted by another user, and
            // the caller receives a message asking to refresh the list.
            if (pso == null)
                throw new PsoPhysicallyDeletedException($"ПСО с индексом '{numberIndex}' и признаком хранения '{storeAttribute}' удалена физически другим пользователем. Просмотр реквизитов XML для ПСО невозможен. Обновите список ПСО.");
        }


        #endregion
    }
}
