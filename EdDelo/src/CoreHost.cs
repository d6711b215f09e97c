/*
 * Static HTTP client for a document server that keeps the current login session and the URLs built
 * from one base address. Init must run before LoginAsync, because it builds the login, logout and
 * query URLs. LoginAsync must succeed before any query or download, because only a successful
 * login adds a client to the session list that LastSession reads. ExecuteAsync posts a serialized
 * query, turns status codes into results or exceptions, and repairs lost sessions by logging in
 * again with the stored credentials. The download methods fetch a blob by handle and either stream
 * it into a file or search it in memory for a CMS signature.
 */
using EdExtensions;
using EdStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading.Tasks;

namespace EdDelo
{
	public static class CoreHost
	{
		/// <summary>
		/// Set only by Init, always with a scheme and a trailing slash; ClearUrls sets it back to
		/// null.
		/// </summary>
		internal static string _BaseUrl;

		private static string _loginUrl;

		private static string _logoutUrl;

		internal static string QueryUrl;

		/// <summary>
		/// Stored by LoginAsync so that ExecuteInternalAsync can log in again after the server
		/// reports a lost session.
		/// </summary>
		internal static string _lastUser;

		/// <summary>
		/// Kept as a SecureString and turned back into plain text only when a new login is needed.
		/// </summary>
		internal static SecureString _lastPass;

		/// <summary> Схема+сервер+порт </summary>
		public static string BaseUrl => _BaseUrl;

		/// <summary> Адрес страницы аутентификации </summary>
		internal static string SrvAuthLoginUrl { get; private set; }

		internal static string SrvGraphiQLUrl { get; private set; }

		private static List<HttpClient> _allSessionsList;

		/// <summary>
		/// Created on first access, so it is never null afterwards and the null check in
		/// LastSession never short-circuits.
		/// </summary>
		public static List<HttpClient> AllSessionsList
		{
			get
			{
				if (_allSessionsList == null)
				{
					_allSessionsList = new List<HttpClient>();
				}

				return _allSessionsList;
			}
		}

		/// <summary>
		/// The client from the most recent successful login; Last() throws
		/// InvalidOperationException while no login has succeeded.
		/// </summary>
		internal static HttpClient LastSession => AllSessionsList?.Last();

		/// <summary> Установка параметров для определенной версии ядра СЭД </summary>
		/// <param name="sourceUrlStr">Скрипт(по умолчанию-https)+сервер+порт</param>
		internal static void Init(string sourceUrlStr)
		{
			if (string.IsNullOrEmpty(sourceUrlStr)) throw new ArgumentNullException(nameof(sourceUrlStr));

			StringBuilder sb = new StringBuilder();

			if (!sourceUrlStr.StartsWithIgnoreCase("https://") && !sourceUrlStr.StartsWithIgnoreCase("http://")) sb.Append("https://");

			sb.Append(sourceUrlStr.Trim());

			if (!sourceUrlStr.EndsWith("/")) sb.Append("/");

			_BaseUrl = sb.ToString();

			// The relative paths have no leading slash because the base already ends with one.
			_loginUrl = BaseUrl + "CoreHost/identity/api/login/";
			_logoutUrl = BaseUrl + "CoreHost/identity/api/logout/";

			QueryUrl = BaseUrl + "CoreHost/gql/query";

			SrvAuthLoginUrl = BaseUrl;
			SrvGraphiQLUrl = BaseUrl + "CoreHost/graphiql/";
		}

		internal static void ClearUrls()
		{
			// Resets the URLs and stored credentials but leaves the clients in AllSessionsList, so
			// LastSession still returns the old client.
			_BaseUrl = _loginUrl = _logoutUrl = QueryUrl = _lastUser = null;

			_lastPass = null;
			SrvAuthLoginUrl = SrvGraphiQLUrl = null;
		}

		private static async Task<HttpResponseMessage> SendRequestToLastSessionAsync(HttpRequestMessage request)
			=> await LastSession.SendAsync(request);

		internal static async Task LoginAsync(string user, string pass)
		{
			// The credentials are stored before the request is sent, so a failed login still
			// replaces the ones used for a later re-login.
			_lastUser = user;
			_lastPass = new NetworkCredential(string.Empty, pass).SecurePassword;

			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _loginUrl);

