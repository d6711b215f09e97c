using System;

namespace SolteTia.TelleNor
{
    /// <summary>
    /// Версии клиента СЭД и ее базы данных не совпадают (работа возможна с предупреждением)
    /// </summary>
    public sealed class SedClientDbMismatchVersion : Exception
    {
        public SedClientDbMismatchVersion(string message) : base(message)
        {
        }
    }
}
