using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Интерфейс для реализации ограничения ширины таблиц
    /// </summary>
    public interface IListViewWidthLimiter
    {
        /// <summary>
        /// Максимальная ширина в пикселах
        /// </summary>
        int MaxWidthLimit
        {
            // Maximum table width in pixels.
            get;
            set;
        }

        /// <summary>
        /// Список верхних заголовков ListView (для событий)
        /// </summary>
        List<GridViewColumnHeader> CheckList
        {
            // Column headers whose events trigger width checks.
            get;
            set;
        }

        /// <summary>
        /// Список списков (для обновления)
        /// </summary>
        List<ListView> TablesList
        {
            // Lists refreshed when widths change.
            get;
            set;
        }

        /// <summary>
        /// Both parameters default to null so the method can be called directly as well as from
        /// SelectionChanged.
        /// </summary>
        void UpdateListViewWidthEvent(object sender = null, SelectionChangedEventArgs e = null);
        /// <summary>
        /// Handler for column width changes of the headers in CheckList.
        /// </summary>
        void ColumnWidthChanged(object sender, EventArgs e);
    }
}
