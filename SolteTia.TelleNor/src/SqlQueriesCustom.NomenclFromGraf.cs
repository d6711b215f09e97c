/*
 * Turns one dynamic row describing a nomenclature entry into a NomenclDeloModel, converting each
 * field to its typed value.
 */
using System;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using SolteTia.Loggers;

namespace SolteTia.TelleNor
{
	//публичный статический класс с запросами для дела
	public static partial class SqlQueriesCustom
	{
		//заполняем экземпляр NomenclDeloModel из графы номенклатуры дела
		private static NomenclDeloModel GetNomenclDeloModelFromGraf(dynamic item)
		{
			NomenclDeloModel e = null;
			int? endYear = null;
			// When the row has no end year, endYear stays null instead of being converted.
			if (item.endYear != null)
				endYear = Convert.ToInt32(item.endYear);
			// This value is converted without a null check, so eDocument always holds a number
			// here, never null.
			int? eDocument = Convert.ToInt32(item.eDocument);
			// A missing archive flag is read as 0.
			int arch = item.archFlag == null ? 0 : Convert.ToInt32(item.archFlag);
			// Arguments are positional, so their order must match the constructor's parameter
			// list.
			e = new NomenclDeloModel(Convert.ToInt32(item.isnLclassif), Convert.ToString(item.classifName),
				Convert.ToInt32(item.yearNumber), endYear, Convert.ToString(item.due), Convert.ToString(item.nomNumber),
				Convert.ToString(item.security), eDocument, arch, Convert.ToString(item.shelfLife),
				Convert.ToString(item.note), Convert.ToInt32(item.closed), Convert.ToString(item.article));

			return e;
		}
	}
}