			// Serializes to the JSON keys user, password and items, because the property names are
			// lowercase.
			string requestText = JsonConvert.SerializeObject(new LoginRequest(user, pass), Formatting.Indented);

			request.Content = new StringContent(requestText, Encoding.UTF8, "application/json");

			// Each attempt uses a new client, and the client is kept only when the answer is OK,
			// so every later request goes through the client that completed the login.
			HttpClient newLoggedClient = new HttpClient();

			HttpResponseMessage response = await newLoggedClient.SendAsync(request);

			var content = await response.Content.ReadAsStringAsync();

			switch (response.StatusCode)
			{
				case HttpStatusCode.OK:
					// The same client and query URL are also passed to EdFileStorage, so file
					// storage shares this session.
					AllSessionsList.Add(newLoggedClient);
					EdFileStorage.SetSession(newLoggedClient, QueryUrl);

					break;

				case HttpStatusCode.InternalServerError:
				case HttpStatusCode.ServiceUnavailable:
					throw new Exception
					(
						string.IsNullOrEmpty(content)
							? response.ReasonPhrase
							: response.ReasonPhrase + "\r\n" + content
					);

				case HttpStatusCode.BadGateway:
					throw new Exception($"Сервер недоступен: {HttpStatusCode.BadGateway}");

				// Uses the Message field of a JSON body when it is present and not empty, and
				// otherwise the raw body. Example: an empty body fails to parse, the error is
				// swallowed, and the exception message is empty.
				default:
					string message = content;

					try
					{
						if (JToken.Parse(content).SelectToken(nameof(BaseResponse.Message)) is JToken tokenMessage)
						{
							string parsMessage = tokenMessage.Value<string>();
							if (!string.IsNullOrEmpty(parsMessage))
								message = parsMessage;
						}
					}
					catch
					{
					}

					throw new Exception(message);
			}
		}

		/// <summary>Производит выход из системы</summary>
		internal static async Task LogoutAsync()
		{
			// Does nothing before Init or after ClearUrls.
			if (string.IsNullOrEmpty(_logoutUrl)) return;

			HttpResponseMessage response = await SendRequestToLastSessionAsync(new HttpRequestMessage(HttpMethod.Post, _logoutUrl));

			var content = await response.Content.ReadAsStringAsync();
			switch (response.StatusCode)
			{
				case HttpStatusCode.OK:
					break;
				// A 401 is accepted like a 200, so logging out of an expired session does not
				// throw.
				case HttpStatusCode.Unauthorized:
					break;
				default:
					throw new Exception($"{response.StatusCode}: {content}");
			}
		}

		/// <summary>
		/// Метод выполнения запроса.
		/// Перед вызовом необходимо провести авторизацию.
		/// </summary>
		/// <param name="qc">Класс - обертка для запросов.</param>
		public static async Task<QueryExecutionResponse> ExecuteAsync(QueryContainer qc)
			=> await ExecuteAsync(qc, null);

		/// <summary>
		/// Repeats the query exactly once after an InternalServerErrorException; a second one
		/// reaches the caller.
		/// </summary>
		public static async Task<QueryExecutionResponse> ExecuteAsync(QueryContainer qc, string urlParameters)
		{
			try
			{
				return await ExecuteInternalAsync(qc, urlParameters);
			}
			catch (InternalServerErrorException)
			{
				return await ExecuteInternalAsync(qc, urlParameters);
			}
		}

		/// <summary>
		/// reloginOnForbidden is false in the nested call made after a re-login, so that call
		/// cannot start a new round of logins.
		/// </summary>
		private static async Task<QueryExecutionResponse> ExecuteInternalAsync(QueryContainer qc, string urlParameters, bool reloginOnForbidden = true)
		{
			string requestText = JsonConvert.SerializeObject(qc, Formatting.None);

			// Example: urlParameters "a=1" gives ".../CoreHost/gql/query/?a=1".
			string requestUriString = string.IsNullOrEmpty(urlParameters) ? QueryUrl : $"{QueryUrl}/?{urlParameters}";

			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUriString);

			request.Content = new StringContent(requestText, Encoding.UTF8, "application/json");

