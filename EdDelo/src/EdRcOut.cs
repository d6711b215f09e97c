/*
 * Turns a registration card read from the document system into plain objects: card fields,
 * additional properties, rubrics, files and their signatures. FromEapi builds the card from a
 * dynamic API object. EdFile and EdEds can also be built from GrafProvider data. Each file and
 * signature keeps a save delegate chosen by its constructor, so SaveToFile works the same way
 * whatever the source.
 */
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

        /// <summary>
        /// РК из объекта РК API СЭД: его члены названы как у EdRcOut, файлы - Files (EApi.Files) с подписями EDS
        /// </summary>
        internal static EdRcOut FromEapi(dynamic rc)
        {
            // Members of rc are bound at run time, so a missing member or a value that cannot
            // convert to the property type throws here rather than at compile time.
            var result = new EdRcOut { Isn = rc.Isn, RegNum = rc.RegNum, DocDate = rc.DocDate };
            // With no security on the source card, Security stays null.
            if (rc.Security != null)
                result.Security = new EdSecurity(rc.Security.Name, rc.Security.Note);
            foreach (dynamic prop in rc.AddProps)
                result.AddProps.Add(new EdAddProp(prop.APIName, prop.ValueAsStr));
            foreach (dynamic rubric in rc.Rubrics)
                result.Rubrics.Add(new EdRubric(rubric.Index));
            // The explicit element type casts each item of rc.Files to EApi.Files. An item of
            // another type throws InvalidCastException.
            foreach (EApi.Files file in rc.Files)
                result.Files.Add(new EdFile(file));
            return result;
        }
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
        private readonly Action<string> _saveToFolder;

        internal EdFile(GrafProvider provider, int rcIsn, RcFileInfo info)
        {
            // The delegate captures provider and rcIsn. The upload runs on the thread pool and the
            // caller blocks until it finishes, so SaveToFile stays synchronous. Isn is read when
            // the delegate runs, after the constructor has set it.
            _saveToFolder = folder => Task.Run(() => provider.UnloadFileAsync(rcIsn, Isn, folder, addGuidFolder: false)).GetAwaiter().GetResult();
            Isn = info.FileIsn;
            Descript = info.FileName;
            Date_CR = info.CreateDate;
            // Each signature keeps its content bytes. Those with null or empty content get no save
            // delegate.
            foreach (var sign in info.SignatureContent)
                EDSes.Add(new EdEds(sign.Isn, sign.SignKindName, sign.SignDate, sign.Content));
        }

        internal EdFile(EApi.Files file)
        {
            // The API file object is captured, so saving goes back to it each time SaveToFile is
            // called.
            _saveToFolder = folder => file.Contents.PREPARE(folder);
            Isn = file.Isn;
            Descript = file.Descript;
            // Any value that is not a DateTime, such as null, becomes DateTime.MinValue.
            Date_CR = file.Date_CR is DateTime date ? date : DateTime.MinValue;
            foreach (EApi.FileEDS sign in file.EDS)
                EDSes.Add(new EdEds(sign));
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
            _saveToFolder(folder);
        }
    }

    /// <summary>
    /// ЭЦП файла РК
    /// </summary>
    public sealed class EdEds
    {
        private readonly Action<string> _saveToFile;

        internal EdEds(int isn, string signKindName, DateTime signDate, byte[] content)
        {
            Isn = isn;
            SignKind = new EdSignKind(signKindName);
            SignDate = signDate;
            // With no content the delegate stays null, and SaveToFile then writes nothing.
            if (content != null && content.Length > 0)
                _saveToFile = path => File.WriteAllBytes(path, content);
        }

        internal EdEds(EApi.FileEDS sign)
        {
            Isn = sign.Isn;
            SignKind = new EdSignKind(sign.SignKind.Name);
            SignDate = sign.SignDate is DateTime date ? date : DateTime.MinValue;
            // Saving is delegated to the API signature object itself.
            _saveToFile = sign.SaveToFile;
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
            // The uploaded flag is discarded, so callers of this overload cannot tell whether a
            // file was written.
            SaveToFile(path, ref uploaded);
        }

        /// <summary>
        /// Записывает содержимое подписи в файл; uploaded становится true, если файл записан (содержимое подписи получено из СЭД)
        /// </summary>
        public void SaveToFile(string path, ref bool uploaded)
        {
            // Without a save delegate the method returns and uploaded keeps the value the caller
            // passed in. For example, a caller passing true still sees true although nothing was
            // written.
            if (_saveToFile == null)
                return;
            _saveToFile(path);
            // The flag is set only after the delegate returns. If the write throws, uploaded is
            // left unchanged.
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
