using System.Collections.Generic;
using System.Windows.Controls;

namespace SolteTia
{
	/// <summary> Интерфейс ограничения ширины контейнера с listview (если есть столбцы с перенесением строк)</summary>
	public interface IListViewWidthLimiter
	{
		/// <summary> Макс ширина таблицы </summary>
		int MaxWidthLimit { get; set; }
		/// <summary> Список ColumnHeaders для опр. изменения их колонок </summary>
		List<GridViewColumnHeader> CheckList { get; set; }
		/// <summary> Список listview в которых происходит ограничение </summary>
		List<ListView> TablesList { get; set; }
		/// <summary> Метод обновляет ширину listview </summary>
		void UpdateListViewWidthEvent(object sender = null, SelectionChangedEventArgs e = null);
		/// <summary> Обработка изменения ширины столбцов </summary>
		void ColumnWidthChanged(object sender, System.EventArgs e);
	}
}
