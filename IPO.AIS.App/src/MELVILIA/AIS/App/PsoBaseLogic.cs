namespace MELVILIA.AIS.App
{
    using System.Windows;

    using SolteTia.Database;

    using SolteTia.CommonUI;

    /// <summary>
    /// Checks run before showing PSO details.
    /// </summary>
    public static class PsoBaseLogic
    {
        /// <summary>
        /// Check is PSO wasn't physically deleted in this session
        /// </summary>
        /// <exception cref="PsoPhysicallyDeletedException"> If PSO is nasn't exist in DB </exception>
        /// <param name="pso">PSO for check</param>
        /// <param name="numberIndex">numberIndex is needed only to display </param>
        /// <param name="storeAttribute">storeAttribute is needed only to display </param>
        public static void CheckPsoPhysicallyDeleted(PSO_LIST_ITEM pso, string numberIndex, string storeAttribute)
        {
            // A null item means the row is missing from the database, which is reported as deleted
            // by another user; the two text arguments only fill the message.
            if (pso == null)
                throw new PsoPhysicallyDeletedException("ПСО с индексом '" + numberIndex + "' и признаком хранения '" + storeAttribute + "' удалена физически другим пользователем. Просмотр реквизитов XML для ПСО невозможен. Обновите список ПСО.");
        }
    }
}
