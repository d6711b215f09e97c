using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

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
            var field = typeof(PackageType).GetField(type.ToString());
            var attr = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attr?.Description ?? type.ToString();
        }
    }
}
