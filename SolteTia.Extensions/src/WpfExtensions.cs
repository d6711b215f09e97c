using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;


namespace SolteTia.Extensions
{
	public static class WpfExtensions
	{
		/// <summary>
		/// Расширяет список колонок если текст в них не вмещается. Вызывать при загрузке формы (Loaded = OnLoad)
		/// </summary>
		/// <param name="uc">
		/// Форма вызова
		/// </param>
		/// <param name="columns">
		/// Коллекция колонок
		/// </param>
		public static void UpdateGridViewColumnsWidth(this UserControl uc, GridViewColumnCollection columns)
		{
			UpdateGridViewColumnsWidthInternal(columns);
		}

		public static void UpdateGridViewColumnsWidth(this Window window, GridViewColumnCollection columns)
		{
			UpdateGridViewColumnsWidthInternal(columns);
		}

		private static void UpdateGridViewColumnsWidthInternal(GridViewColumnCollection columns)
		{
			foreach (var column in columns)
			{
				// A column on auto width is first pinned to its measured width, at most 200.
				if (Double.IsNaN(column.Width))
				{
					column.Width = column.ActualWidth > 200
					   ? 200
					   : column.ActualWidth;
				}
				// Setting NaN again makes WPF re-measure the column to its content.
				column.Width = Double.NaN;
			}
		}


		/// <summary>
		/// Последовательный вызов функции InitListView для списков
		/// </summary>
		/// <param name="uc">Форма вызова</param>
		/// <param name="views">Коллекция представлений</param>
		/// <param name="action">Действие при изменении ширины колонки</param>
		public static void InitListViews(this UserControl uc, List<ListView> views, EventHandler action)
		{
			InitListViewsInternal(views, action);
		}

		public static void InitListViews(this Window window, List<ListView> views, EventHandler action)
		{
			InitListViewsInternal(views, action);
		}

		private static void InitListViewsInternal(List<ListView> views, EventHandler action)
		{
			foreach (var view in views)
			{
				DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor
					.FromProperty(GridViewColumnHeader.ActualWidthProperty, typeof(GridViewColumnHeader));
				// Each ListView must use a GridView, otherwise the cast throws.
				GridView gv = (GridView)view.View;
				foreach (GridViewColumn c in gv.Columns)
				{
					// Handlers are never removed here, so calling this twice adds the action
					// twice.
					dpd.AddValueChanged(c.Header, action);
				}
			}
		}

	}
}
