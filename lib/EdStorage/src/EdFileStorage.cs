/*
 * Reads a record's files and their signatures from the СЭД server and writes file bytes to disk.
 * One static DeloParameters, set by SetSession, is shared by every instance.
 * LoadFileSignatureAsync uses that shared session, while the other request methods take parameters
 * explicitly, so SetSession must run before signatures are loaded. Requests go through QueryAsync,
 * which posts a JSON query and returns the "data" node, and DownloadAsync, which fetches blob
 * bytes by handle. A typical path is GetWorkingDocumentInfoAsync to choose a handle, then
 * UnloadFileAsync to write the bytes.
 */
using EdExtensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace EdStorage
{
    /// <summary>
    /// Файлы РК в хранилище сервера СЭД: список файлов и подписей, выгрузка файлов.
    /// Работает через сессию сервера СЭД, открытую при входе (SetSession).
    /// </summary>
    public sealed class EdFileStorage
    {
        /// <summary>
        /// Static, so all instances see the same session. It is null until SetSession is first
        /// called, and each call replaces it.
        /// </summary>
        private static DeloParameters _current;

        /// <summary>
        /// Сессия сервера СЭД и адрес его запросов; задается провайдером СЭД после входа
        /// </summary>
        public static void SetSession(HttpClient session, string queryUrl)
        {
            _current = new DeloParameters(session, queryUrl);
        }

        /// <summary>Параметры текущей сессии (null - вход не выполнен)</summary>
        public DeloParameters GetDeloParameters => _current;

        /// <summary>
        /// Only checks that a session exists and completes at once. It makes no request.
        /// </summary>
        public Task InitAsync()
        {
            if (_current == null)
                throw new InvalidOperationException("Нет подключения к серверу СЭД.");
            return Task.FromResult(0);
        }

        private static async Task<JToken> QueryAsync(DeloParameters parameters, string query)
        {
            // Sends {"query": ...} as UTF-8 JSON by POST to the query URL.
            var request = new StringContent(JsonConvert.SerializeObject(new { query }), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await parameters.Session.PostAsync(parameters.QueryUrl, request);
            string content = await response.Content.ReadAsStringAsync();
            // A non-200 status throws with the status and the response text.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception($"{response.StatusCode}: {content}");
            var json = JObject.Parse(content);
            // A 200 response can still carry an "errors" array. The first message found is thrown;
            // otherwise the "data" node is returned, which may be null.
            string error = json["errors"]?.FirstOrDefault()?.Value<string>("message");
            if (!string.IsNullOrEmpty(error))
                throw new Exception(error);
            return json["data"];
        }

        private static async Task<byte[]> DownloadAsync(DeloParameters parameters, string blobHandle)
        {
            // Blobs are fetched by GET from the query URL plus /download, with the handle as a
            // query parameter. A non-200 status throws with the body text.
            HttpResponseMessage response = await parameters.Session.GetAsync($"{parameters.QueryUrl}/download?handle={blobHandle}");
            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception($"{response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Файлы РК
        /// </summary>
        public async Task<RecordExtraInfo> GetRecordExtraInfoAsync(int rcIsn, DeloParameters parameters)
        {
            var data = await QueryAsync(parameters, "{getDocRc(isnDoc:" + rcIsn + "){refFiles{isnRefFile,description,insDate}}}");
            // A missing refFiles node yields an empty array, and a missing insDate becomes
            // DateTime.MinValue instead of failing.
            var files = (data["getDocRc"]?["refFiles"] ?? new JArray())
                .Select(x => new RcFileInfo(x.Value<int>("isnRefFile"), x.Value<string>("description"), x.Value<DateTime?>("insDate") ?? DateTime.MinValue))
                .ToArray();
            return new RecordExtraInfo(files);
        }

        /// <summary>
        /// Подписи файла РК с их содержимым
        /// </summary>
        public async Task<RcFileSignature[]> LoadFileSignatureAsync(int fileIsn)
        {
            // Uses the shared session, not a parameter, so the call fails if SetSession has not
            // run.
            var data = await QueryAsync(_current, "{getRefFile(isnRefFile:" + fileIsn + "){refFileEdses{isnRefFileEds,signDate,signKindCl{classifName},blobHandle}}}");
            var result = new List<RcFileSignature>();
            foreach (var sign in data["getRefFile"]?["refFileEdses"] ?? new JArray())
            {
                // Signature bytes are downloaded one at a time, one request per signature, so a
                // single failed download aborts the whole call.
                byte[] content = await DownloadAsync(_current, sign.Value<string>("blobHandle"));
                result.Add(new RcFileSignature(sign.Value<int>("isnRefFileEds"), sign["signKindCl"]?.Value<string>("classifName"),
                    sign.Value<DateTime?>("signDate") ?? DateTime.MinValue, content));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Сведения о рабочем файле РК (отрицательный ISN - долговременная копия файла)
        /// </summary>
        public async Task<WorkingDocumentInfo> GetWorkingDocumentInfoAsync(int rcIsn, int fileIsn, DeloParameters parameters)
        {
            // Math.Abs makes a negative ISN query the same file: for -42 the query asks for file
            // 42.
            var data = await QueryAsync(parameters, "{getRefFile(isnRefFile:" + Math.Abs(fileIsn) + "){isnRefFile,description,blobHandle,archiveBlobHandle}}");
            var file = data["getRefFile"];
            // Throws when the file node is absent or is JSON null.
            if (file == null || file.Type == JTokenType.Null)
                throw new FileNotFoundException($"Файл {fileIsn} РК {rcIsn} не найден в СЭД.");
            string archiveHandle = file.Value<string>("archiveBlobHandle");
            // For fileIsn -42 this takes archiveBlobHandle and reports the file as not archived.
            // For 42 it takes blobHandle and reports it as archived only when archiveBlobHandle is
            // non-empty. For 0 it takes blobHandle and reports it as not archived.
            return new WorkingDocumentInfo(fileIsn, file.Value<string>("description"),
                fileIsn < 0 ? archiveHandle : file.Value<string>("blobHandle"),
                fileIsn > 0 && !string.IsNullOrEmpty(archiveHandle));
        }

        /// <summary>
        /// Выгружает файл в папку (при addGuidFolder - в новую подпапку); возвращает путь к файлу
        /// </summary>
        public async Task<string> UnloadFileAsync(WorkingDocumentInfo info, string targetFolder, DeloParameters parameters, bool addGuidFolder)
        {
            // A fresh GUID subfolder keeps same-named files from different unloads apart.
            // CreateDirectory does nothing if the folder already exists.
            string dir = addGuidFolder ? Path.Combine(targetFolder, Guid.NewGuid().ToString()) : targetFolder;
            Directory.CreateDirectory(dir);
            // Long-term copies are named after their ISN, so -42 gives "42.longterm". Working
            // files use the description, with invalid file name characters replaced.
            string name = info.FileIsn < 0 ? LongTermFileName(info.FileIsn) : info.FileName.GetSafeFileName();
            string path = Path.Combine(dir, name);
            // WriteAllBytes overwrites any existing file at this path.
            File.WriteAllBytes(path, await DownloadAsync(parameters, info.BlobHandle));
            return path;
        }

        /// <summary>
        /// Долговременная копия файла уже выгружена в папку и не пуста
        /// </summary>
        public bool IsFileValid(string targetFolder, int fileIsn)
        {
            // The sign of fileIsn is ignored, so 42 and -42 both check "42.longterm". A
            // zero-length file counts as invalid.
            var file = new FileInfo(Path.Combine(targetFolder, LongTermFileName(-Math.Abs(fileIsn))));
            return file.Exists && file.Length > 0;
        }

        private static string LongTermFileName(int fileIsn) => $"{Math.Abs(fileIsn)}.longterm";
    }

    /// <summary>
    /// Сессия сервера СЭД
    /// </summary>
    public sealed class DeloParameters
    {
        public DeloParameters(HttpClient session, string queryUrl)
        {
            Session = session;
            QueryUrl = queryUrl;
        }

        public HttpClient Session { get; }
        public string QueryUrl { get; }
    }

    /// <summary>
    /// Файлы РК
    /// </summary>
    public sealed class RecordExtraInfo
    {
        public RecordExtraInfo(RcFileInfo[] files)
        {
            Files = files;
        }

        public RcFileInfo[] Files { get; }
    }

    /// <summary>
    /// Файл РК
    /// </summary>
    public sealed class RcFileInfo
    {
        public RcFileInfo(int fileIsn, string fileName, DateTime createDate)
        {
            FileIsn = fileIsn;
            FileName = fileName;
            CreateDate = createDate;
        }

        public int FileIsn { get; }
        public string FileName { get; }
        public DateTime CreateDate { get; }
        /// <summary>Подписи файла (заполняются по запросу)</summary>
        public RcFileSignature[] SignatureContent { get; set; } = new RcFileSignature[0];
    }

    /// <summary>
    /// Подпись файла РК
    /// </summary>
    public sealed class RcFileSignature
    {
        public RcFileSignature(int isn, string signKindName, DateTime signDate, byte[] content)
        {
            Isn = isn;
            SignKindName = signKindName;
            SignDate = signDate;
            Content = content;
        }

        public int Isn { get; }
        public string SignKindName { get; }
        public DateTime SignDate { get; }
        public byte[] Content { get; }
    }

    /// <summary>
    /// Рабочий файл РК для выгрузки
    /// </summary>
    public sealed class WorkingDocumentInfo
    {
        public WorkingDocumentInfo(int fileIsn, string fileName, string blobHandle, bool documentIsArchived)
        {
            FileIsn = fileIsn;
            FileName = fileName;
            BlobHandle = blobHandle;
            DocumentIsArchived = documentIsArchived;
        }

        public int FileIsn { get; }
        public string FileName { get; }
        public string BlobHandle { get; }
        /// <summary>У файла есть долговременная (архивная) копия</summary>
        public bool DocumentIsArchived { get; }
    }
}
