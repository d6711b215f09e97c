using System;
using System.Collections.ObjectModel;
using System.Linq;
using EdExtensions;

namespace SolteTia.WebService
{
    using SolteTia.WebService.IntegraService;

    /// <summary>
    /// Наименования видов пакетов для отображения
    /// </summary>
    public static class PackageTypeHelper
    {
        /// <summary>
        /// Наименования всех видов пакетов в порядке перечисления
        /// </summary>
        public static ReadOnlyCollection<string> Descriptions { get; } =
            Enum.GetValues(typeof(PackageType)).Cast<PackageType>().Select(GetPackageDescription).ToList().AsReadOnly();

        /// <summary>
        /// Наименование вида пакета (из атрибута Description, иначе имя значения)
        /// </summary>
        public static string GetPackageDescription(PackageType type)
        {
            return type.GetDescription();
        }
    }
}