			// The measured time covers only SendAsync, not serialization or the reading of the
			// body below.
			Stopwatch sw = Stopwatch.StartNew();

			HttpResponseMessage response = await SendRequestToLastSessionAsync(request);

			sw.Stop();

			string content = await response.Content.ReadAsStringAsync();

			switch (response.StatusCode)
			{
				case HttpStatusCode.OK:
					// A 200 can still carry GraphQL errors. The first error's message becomes the
					// exception, after the request and response are written to the log.
					ResponseGQ resp = JsonConvert.DeserializeObject<ResponseGQ>(content);

					string errorMessage = resp?.Errors?.FirstOrDefault()?.Message;

					if (!string.IsNullOrEmpty(errorMessage))
					{
						WriteBadRequest(requestText, content);

						throw new Exception(errorMessage);
					}

					return new QueryExecutionResponse(response.StatusCode, content, sw.ElapsedMilliseconds);
				case HttpStatusCode.Forbidden:

					var resp0 = JsonConvert.DeserializeObject<BaseResponse>(content);

					// Up to three rounds run, each with a login and then the query. An exception
					// from either step starts the next round. Example: the first login fails and
					// the second succeeds, so the result of the second query is returned. After
					// three failures the last exception is thrown.
					if (reloginOnForbidden && (resp0.Code.ContainsIgnoreCase("NO_SESSION") || resp0.Code.ContainsIgnoreCase("UNAUTHORIZED_ACCESS")))
					{
						int attempts = 0;

						Exception lastEx = null;

						while (attempts < 3)
						{
							attempts++;

							try
							{
								// Each successful login adds another client, so the query that
								// follows goes through the new session.
								await LoginAsync(_lastUser, new NetworkCredential(string.Empty, _lastPass).Password);

								// A query refused again after the new login is not answered by another login.
								return await ExecuteInternalAsync(qc, urlParameters, false);
							}
							catch (Exception eex)
							{
								lastEx = eex;
							}
						}

						throw lastEx ?? new Exception("Ошибка переподключения после таймаута сессии.");
					}
					else
					{
						// Any other 403 code, or a 403 while re-login is disabled, is reported as
						// UnauthorizedAccessException.
						throw new UnauthorizedAccessException(resp0.Message);
					}

				case HttpStatusCode.InternalServerError:

					var resp2 = JsonConvert.DeserializeObject<BaseResponse>(content);

					// Falls back to title when the body has no Message; this exception type is
					// what ExecuteAsync retries.
					throw new InternalServerErrorException(resp2.Message ?? resp2.title);

				case HttpStatusCode.BadRequest:

					WriteBadRequest(requestText, content);

					if (string.IsNullOrEmpty(content))
					{
						throw new Exception($"{response.StatusCode}");
					}
					else
					{
						throw new Exception($"{response.StatusCode}: {content}");
					}

				case HttpStatusCode.ServiceUnavailable:

					throw new Exception($"Сервер БД СЭД недоступен: {response.StatusCode}");

				default:
					throw new Exception($"Обработка {response.StatusCode} не реализована");
			}
		}

		/// <summary>
		/// Appends a timestamped request/response pair to LOGS\BadRequests.txt, relative to the
		/// current working directory, and creates the folder if it is missing.
		/// </summary>
		internal static void WriteBadRequest(string rawQuery, string rawResponse)
		{
			if (!Directory.Exists("LOGS")) Directory.CreateDirectory("LOGS");

			string sb = $"{DateTime.Now}:" + Environment.NewLine +
						"ЗАПРОС:" + Environment.NewLine +
						$"{rawQuery}" + Environment.NewLine + Environment.NewLine +
						"ОТВЕТ:" + Environment.NewLine +
						$"{rawResponse}" + Environment.NewLine;

			File.AppendAllText(@"LOGS\BadRequests.txt", sb + "---------------------------------------------------------------------\r\n");
		}

		/// <summary> Получение файла из СЭД </summary>
		/// <param name="targetFolder">Папка для записи</param>
		/// <param name="blobHandle">Ссылка на файл в базе СЭД</param>
		/// <param name="fileName">Имя файла</param>
		internal static async Task<string> GetFileAsync(string targetFolder, dynamic blobHandle, dynamic fileName, bool addGuidFolder)
		{
			// A GUID subfolder gives each download its own folder, so two files with the same name
			// do not overwrite each other.
			string dir = addGuidFolder
				? Path.Combine(targetFolder, Guid.NewGuid().ToString())
				: targetFolder;

			Directory.CreateDirectory(dir);

			string fileNameValue = ((string)Convert.ToString(fileName)).GetSafeFileName();
			string fullPath = Path.Combine(dir, fileNameValue);

			// An existing file is removed before the request, so a failed download leaves no file
			// at this path.
			if (File.Exists(fullPath))
			{
				File.Delete(fullPath);
			}

			string requestUri = $"{QueryUrl}/download?handle={blobHandle}";

			// ResponseHeadersRead lets the body be streamed in chunks below instead of being
			// buffered whole first.
			HttpResponseMessage response = await LastSession.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead);

			if (response.StatusCode == HttpStatusCode.OK)
			{
				int bufLen = 16*1024;

				byte[] buffer = new byte[bufLen];

				// Only StreamContent is written; a 200 with any other content type throws.
				switch (response.Content)
				{
					case StreamContent resultStreamExn:

						StreamContent c0 = new StreamContent(await resultStreamExn.ReadAsStreamAsync(), bufLen);

						Stream r = await c0.ReadAsStreamAsync();

						using (FileStream cs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
						{
							int readedByteCount;

							// Copies 16 KB chunks until Read returns 0 at the end of the stream.
							while ((readedByteCount = r.Read(buffer, 0, buffer.Length)) > 0)
							{
								cs.Write(buffer, 0, readedByteCount);
							}
						}

						break;
					default: throw new Exception("Ответ на скачивание положительный, но содержимого нет.");
				}
			}
			else
			{
				string content = await response.Content.ReadAsStringAsync();

				throw new Exception($"{response.StatusCode}:{content}");
			}

			return fullPath;
		}

		/// <summary> Получение EP-файла из СЭД </summary>
		/// <param name="targetFolder">Папка для записи</param>
		/// <param name="blobHandle">Ссылка на файл в базе СЭД</param>
		/// <param name="serverFilename">Имя сохраняемого файла</param>
		internal static async Task<string> GetFileEPAsync(string targetFolder,
			dynamic blobHandle, string serverFilename)
		{
			// Unlike GetFileAsync, this neither creates the folder nor deletes an old file;
			// FileMode.Create overwrites an existing file.
			string result = Path.Combine(targetFolder, serverFilename.GetSafeFileName());

			string requestUri = $"{QueryUrl}/download?handle={blobHandle}";

			HttpResponseMessage response =
				await LastSession.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead);

			if (response.StatusCode == HttpStatusCode.OK)
			{
				int bufLen = 16*1024;

				byte[] buffer = new byte[bufLen];

				switch (response.Content)
				{
					case StreamContent resultStreamExn:
						StreamContent c0 = new StreamContent(await resultStreamExn.ReadAsStreamAsync(), bufLen);

						Stream r = await c0.ReadAsStreamAsync();

						using (FileStream cs = new FileStream(result, FileMode.Create, FileAccess.Write,
							FileShare.None))
						{
							int readedByteCount;

							while ((readedByteCount = r.Read(buffer, 0, buffer.Length)) > 0)
							{
								cs.Write(buffer, 0, readedByteCount);
							}
						}

						break;
					default:
						throw new Exception("Ответ на скачивание положительный, но содержимого нет.");
				}
			}
			else
			{
				string content = await response.Content.ReadAsStringAsync();

				throw new Exception($"{response.StatusCode}:{content}");
			}


			return result;
		}

		internal static async Task<GrafEds> GetEdsByBlobAsync(dynamic blobHandle)
		{
			string requestUri = $"{QueryUrl}/download?handle={blobHandle}";

			HttpResponseMessage response = await LastSession.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead);

			string contentString = await response.Content.ReadAsStringAsync();

			if (response.StatusCode == HttpStatusCode.OK)
			{
				int bufLen = 16*1024;

				switch (response.Content)
				{
					case StreamContent resultStreamExn:

						StreamContent c0 = new StreamContent(await resultStreamExn.ReadAsStreamAsync(), bufLen);

						Stream r = await c0.ReadAsStreamAsync();

						MemoryStream memoryStream = new MemoryStream();

						await r.CopyToAsync(memoryStream);

						byte[] content = memoryStream.ToArray();

						string allRawText = Encoding.UTF8.GetString(content);

						// strgSign is null when no signature is found. The error box is shown in
						// that case, but a GrafEds is still returned with the raw text.
						string strgSign = GetSignAsBase64FromGraf(content);

						bool IsSignedCms = strgSign != null && CheckArrayIsSignedCms(Convert.FromBase64String(strgSign));

						if (!IsSignedCms)
						{
							EdExtensions.EdMessageBox.ShowError("Foo", "Ошибка");
						}

						return new GrafEds(allRawText, strgSign);
					default:
						break;
				}
			}
			else
			{
				throw new Exception($"{response.StatusCode}: {contentString}");
			}

			return null;
		}

		/// <summary>
		/// Peels up to 100 layers. In each pass the bytes are first tried as CMS; if that fails
		/// they are read as UTF-8, stripped of PKCS#7 headers and line breaks, and decoded from
		/// Base64. Example: Base64 of Base64 of a DER signature fails twice in pass one and
		/// succeeds in pass two. That pass returns the inner Base64 text, or null when nothing
		/// decodes.
		/// </summary>
		private static string GetSignAsBase64FromGraf(byte[] source)
		{
			string resultStrg = null;

			int i = 0;

			byte[] fullTextBase64 = source;

			while (i < 100)
			{
				i++;

				if (CheckArrayIsSignedCms(fullTextBase64))
				{
					resultStrg = Convert.ToBase64String(fullTextBase64);

					break;
				}

				string text = Encoding.UTF8.GetString(fullTextBase64);

				string base64 = text.RemovePkcs7Headers().RemoveReturns().Trim();

				if (base64.IsBase64String())
				{
					byte[] decoded = Convert.FromBase64String(base64);

					if (CheckArrayIsSignedCms(decoded))
					{
						resultStrg = base64;

						break;
					}

					// Another layer of Base64 is taken off on the next pass.
					fullTextBase64 = decoded;
				}
				else
				{
					// Neither a signature nor Base64 text: there is no signature to find.
					break;
				}
			}

			return resultStrg;
		}

		/// <summary>
		/// ContentInfo keeps the bytes as its Content, so this decodes arr itself. Any decode
		/// exception means "not a signed CMS".
		/// </summary>
		private static bool CheckArrayIsSignedCms(byte[] arr)
		{
			try
			{
				ContentInfo ci = new ContentInfo(arr);

				SignedCms sCms = new SignedCms();

				sCms.Decode(ci.Content);

				return true;
			}
			catch
			{
			}

			return false;
		}

	}

	/// <summary>
	/// Property names are serialized exactly as written, which gives the server's lowercase keys.
	/// </summary>
	public sealed class LoginRequest
	{
		internal LoginRequest(string user, string pass)
		{
			this.user = user;
			password = pass;
			// Блок элементов запроса к серверной части
			items = new Dictionary<string, string> { { "app", "ed_pack" } };
		}

		public string user { get; }

		public string password { get; }

		public Dictionary<string, string> items { get; }
	}

	/// <summary>
	/// Shape of error bodies: Code is checked on 403, and Message or title becomes the exception
	/// text.
	/// </summary>
	public class BaseResponse
	{
		public string Code { get; set; }

		public string Message { get; set; }

		public string title { get; set; }

		public string status { get; set; }

		public string traceid { get; set; }
	}

	public sealed class LoginResponse : BaseResponse
	{
		public bool NeedRedirect { get; set; }

		public string Url { get; set; }
	}

	/// <summary>
	/// Immutable holder of a file's description, extension and path, all set by the constructor.
	/// </summary>
	public sealed class FileViewModel
	{
		public FileViewModel(string descript, string extension, string pathToFile)
		{
			Descript = descript;
			Extension = extension;
			PathToFile = pathToFile;
		}

		public string Descript { get; }

		public string Extension { get; }

		public string PathToFile { get; }
	}
}
