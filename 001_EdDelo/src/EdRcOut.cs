using EdStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace EdDelo
{
	/// <summary>
	/// РК документа, прочитанная из СЭД
	/// </summary>
	public sealed class EdRcOut
	{
		public int Isn { get; set; }
		/// <summary>Регистрационный номер</summary>
		public string RegNum { get; set; }
		public DateTime DocDate { get; set; }
		/// <summary>Гриф доступа</summary>
		public string Security { get; set; }
		/// <summary>Дополнительные реквизиты</summary>
		public List<EdAddProp> AddProps { get; } = new List<EdAddProp>();
		public List<EdRubric> Rubrics { get; } = new List<EdRubric>();
		public List<EdFile> Files { get; } = new List<EdFile>();
	}

	/// <summary>
	/// Значение дополнительного реквизита РК
	/// </summary>
	public sealed class EdAddProp
	{
		public EdAddProp(string apiName, string valueAsStr)
		{
			APIName = apiName;
			ValueAsStr = valueAsStr;
		}

		public string APIName { get; }
		public string ValueAsStr { get; }
	}

	/// <summary>
	/// Рубрика РК
	/// </summary>
	public sealed class EdRubric
	{
		public EdRubric(string index)
		{
			Index = index;
		}

		/// <summary>Код рубрики</summary>
		public string Index { get; }
	}

	/// <summary>
	/// Файл РК
	/// </summary>
	public sealed class EdFile
	{
		private readonly GrafProvider _provider;
		private readonly int _rcIsn;

		internal EdFile(GrafProvider provider, int rcIsn, RcFileInfo info)
		{
			_provider = provider;
			_rcIsn = rcIsn;
			Isn = info.FileIsn;
			Descript = info.FileName;
			Date_CR = info.CreateDate;
			foreach (var sign in info.SignatureContent)
				EDSes.Add(new EdEds(sign.Isn, sign.Content));
		}

		public int Isn { get; }
		/// <summary>Имя файла</summary>
		public string Descript { get; }
		/// <summary>Дата создания</summary>
		public DateTime Date_CR { get; }
		public List<EdEds> EDSes { get; } = new List<EdEds>();

		/// <summary>
		/// Выгружает файл из СЭД в папку (под исходным именем)
		/// </summary>
		public void SaveToFile(string folder)
		{
			Task.Run(() => _provider.UnloadFileAsync(_rcIsn, Isn, folder, addGuidFolder: false)).GetAwaiter().GetResult();
		}
	}

	/// <summary>
	/// ЭЦП файла РК
	/// </summary>
	public sealed class EdEds
	{
		private readonly string _content;

		internal EdEds(int isn, string content)
		{
			Isn = isn;
			_content = content;
		}

		public int Isn { get; }

		/// <summary>
		/// Записывает содержимое подписи в файл
		/// </summary>
		public void SaveToFile(string path)
		{
			SaveToFile(path, out bool _);
		}

		/// <summary>
		/// Записывает содержимое подписи в файл; isExpired - содержимое подписи в СЭД не получено (файл не записан)
		/// </summary>
		public void SaveToFile(string path, out bool isExpired)
		{
			isExpired = string.IsNullOrEmpty(_content);
			if (!isExpired)
				File.WriteAllText(path, _content);
		}
	}
}
