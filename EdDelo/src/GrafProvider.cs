/*
 * Connects to the document-management server through CoreHost and serves the IDeloProvider calls
 * by sending GraphQL query strings and reading the JSON replies. LoginAsync must run first: it
 * sets up and authenticates CoreHost, then fills the cache of user, cards and document groups
 * through UpdateCacheAsync. Most reads go through QueryAsync and walk the returned "data" object
 * by field name. Record cards are assembled from several queries plus file lists that come from
 * EdFileStorage rather than GraphQL. SQL queries are refused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using EdExtensions;
using EdStorage;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace EdDelo {
    public sealed partial class GrafProvider : BaseProvider, IDeloProvider {

        public GrafProvider ( ) {
            // Owner links the stored-procedure helper back to this provider.
            StoredProcedures = new GrafStoredProcedures { Owner = this };
            AuthKind = AuthKindEnum.UTP;
        }

        #region IDeloProvider: вход и кэш

        /// <summary>
        /// CoreHost is initialised with the server before logging in, and DB_SERVER is stored only
        /// after the login await succeeds. If the login throws, the server name and cache are left
        /// as they were.
        /// </summary>
        public async Task LoginAsync ( string server, string user, string password ) {
            CoreHost.Init ( server );
            await CoreHost.LoginAsync ( user, password );
            DB_SERVER = server;
            await UpdateCacheAsync ( );
        }

        /// <summary>
        ///     На сервер СЭД входят по адресу сервера, логину и паролю; useIni и owner не нужны
        /// </summary>
        public Task LoginAsync ( string useIni, string server, string owner, string user, string password )
            => LoginAsync ( server, user, password );

        /// <summary>
        ///     Пользователь, его картотеки (с правами из строки функций) и группы документов для регистрации
        /// </summary>
        public async Task UpdateCacheAsync ( ) {
            // One request returns the current user together with up to 1000 of the user's card
            // links. Each link carries the card, its function string and the homeCard flag.
            JObject response = await QueryAsync ( "{getCurrentUserCl{isnLclassif,surnamePatron,userCardsPg(first:1000){items{homeCard,funclist,card{isnNode,due,classifName}}}}}" );
            var user = response [ "data" ] [ "getCurrentUserCl" ];
            ActiveUser = new DeloUser ( user.Value<int> ( "isnLclassif" ), user.Value<string> ( "surnamePatron" ) );

            var cards = new List<CardModel> ( );
            var mainCards = new HashSet<int> ( );
            foreach ( var item in user [ "userCardsPg" ] [ "items" ] ) {
                var card = new CardModel {
                    Isn = item [ "card" ].Value<int> ( "isnNode" ),
                    DCode = item [ "card" ].Value<string> ( "due" ),
                    Name = item [ "card" ].Value<string> ( "classifName" ),
                    Permissions = ParseFuncList ( item.Value<string> ( "funclist" ) )
                };
                cards.Add ( card );
                // homeCard is read as nullable, so a missing or null flag simply leaves the card
                // out of the main set; only the value 1 marks it.
                if ( item.Value<int?> ( "homeCard" ) == 1 )
                    mainCards.Add ( card.Isn );
            }
            AvailableCards = cards;

            // Only node groups (isNode = 1) are requested. Missing numeric fields fall back to 0,
            // and a missing template falls back to an empty string.
            JObject groups = await QueryAsync ( "{docgroupClsPg(first:100000,filter:{isNode:{equal:{value:1}}}){items{isnNode,classifName,rcType,shablon,eDocument,weight,deleted}}}" );
            var docGroups = groups [ "data" ] [ "docgroupClsPg" ] [ "items" ].Select ( x => new EdDocGroupModel {
                Isn = x.Value<int> ( "isnNode" ),
                Name = x.Value<string> ( "classifName" ),
                RcKind = ( RcType ) ( x.Value<int?> ( "rcType" ) ?? 0 ),
                Pattern = x.Value<string> ( "shablon" ) ?? string.Empty,
                EDocument = x.Value<int?> ( "eDocument" ) ?? 0,
                Weight = x.Value<int?> ( "weight" ) ?? 0,
                Hidden = x.Value<int?> ( "deleted" ) == 1
            } ).ToList ( );
            // Only cards whose parsed permissions include RegisterOwn qualify for registration.
            // Every resulting model shares the same docGroups list instance.
            CardsForRegistration = cards.Where ( x => x.Permissions.Contains ( CardPermission.RegisterOwn ) )
                .Select ( x => new CardFullModel { Card = x, IsMain = mainCards.Contains ( x.Isn ), DocGroups = docGroups } ).ToList ( );
        }

        #endregion

        #region IDeloProvider: запросы GraphQL

        /// <summary>
        /// Returns the whole reply as a JObject. Callers index "data" themselves.
        /// </summary>
        private static async Task<JObject> QueryAsync ( string query ) {
            QueryExecutionResponse response = await CoreHost.ExecuteAsync ( new QueryContainer ( query ) );
            return JsonConvert.DeserializeObject<JObject> ( response.Content );
        }

        /// <summary>
        ///     Первое значение ответа (в глубину: первое поле объекта, первый элемент списка); пустой ответ - default(T)
        /// </summary>
        public override async Task<T> ExecuteScalarAsync<T> ( string query ) {
            // The walk always takes the first property or element. For
            // {"data":{"x":{"items":[{"value":"1"}]}}} it goes data, x, items, the first item,
            // then value, and ends on "1". With an empty items array, First is null, the loop
            // stops, and null is handed to ConvertScalar.
            JToken token = ( await QueryAsync ( query ) ) [ "data" ];
            while ( token is JObject || token is JArray )
                token = token is JObject obj ? obj.Properties ( ).FirstOrDefault ( )?.Value : token.First;
            return ConvertScalar<T> ( ( token as JValue )?.Value );
        }

        /// <summary>
        ///     Весь ответ GraphQL (data, errors) как динамический объект: объекты JSON - ExpandoObject,
        ///     списки - List&lt;object&gt;, значения - string, long, double, bool, DateTime
        /// </summary>
        public override async Task<dynamic> ExecuteDynamicAsync ( string query ) {
            QueryExecutionResponse response = await CoreHost.ExecuteAsync ( new QueryContainer ( query ) );
            return JsonConvert.DeserializeObject<ExpandoObject> ( response.Content, new ExpandoObjectConverter ( ) );
        }

        /// <summary>
        /// getSource picks the "source" member of data instead of data itself.
        /// </summary>
        public async Task<object> GetObjectByQueryGrafAsync ( string query, bool getSource ) {
            dynamic response = await ExecuteDynamicAsync ( query );
            return getSource ? response.data.source : response.data;
        }

        /// <summary>
        /// The exception is thrown directly at call time, not stored in a returned Task, because
        /// the method is not async.
        /// </summary>
        public Task<DataTable> ExecuteSelectQueryAsync ( string query, CommandBehavior behavior )
            => throw new NotSupportedException ( "SQL-запросы к базе данных СЭД через сервер СЭД не выполняются." );

        #endregion

        #region IDeloProvider: РК и справочники

        /// <summary>
        /// Shared field list, so every department query yields the same shape for ToDepartment.
        /// </summary>
        private const string _depFields = "isnNode,due,classifName,isNode,weight";

        public async Task<Department_CL> GetDepartmentByDueAsync ( string due ) {
            // The due value is passed through ToGrafLiteral before being spliced into the query
            // text.
            JObject response = await QueryAsync ( "{getDepartment(due:" + GrafStoredProcedures.ToGrafLiteral ( due ) + "){" + _depFields + "}}" );
            var item = response [ "data" ]? [ "getDepartment" ];
            // Both a missing field and a JSON null produce null. The dynamic cast makes the
            // ToDepartment overload be chosen at run time from the token's actual type.
            return item == null || item.Type == JTokenType.Null ? null : ToDepartment ( ( dynamic ) item );
        }

        public override async Task<Department_CL[]> GetDepartmentChildsAsync ( int isn ) {
            // Children are matched by parent isn (isnHighNode), limited to one page of 100000
            // items.
            JObject response = await QueryAsync ( "{departmentsPg(first:100000,filter:{isnHighNode:{equal:{value:" + isn + "}}}){items{" + _depFields + "}}}" );
            return response [ "data" ] [ "departmentsPg" ] [ "items" ].Select ( x => ( Department_CL ) ToDepartment ( ( dynamic ) x ) ).ToArray ( );
        }

        internal override async Task<Department_CL[]> FindDepartmentsAsync ( string filter ) {
            // The server returns all non-deleted departments, and the text filter is applied on
            // the client to each Name with ContainsIgnoreCase.
            JObject response = await QueryAsync ( "{departmentsPg(first:100000,filter:{deleted:{equal:{value:0}}}){items{" + _depFields + "}}}" );
            return response [ "data" ] [ "departmentsPg" ] [ "items" ].Select ( x => ( Department_CL ) ToDepartment ( ( dynamic ) x ) )
                .Where ( x => x.Name.ContainsIgnoreCase ( filter ) ).ToArray ( );
        }

        /// <summary>
        ///     Обязательность реквизита "Кому" задается значением по умолчанию группы документов
        /// </summary>
        public async Task<bool> IsnDocGroupRequiredWhomAsync ( int docGroupIsn ) {
            // Filters default values by group and the PERSONS_REQUIRED id. Only a first value
            // equal to the string "1" gives true, so no matching row gives false.
            string cmd = "{docDefaultValuesPg(first:2000,filter:{and:[{isnDocgroup:{equal:{value:" + docGroupIsn + "}}}{defaultId:{equal:{value:\"PERSONS_REQUIRED\"}}}]}){items{value}}}";
            return await ExecuteScalarAsync<string> ( cmd ) == "1";
        }

        /// <summary>
        ///     1 - в группе документов установлена пересылка РК по реквизиту "Кому"
        /// </summary>
        public async Task<int> GetRightForwardRecord ( int docGroupIsn )
            => await IsForwardGroupSelectedForDocGroupAsync ( docGroupIsn ) ? 1 : 0;

        /// <summary>
        ///     РК: номер, дата, гриф, рубрики, значения дополнительных реквизитов группы документов и файлы
        /// </summary>
        public async Task<EdRcOut> GetEdRcOutAsync ( int rcIsn ) {
            // The first query gets the card's own fields and the names of the additional-property
            // fields configured for its document group.
            JObject response = await QueryAsync ( "{getDocRc(isnDoc:" + rcIsn + "){isnDoc,freeNum,docDate,securityCl{grifName,note},refRubrics{rubricCl{rubricCode}},docgroupCl{arDocgroups{arDescript{gqlApiName}}}}}" );
            var rc = response [ "data" ]? [ "getDocRc" ];
            // Returns null when the card is missing or comes back as JSON null.
            if ( rc == null || rc.Type == JTokenType.Null )
                return null;

            // A missing date becomes DateTime.MinValue. Security is filled only when securityCl is
            // a JSON object.
            var result = new EdRcOut {
                Isn = rc.Value<int> ( "isnDoc" ),
                RegNum = rc.Value<string> ( "freeNum" ),
                DocDate = rc.Value<DateTime?> ( "docDate" ) ?? DateTime.MinValue,
                Security = rc [ "securityCl" ]?.Type == JTokenType.Object ? new EdSecurity ( rc [ "securityCl" ].Value<string> ( "grifName" ), rc [ "securityCl" ].Value<string> ( "note" ) ) : null
            };
            foreach ( var rubric in rc [ "refRubrics" ] ?? new JArray ( ) )
                result.Rubrics.Add ( new EdRubric ( rubric [ "rubricCl" ]?.Value<string> ( "rubricCode" ) ) );

            // Each API name gets its first letter lowercased before being used as a GraphQL field,
            // for example "RegPlace" becomes "regPlace". Empty names are dropped and duplicates
            // are removed after conversion.
            var apiNames = ( rc [ "docgroupCl" ]? [ "arDocgroups" ] ?? new JArray ( ) )
                .Select ( x => x [ "arDescript" ]?.Value<string> ( "gqlApiName" ) )
                .Where ( x => !string.IsNullOrEmpty ( x ) )
                .Select ( x => char.ToLower ( x [ 0 ] ) + x.Substring ( 1 ) ).Distinct ( ).ToList ( );
            // The second query is sent only when the group defines at least one additional
            // property.
            if ( apiNames.Count > 0 ) {
                JObject values = await QueryAsync ( "{getDocRc(isnDoc:" + rcIsn + "){arRcValue{" + string.Join ( " ", apiNames ) + "}}}" );
                var ar = values [ "data" ] [ "getDocRc" ] [ "arRcValue" ];
                foreach ( var name in apiNames )
                    result.AddProps.Add ( new EdAddProp ( name, ar? [ name ]?.Type == JTokenType.Null ? null : ( string ) ar? [ name ] ) );
            }

            // Files are listed with signatures loaded, and each one is wrapped with this provider
            // and the card isn.
            foreach ( var file in await GetFileListAsync ( rcIsn, true ) )
                result.Files.Add ( new EdFile ( this, rcIsn, file ) );
            return result;
        }

        /// <summary>
        ///     У сервера СЭД нет объекта API СЭД
        /// </summary>
        public object GetEapiHead ( ) => null;

        #endregion
        /// <summary>
        /// A new EdFileStorage is created per call. Its parameters are read and then InitAsync is
        /// awaited before the extra-info lookup, which receives those parameters.
        /// </summary>
        public async Task<RcFileInfo[]> GetFileListAsync ( int rcIsn, bool fillSigContent ) {
            var storageProvider = new EdFileStorage ( );
            var deloParameters = storageProvider.GetDeloParameters;
            await storageProvider.InitAsync ( );

            var extraInfo = await storageProvider.GetRecordExtraInfoAsync ( rcIsn, deloParameters );

            //  если документ подписан 
            if ( fillSigContent ) {
                // Signatures are loaded one file at a time, and each result is written back into
                // the same RcFileInfo returned to the caller.
                foreach ( var info in extraInfo.Files )
                    info.SignatureContent = await storageProvider.LoadFileSignatureAsync ( info.FileIsn );
            }

            return extraInfo.Files;
        }

        /// <summary>
        ///     Возвращает Имя целевого файла (путь + имя) для sonBase
        /// </summary>
        public async Task<string> UnloadFileAsync ( int rcIsn, int fileIsn, string targetFolder, bool addGuidFolder = true ) {
            var storageProvider = new EdFileStorage ( );
            var deloParameters = storageProvider.GetDeloParameters;
            await storageProvider.InitAsync ( );
            var fileInfo = await storageProvider.GetWorkingDocumentInfoAsync ( rcIsn, fileIsn, deloParameters );

            // The working file is unloaded first, and its name is what the method returns.
            var fileName = await storageProvider.UnloadFileAsync ( fileInfo, targetFolder, deloParameters, addGuidFolder );
            if ( fileInfo.DocumentIsArchived ) {
                //  долговременный файл пока нигде не правится - нет смысла перезаписывать его каждый раз. А если его нет - выгружаем.
                var alternativeFileIsn = -fileIsn;
                if ( !storageProvider.IsFileValid ( targetFolder, alternativeFileIsn ) )
                    await UnloadFileAsync ( rcIsn, alternativeFileIsn, targetFolder, addGuidFolder: false );
            }
            return fileName;
        }

    }
}
