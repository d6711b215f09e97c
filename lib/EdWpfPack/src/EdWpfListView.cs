using System.Windows.Controls;

namespace EdWpfPack
{
    /// <summary>
    /// Список (ListView) библиотеки элементов
    /// </summary>
    public class EdWpfListView : ListView
    {
    }
}
