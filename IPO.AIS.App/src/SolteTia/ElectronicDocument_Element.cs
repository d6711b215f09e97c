using System;

namespace SolteTia
{
    /// <summary>
    /// Описание структуры данных сведений об электронном документе.
    /// </summary>
    public sealed class ElectronicDocument_Element
    {
        /// <summary>
        /// All checks run first; the object cannot be built with invalid values and is immutable
        /// afterwards.
        /// </summary>
        public ElectronicDocument_Element(
            int numEDinArch,
            DateTime createTs,
            string title,
            int countFileED,
            long volumeFileDocument,
            string prevEDHashFiles,
            string prevEDHash,
            string hashED,
            string hashEDMetadata,
            string noteED)
        {
            ParamVerifier verifier = new ParamVerifier("ElectronicDocument_Element");
            // The check limits numEDinArch by its count of digits, up to 20.
            verifier.Check_Int_MaxNumCount("numEDinArch", numEDinArch, 20);
            verifier.Check_Str_MaxLength("title", title, 1500);
            verifier.Check_Int_MinNumbers("countFileED", countFileED, 1);
            // Both hashes are required; the previous-hash fields may stay null or empty.
            verifier.Check_IsNullOrEmpty("hashED", hashED);
            verifier.Check_IsNullOrEmpty("hashEDMetadata", hashEDMetadata);
            verifier.Check_Str_MaxLength("noteED", noteED, 2000);

            NumEDinArch = numEDinArch;
            // The timestamp is stored already formatted as text, so the inner inventory writes it
            // verbatim and the time of day is kept.
            CreateTs = createTs.ToString("yyyy-MM-dd HH:mm:ss");
            Title = title;
            CountFileED = countFileED;
            VolumeFileDocument = volumeFileDocument;
            PrevEDHashFiles = prevEDHashFiles;
            PrevEDHash = prevEDHash;
            HashED = hashED;
            HashEDMetadata = hashEDMetadata;
            NoteED = noteED;
        }
        /// <summary>
        /// Порядковый номер ЭД в архивном деле.
        /// </summary>
        public int NumEDinArch { get; }
        /// <summary>
        /// Дата и время формирования файла первой редакции ЭД. Формат YYYY-MM-DD hh:mm:ss.
        /// </summary>
        public string CreateTs { get; }
        /// <summary>
        /// Заголовок ЭД.
        /// </summary>
        public string Title { get; }
        /// <summary>
        /// Количество файлов составляющих ЭД.
        /// </summary>
        public int CountFileED { get; }
        /// <summary>
        /// Объём файла документа, байт.
        /// </summary>
        public long VolumeFileDocument { get; }
        /// <summary>
        /// Хеш-код каждого файла ЭД.
        /// </summary>
        public string PrevEDHashFiles { get; }
        /// <summary>
        /// Хеш-код последнего файла шифр-пакета ЭД. Заполняется только для ЭД, которые имеют зашифрованные файлы.
        /// </summary>
        public string PrevEDHash { get; }
        /// <summary>
        /// Хеш-код архива ЭД.
        /// </summary>
        public string HashED { get; }
        /// <summary>
        /// Хеш-код файла XML с метаданными его архива ЭД.
        /// </summary>
        public string HashEDMetadata { get; }
        /// <summary>
        /// Примечание к ЭД в архиве.
        /// </summary>
        public string NoteED { get; }
    }
}
