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
		public EdSecurity Security { get; set; }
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
				EDSes.Add(new EdEds(sign.Isn, sign.SignKindName, sign.SignDate, sign.Content));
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

		internal EdEds(int isn, string signKindName, DateTime signDate, string content)
		{
			Isn = isn;
			SignKind = new EdSignKind(signKindName);
			SignDate = signDate;
			_content = content;
		}

		public int Isn { get; }
		public EdSignKind SignKind { get; }
		public DateTime SignDate { get; }

		/// <summary>
		/// Записывает содержимое подписи в файл
		/// </summary>
		public void SaveToFile(string path)
		{
			bool uploaded = false;
			SaveToFile(path, ref uploaded);
		}

		/// <summary>
		/// Записывает содержимое подписи в файл; uploaded становится true, если файл записан (содержимое подписи получено из СЭД)
		/// </summary>
		public void SaveToFile(string path, ref bool uploaded)
		{
			if (string.IsNullOrEmpty(_content))
				return;
			File.WriteAllText(path, _content);
			uploaded = true;
		}
	}

	/// <summary>
	/// Вид подписи
	/// </summary>
	public sealed class EdSignKind
	{
		public EdSignKind(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	/// <summary>
	/// Гриф доступа РК
	/// </summary>
	public sealed class EdSecurity
	{
		public EdSecurity(string name, string note)
		{
			Name = name;
			Note = note;
		}

		public string Name { get; }
		public string Note { get; }
	}
}
