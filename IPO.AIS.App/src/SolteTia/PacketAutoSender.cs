/*
 * Runs a background loop that takes queued WEB_REQUEST rows and sends the matching package to a
 * remote web service, using AisSender for most packages and a hand-built multipart SOAP request
 * for electronic documents. Each successful step queues the next request for the same PSO: PSO,
 * then VO, then one EO send per delivery plan item, then the transfer-completed package.
 * Registration and status requests stand alone. The cancellation token source, the lazily created
 * AisSender and the cached external system id are static state shared by Start, Stop, the loop and
 * every send method. Start must run before anything is sent, and Stop only requests cancellation.
 */
using EdDelo;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using SolteTia.Loggers;
using SolteTia.Reports;
using SolteTia.WebService.IntegraService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolteTia
{
    /// <summary>
    /// Because the class is static, every field and event below is process-wide, so two loops
    /// started by repeated Start calls would share them.
    /// </summary>
    public static class PacketAutoSender
    {
        /// <summary>
        /// Каждый пакет должен включать в себя не более чем определенной значение параметра Package_Size объектов аттестации
        /// </summary>
        static int _docPacketSize { get; set; } = 100;

        /// <summary>
        /// Pause after each loop pass that finished without an exception: 1000 ms is one second
        /// between passes, and so at least one second between the steps of a PSO's chain.
        /// </summary>
        private static int _sleepMillseconds = 1000;
        /// <summary>
        /// Start replaces this source only after it has been cancelled, so a Start after Stop runs
        /// a new loop with a fresh token while any old loop keeps its cancelled one.
        /// </summary>
        private static CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Raised after each request handled in ProcessSendingAsync, including requests skipped
        /// because they have no package type, and once per pass while sending is not allowed for
        /// the user.
        /// </summary>
        public static event EventHandler OnCompleteCycleIteration;
        /// <summary>
        /// Raised by UpdatePsoSentProgress with the PSO id after the new progress values have been
        /// saved.
        /// </summary>
        internal static event EventHandler<OnPsoSentProgressChangedEventArgs> OnPsoSentProgressChanged;
        /// <summary>
        /// Raised by Stop with Deactivated and by IsVaisAllowed on every pass with the user's
        /// current state read from the database.
        /// </summary>
        internal static event EventHandler<OnSenderStateChangedEventArgs> OnSenderStateChanged;

        /// <summary>
        /// Событие успешной регистрации организации в АИС ведомственный архив
        /// Необходимо для загрузки всех ПСО в АИС
        /// </summary>
        public static event EventHandler AfterSuccessRegistration;

        #region Внутренние поля и свойства
        /// <summary>
        /// Result of one EO send. Only IsSent true with an empty ErrorText counts as success for
        /// the caller. SentPackageId is filled whenever RequestProcessor recorded the package,
        /// which also happens when the HTTP call failed.
        /// </summary>
        internal sealed class SendP3Result
        {
            public bool IsSent { get; set; }
            public int? SentPackageId { get; set; }
            public string ErrorText { get; set; }
        }

        /// <summary>
        /// External system id read from SedIdFromAis of the first SEDINAIS_ITEMS row.
        /// ApplyExternalSysId loads it only while it is empty, and registration sets it, so once it
        /// holds a value it is never reloaded during the process.
        /// </summary>
        private static string _externalSysId;
        private static AisSender _aisSender;
        private static string aisIndex;
        /// <summary>
        /// 30000 ms is 30 seconds: the wait after a loop pass throws and the wait before the loop
        /// exits once cancellation is seen.
        /// </summary>
        private const int _restartMs = 30000;
        /// <summary>
        /// Creates the sender on first use, but only when both a web service URL and a registration
        /// row exist; any error is swallowed and the getter returns null, so a send attempted
        /// before setup fails when the null sender is called. Start may also fill the field
        /// directly, without the registration check.
        /// </summary>
        private static AisSender AisSender
        {
            get
            {
                if (_aisSender == null)
                {
                    try
                    {
                        using (IPOContextA db = new IPOContextA())
                        {
                            SEDINAIS_ITEM sEDINAIS_ITEM = db.SEDINAIS_ITEMS.FirstOrDefault();
                            string url = db.AIS_ITEMS.FirstOrDefault()?.URL_WebService;
                            if (!string.IsNullOrEmpty(url) && sEDINAIS_ITEM != null)
                                _aisSender = new AisSender(url);
                        }
                    }
                    catch { }
                }
                return _aisSender;
            }
        }
        #endregion

        /// <summary>
        /// Set true by Start just before launching the loop and false by the loop when it sees
        /// cancellation; nothing here reads it.
        /// </summary>
        public static bool IsWorking
        {
            get;
            set;
        }

        public static void Start()
        {
            // Without a connection string nothing is started and no message is shown.
            if (String.IsNullOrEmpty(AppVariables.ActualConnStr))
                return;

            // The sender is built here only for a logged-in user whose VAIS flag is set and only
            // when none exists yet; otherwise the getter builds it lazily later.
            if (_aisSender == null &&
                DatabaseLogic.CurrentUser != null &&
                DatabaseLogic.CurrentUser.VAIS)
            {
                using (IPOContextA db = new IPOContextA())
                {
                    string url = db.AIS_ITEMS.FirstOrDefault()?.URL_WebService;

                    // A missing URL aborts Start completely, so the loop is not launched.
                    if (string.IsNullOrEmpty(url))
                    {
                        DialogFactory.ShowWarning("Не задан URL для взаимодействия в АИС Ведомственный Архив. Внесите данные в настройки и перезапустите приложение.", "Поток отправки");
                        return;
                    }

                    SEDINAIS_ITEM sEDINAIS_ITEM = db.SEDINAIS_ITEMS.FirstOrDefault();

                    // A missing registration only warns and does not return, because the
                    // registration package itself needs the sender created below.
                    if (sEDINAIS_ITEM == null)
                    {
                        DialogFactory.ShowWarning("Необходимо пройти регистрацию в АИС Ведомственный Архив.", "Предупреждение");
                    }

                    // If the sender constructor throws, the root message is shown and Start
                    // returns without launching the loop.
                    try
                    {
                        _aisSender = new AisSender(url);
                    }
                    catch (Exception ex)
                    {
                        string error = ex.GetRootMessage();
                        string msg = "Ошибка при инициализации подсистемы передачи/приёма пакетов.\r\n\r\nПричина:\r\n" + error + ".";
                        DialogFactory.ShowError(msg);
                        return;
                    }
                }
            }

            // Without a current user the loop never starts. When settings exist and IPO_Base
            // equals IPO_Login ignoring case, Start returns silently; otherwise the user is told
            // what to do.
            if (DatabaseLogic.CurrentUser == null)
            {
                if (IniSettingsHelper.IniSettings != null)
                {
                    if (!IniSettingsHelper.IniSettings.IPO_Base.EqualsIgnoreCase(IniSettingsHelper.IniSettings.IPO_Login))
                    {
                        DialogFactory.ShowInfo("Для работы потока отправки необходимо активировать, сохранить пользователя и перезапустить модуль.", "Информация");
                    }
                }
                else
                {
                    DialogFactory.ShowInfo("Настройки не заданы. Поток отправки не будет запущен.", "Информация");
                }
            }
            else
            {
                // IsWorking is set before the task is queued. Start does not check it, so each
                // call launches another loop on the same token.
                IsWorking = true;
                if (_tokenSource.IsCancellationRequested)
                    _tokenSource = new CancellationTokenSource();
                // Task.Run puts the loop on a thread-pool thread and Start returns at once; the
                // loop's exceptions are handled inside it and never reach Start.
                Task.Run(() => DoWorkAsync(_tokenSource.Token));
            }
        }

        public static void Stop()
        {
            // Deactivated is reported at once, although the loop stops only after its current
            // pass, its one-second pause and a further 30-second wait.
            OnSenderStateChanged?.Invoke(null, new OnSenderStateChangedEventArgs(SenderStateKind.Deactivated));
            if (DatabaseLogic.CurrentUser != null)
                LoggerBase<SenderLogger>.Instance.Write($"Начало остановки потока отправки [{DatabaseLogic.CurrentUser.Login}].", nameof(Stop));

            // Only requests cancellation. Sends already in progress are not interrupted, because
            // the token is passed to no send method.
            _tokenSource.Cancel();
        }


        /// <summary>
        /// Main loop. The token is checked only after a pass that ended normally: a pass that
        /// throws waits 30 s and continues past the check, so cancellation takes effect only after
        /// the next clean pass. Thread.Sleep blocks the pool thread for the whole wait.
        /// </summary>
        private static async Task DoWorkAsync(CancellationToken token)
        {
            // CurrentUser is dereferenced without a check; Start launches the loop only when it is
            // not null.
            LoggerBase<SenderLogger>.Instance.Write($"Запущен поток отправки [{DatabaseLogic.CurrentUser.Login}] [VAIS: {DatabaseLogic.CurrentUser.VAIS}].", nameof(DoWorkAsync));

            while (true)
            {
                try
                {
                    // The VAIS flag is re-read from the database on every pass, so switching it
                    // off for the user pauses sending without stopping the loop.
                    if (IsVaisAllowed())
                        await ProcessSendingAsync();
                    else
                        OnCompleteCycleIteration?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    // Every exception from a pass is logged and shown to the user, then the loop
                    // waits 30 s and starts the next pass without the one-second pause.
                    LoggerBase<SenderLogger>.Instance.Write($"Поток отправки: {ex.GetRootMessage()}.", nameof(DoWorkAsync));
                    DialogFactory.ShowUnhandledException(ex);
                    Thread.Sleep(_restartMs);

                    continue;
                }

                Thread.Sleep(_sleepMillseconds);
                // Cancellation is noticed only here, after the pause; the extra 30-second wait
                // runs before the loop exits.
                if (token.IsCancellationRequested)
                {
                    IsWorking = false;
                    Thread.Sleep(_restartMs);
                    break;
                }
            }

            // CurrentUser is read again here and is not checked for null.
            LoggerBase<SenderLogger>.Instance.Write($"Остановлен поток отправки [{DatabaseLogic.CurrentUser.Login}].", nameof(DoWorkAsync));
        }

        /// <summary>
        /// Claims every New request at once, turning it InWork, then handles them in id-array
        /// order. Requests queued during this pass stay New until the next pass, so a PSO's chain
        /// advances by at most one step per pass.
        /// </summary>
        private static async Task ProcessSendingAsync()
        {
            int[] wrIdsToSend = GetRequestsToSendIds();
            // An empty array, whether nothing is queued or the claim failed, raises no
            // OnCompleteCycleIteration.
            if (wrIdsToSend.Length == 0) 
                return;

            for (int r = 0; r < wrIdsToSend.Length; r++)
            {
                int wrId = wrIdsToSend[r];
                // Null when the request row is gone, when a paused request for the same PSO XML
                // exists (see GetNextPackageType), or when reading it failed.
                PackageType? packageTypeToSend = GetNextPackageType(wrId);
                if (!packageTypeToSend.HasValue)
                {
                    OnCompleteCycleIteration?.Invoke(null, EventArgs.Empty);
                    continue;
                }

                // регистрация не зависит от external_sys_id
                if (packageTypeToSend.Value == PackageType.SendRegistration)
                {
                    // If registration throws, the exception leaves this method before
                    // DeleteWebRequest, so the request stays InWork, which the claim query never
                    // picks again.
                    ProcessNextPackage_0_Reg(wrId);
                    continue;
                }

                // остальные пакеты зависят от external_sys_id
                bool applied = ApplyExternalSysId();
                // Without an external id the request goes back to New so a later pass retries it;
                // none of the sends below run in this case.
                if (!applied)
                {
                    using (IPOContextA db = new IPOContextA())
                    {
                        WEB_REQUEST wr = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == wrId);
                        if (wr != null && wr.Status == RequestStatus.InWork)
                        {
                            wr.Status = RequestStatus.New;
                            db.SaveChanges();
                        }
                    }
                }
                // Each branch runs only once an external id is available, since every package
                // below carries it.
                if (applied)
                {
                    switch (packageTypeToSend.Value)
                    {
                        // ПСО
                        case PackageType.SendPSO_VO:
                            // On failure the PSO handler marks the request Error and it stays in
                            // the table; on success it is deleted after the VO request is queued.
                            ProcessNextPackage_1_PSO(wrId);
                            break;
                        // ВО
                        case PackageType.SendInnerInventory:
                            // A VO failure that throws resets the request to New before
                            // rethrowing, so the loop's 30-second wait applies and the VO step is
                            // retried on a later pass.
                            try
                            {
                                ProcessNextPackage_2_VO(wrId);
                            }
                            catch (Exception ex)
                            {
                                using (IPOContextA db = new IPOContextA())
                                {
                                    WEB_REQUEST wr = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == wrId);
                                    if (wr != null)
                                    {
                                        wr.Status = RequestStatus.New;
                                        db.SaveChanges();
                                    }
                                }
                                // Rethrowing ends this pass: the remaining claimed requests stay
                                // InWork and are not reset here.
                                throw ex;
                            }
                            break;
                        // Дел
                        case PackageType.SendELECTRONIC_OBJECT_AUTO:
                            // One call sends at most one delivery plan item. If the request is
                            // still InWork afterwards, meaning it was neither marked Error nor
                            // deleted, it is reset to New so the next pass sends the next item.
                            // This is how one EO request drives every document of a PSO.
                            await ProcessNextPackage_3_EOAsync(wrId);
                            using (IPOContextA db = new IPOContextA())
                            {
                                WEB_REQUEST wr = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == wrId);
                                if (wr != null)
                                {
                                    if (wr.Status == RequestStatus.InWork)
                                    {
                                        wr.Status = RequestStatus.New;
                                        db.SaveChanges();
                                    }
                                }
                            }
                            break;
                        // Передача завершена
                        case PackageType.SendPSO_InventoryTransferCompleted:
                            // Transfer-completed requests are deleted after the attempt whether it
                            // succeeded or not.
                            ProcessNextPackage_4_PTC(wrId);
                            break;
                        // Запрос статуса
                        case PackageType.SendPSO_STS:
                            // Status requests are one-shot: the handler deletes the request even
                            // when the query failed.
                            await ProcessNextPackage_5_STSAsync(wrId);
                            break;
                    }
                }
                OnCompleteCycleIteration?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Следующий пакет для отправки в АИС (ПСО, ВО, Дел, Передача)
        /// </summary>
        /// <returns>Следующий тип пакета для отправки</returns>
        private static PackageType? GetNextPackageType(int webRequestId)
        {
            // Returns the request's package type unless another request for the same IDXmlPSO sits
            // in Pause. In that case the paused request's PSO gets status ERROR_Process_131, the
            // paused request is removed, this request takes its place in Pause and null is
            // returned. Example: request 10 (InWork) and request 11 (Pause) share IDXmlPSO 7, so
            // request 11 is deleted and request 10 becomes Pause. The claim query only takes New,
            // so it then waits.
            PackageType? packageType = null;

            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    WEB_REQUEST webRequestToSend = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == webRequestId);
                    if (webRequestToSend == null)
                    {
                        return null;
                    }
                    else
                    {

                        packageType = webRequestToSend.PackageType;
                    }

                    // The lookup does not exclude the request itself, but a claimed request is
                    // InWork, so it cannot match the Pause filter.
                    WEB_REQUEST webRequestToPause = db.WEB_REQUESTS.FirstOrDefault(x => x.IDXmlPSO == webRequestToSend.IDXmlPSO && x.Status == RequestStatus.Pause);
                    if (webRequestToPause != null)
                    {
                        // The PSO is used without a null check; if it is missing, the exception is
                        // logged below.
                        PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == webRequestToPause.PsoId);
                        pso.SetStatus(PsoStatusKind.ERROR_Process_131);
                        db.WEB_REQUESTS.Remove(webRequestToPause);
                        webRequestToSend.Status = RequestStatus.Pause;
                        packageType = null;
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the method returns whatever was assigned before the
                // failure, which may still be the request's package type.
                LoggerBase<SenderLogger>.Instance.Write(ex, nameof(GetNextPackageType));
            }

            return packageType;
        }

        /// <summary>
        /// A missing row is ignored. Database errors are logged and rethrown to the caller, and
        /// through it to the loop.
        /// </summary>
        private static void DeleteWebRequest(int webRequestId)
        {
            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    WEB_REQUEST webRequest = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == webRequestId);
                    if (webRequest != null)
                    {
                        db.WEB_REQUESTS.Remove(webRequest);
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerBase<SenderLogger>.Instance.Write(ex, nameof(DeleteWebRequest));
                throw ex;
            }
        }

        /// <summary>
        /// Uses the caller's context, so the progress write joins the caller's unit of work,
        /// including the EO transaction. A positive total resets the counter to 0 and sets the
        /// total; zero or a negative total adds one step. Example: a PSO with 5 documents gets
        /// total 5+3=8; PSO, VO, five EO sends and the transfer-completed step each add one, ending
        /// at 8 of 8.
        /// </summary>
        private static void UpdatePsoSentProgress(IPOContext db, int psoId, int total)
        {
            // The PSO is used without a null check, so an unknown id throws.
            PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId);

            if (total > 0)
            {
                pso.SentProgressValue = 0;
                pso.SentProgressTotal = total;
            }
            else
            {
                pso.SentProgressValue = pso.SentProgressValue + 1;
            }

            db.SaveChanges();
            OnPsoSentProgressChanged?.Invoke(null, new OnPsoSentProgressChangedEventArgs(psoId));
        }

        /// <summary>
        /// The request is deleted even when Send_P0 returned early because fields were missing, so
        /// that case is not retried.
        /// </summary>
        private static void ProcessNextPackage_0_Reg(int webRequestId)
        {
            Send_P0_RegistrationOrganization();
            DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Runs the PSO step. Success requires a true result and no error text; it then queues a
        /// New VO request for the same PSO and PSO XML and deletes this request. Failure marks the
        /// request Error and removes paused siblings, so the chain stops here. The error text is
        /// appended to the PSO note in both cases, and on success it is null.
        /// </summary>
        private static void ProcessNextPackage_1_PSO(int webRequestId)
        {
            bool isSent = false;

            using (IPOContextA db = new IPOContextA())
            {
                WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);
                // Total steps are the document count plus 3, one each for the PSO, VO and
                // transfer-completed packages.
                int total = GetPacketsCount(wrToSend.PsoId) + 3;
                int psoId = wrToSend.PsoId;
                // Progress starts at 0 of total before the send, so the user sees the PSO as
                // started even if the send fails.
                UpdatePsoSentProgress(db, wrToSend.PsoId, total);

                if (Send_P1_AcceptanceInventory(wrToSend.PsoId, out string errors) && string.IsNullOrEmpty(errors))
                {
                    UpdatePsoSentProgress(db, wrToSend.PsoId, 0);

                    var wrVo = new WEB_REQUEST()
                    {
                        IDXmlPSO = wrToSend.IDXmlPSO,
                        PsoId = wrToSend.PsoId,
                        Status = RequestStatus.New,
                        PackageType = PackageType.SendInnerInventory
                    };

                    db.WEB_REQUESTS.Add(wrVo);
                    db.SaveChanges();
                    isSent = true;
                }
                else
                {
                    ProcessFailedRequest(db, webRequestId);
                }

                // The PSO is re-read through this context to append the note after the send;
                // Send_P1 saved its own changes through its own context.
                PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId);
                pso.AppendNote(errors);
                db.SaveChanges();
            }

            // Deletion waits until this context is disposed and runs in a separate context.
            if (isSent)
                DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Runs the VO step. On success it queues the EO request and writes the delivery plan that
        /// the EO step works through: one DELIVERY_PLAN_ITEM per document of each delo's
        /// non-deleted inner inventory, with SentPackage null meaning the item is not yet sent.
        /// </summary>
        private static void ProcessNextPackage_2_VO(int webRequestId)
        {
            bool isSent = false;

            using (IPOContextA db = new IPOContextA())
            {
                WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);

                if (Send_P2_InnerInventory(wrToSend.PsoId, out string errors) && string.IsNullOrEmpty(errors))
                {
                    UpdatePsoSentProgress(db, wrToSend.PsoId, 0);

                    var wrEo = new WEB_REQUEST()
                    {
                        IDXmlPSO = wrToSend.IDXmlPSO,
                        PsoId = wrToSend.PsoId,
                        Status = RequestStatus.New,
                        PackageType = PackageType.SendELECTRONIC_OBJECT_AUTO
                    };

                    db.WEB_REQUESTS.Add(wrEo);
                    db.SaveChanges();

                    // NumberInPSO runs across the whole PSO in delo IndexInInventory order, then
                    // NumberInKeeping order. Example: delo A with two documents and delo B with
                    // one give plan numbers 1, 2 and 3. EO sends follow this order.
                    int numInPso = 1;
                    PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == wrToSend.PsoId);
                    List<DELO_LIST_ITEM> delos = db.DELO_LIST_ITEMS.Where(x => x.Pso != null && x.Pso.Id == pso.Id).OrderBy(x => x.IndexInInventory).ToList();

                    foreach (DELO_LIST_ITEM delo in delos)
                    {
                        INNINV_XML_ITEM innInvXml = delo.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);
                        // Delos without a non-deleted inner inventory or without documents add no
                        // plan items. GetPacketsCount walks the same data, so the plan size
                        // matches the progress total.
                        List<DOC_XML_ITEM> docXmls = innInvXml?.DocXmls?.OrderBy(x => x.NumberInKeeping).ToList();

                        if (docXmls != null)
                        {
                            foreach (DOC_XML_ITEM docXml in docXmls)
                            {
                                var planItem = new DELIVERY_PLAN_ITEM
                                {
                                    DocXml = docXml,
                                    NumberInKeeping = docXml.NumberInKeeping,
                                    NumberInPSO = numInPso,
                                    SentPackage = null,
                                    PacketIdPSO = pso.RequestId?.ToString().ToUpper(),
                                    PsoId = pso.Id,
                                    DeloId = delo.Id,
                                    VolumeFileDocument = docXml.VolumeFileDocument
                                };

                                db.DELIVERY_PLAN_ITEMS.Add(planItem);
                                // Each plan item is saved on its own, so a failure part-way leaves
                                // earlier items in the table while the request is reset to New by
                                // the caller.
                                db.SaveChanges();
                                numInPso++;
                            }
                        }
                    }

                    db.SaveChanges();
                    isSent = true;
                }
                else
                {
                    // A false result or any error text marks the request Error and removes the
                    // paused requests for the same PSO XML; the request is kept.
                    ProcessFailedRequest(db, webRequestId);
                }
            }

            if (isSent)
                DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Sends the lowest-numbered unsent plan item inside a database transaction. When no unsent
        /// item remains, it deletes the sent plan items, queues the transfer-completed request and,
        /// after commit, deletes this request. Exceptions roll back and are only logged, so the
        /// request stays InWork and the caller resets it to New for a retry.
        /// </summary>
        private static async Task ProcessNextPackage_3_EOAsync(int webRequestId)
        {
            bool needRemoveWR = false;

            using (IPOContextA db = new IPOContextA())
            {
                using (var tr = db.Database.BeginTransaction())
                {
                    try
                    {
                        WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);
                        // Unsent means SentPackage is null. The ordering by NumberInPSO keeps the
                        // order written by the VO step.
                        DELIVERY_PLAN_ITEM planItem = db.DELIVERY_PLAN_ITEMS
                            .Where(x => x.PsoId == wrToSend.PsoId && x.SentPackage == null)
                            .OrderBy(x => x.NumberInPSO)
                            .FirstOrDefault();

                        if (planItem != null)
                        {
                            SendP3Result sentP3Res = await Send_P3_ElectronicObject_AutoAsync(planItem.PsoId, planItem.DeloId, planItem.DocXml.Id, planItem.NumberInPSO);
                            // Success links the plan item to the recorded sent package. If no
                            // package id came back, the item keeps SentPackage null and is picked
                            // again on the next pass.
                            if (sentP3Res.IsSent && string.IsNullOrEmpty(sentP3Res.ErrorText))
                            {
                                UpdatePsoSentProgress(db, wrToSend.PsoId, 0);
                                if (sentP3Res.SentPackageId.HasValue)
                                    planItem.SentPackage = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == sentP3Res.SentPackageId);
                            }
                            else
                            {
                                // A failed document sets the PSO to ERROR_Process_120 and marks
                                // the request Error, so the caller does not reset it and the
                                // remaining items stay unsent.
                                PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == wrToSend.PsoId);
                                pso.AppendNote(sentP3Res.ErrorText);
                                pso.SetStatus(PsoStatusKind.ERROR_Process_120);
                                ProcessFailedRequest(db, wrToSend.Id);
                            }

                            db.SaveChanges();
                        }
                        else
                        {
                            // Only items with a linked package are removed. Here that is every
                            // item for the PSO, because none was left unsent.
                            var dtsToDelete = db.DELIVERY_PLAN_ITEMS.Where(x => x.PsoId == wrToSend.PsoId && x.SentPackage != null);
                            db.DELIVERY_PLAN_ITEMS.RemoveRange(dtsToDelete);

                            var wrPtc = new WEB_REQUEST()
                            {
                                IDXmlPSO = wrToSend.IDXmlPSO,
                                PsoId = wrToSend.PsoId,
                                Status = RequestStatus.New,
                                PackageType = PackageType.SendPSO_InventoryTransferCompleted
                            };

                            db.WEB_REQUESTS.Add(wrPtc);
                            db.SaveChanges();
                            needRemoveWR = true;
                        }

                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        LoggerBase<SenderLogger>.Instance.Write(ex, nameof(ProcessNextPackage_3_EOAsync));
                    }
                }
            }

            if (needRemoveWR)
                DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Sends the transfer-completed package. Send_P4 reports problems through denyMsg and
        /// returns true even after an exception, so the empty-message check decides success.
        /// Success sets TransferCompleted_Process_160 and adds the last progress step; failure
        /// marks the request Error and the PSO ERROR_Process_120.
        /// </summary>
        private static void ProcessNextPackage_4_PTC(int webRequestId)
        {
            using (IPOContextA db = new IPOContextA())
            {
                WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);

                if (Send_P4_InventoryTransferCompleted(wrToSend.PsoId, out string denyMsg) && string.IsNullOrEmpty(denyMsg))
                {
                    PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == wrToSend.PsoId);
                    pso.SetStatus(PsoStatusKind.TransferCompleted_Process_160);
                    UpdatePsoSentProgress(db, wrToSend.PsoId, 0);
                }
                else
                {
                    ProcessFailedRequest(db, webRequestId);
                    PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == wrToSend.PsoId);
                    pso.SetStatus(PsoStatusKind.ERROR_Process_120);
                }

                db.SaveChanges();
            }

            // The request is deleted after both outcomes; on failure its Error status is saved
            // first and then the row is removed.
            DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Sends a status query and, when the PSO turns out to be accepted, adds its size to the
        /// global counters. Any exception is logged, and the request is deleted regardless, so a
        /// failed query is not retried unless a new request is queued.
        /// </summary>
        private static async Task ProcessNextPackage_5_STSAsync(int webRequestId)
        {
            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);
                    int psoId = wrToSend.PsoId;
                    bool processSize = await Send_P5_StatusInventoryAsync(db, psoId);
                    if (processSize)
                        ProcessSize(psoId);
                }
            }
            catch (Exception ex)
            {
                LoggerBase<SenderLogger>.Instance.Write(ex, nameof(ProcessNextPackage_5_STSAsync));
            }

            DeleteWebRequest(webRequestId);
        }


        /// <summary>
        /// Получение ID новых WEB-запросов на отправку с переводом их в работу
        /// </summary>
        /// <returns>Массив ID WEB-запросов на отправку</returns>
        private static int[] GetRequestsToSendIds()
        {
            // Starts empty, so a failure before the query finishes returns no ids.
            int[] requestsIDs = new int[0];

            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    // Every New request is claimed in one save by moving it to InWork, so a
                    // request is handled by only the loop that claimed it, and none is taken
                    // twice.
                    var wrs = db.WEB_REQUESTS.Where(x => x.Status == RequestStatus.New).ToList();
                    requestsIDs = wrs.Select(x => x.Id).ToArray();
                    wrs.ForEach(x => x.Status = RequestStatus.InWork);
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // If the save fails, the ids collected before it are still returned although their
                // rows remain New in the database.
                LoggerBase<SenderLogger>.Instance.Write(ex, nameof(GetRequestsToSendIds));
            }

            return requestsIDs;
        }

        /// <summary>
        /// Sending is allowed only for a logged-in user who is not the database owner and whose
        /// stored VAIS flag is true. The flag is read from the database, not from the cached user.
        /// A missing user row returns false without raising the state event; errors are logged and
        /// give false.
        /// </summary>
        private static bool IsVaisAllowed()
        {
            try
            {
                if (DatabaseLogic.CurrentUser != null && !DatabaseLogic.CurrentUserIsDbOwner)
                {
                    using (IPOContextA db = new IPOContextA())
                    {
                        int id = DatabaseLogic.CurrentUser.Id;
                        var liveVaisState = db.IPO_USERS.Where(u => u.Id == id).Select(u => u.VAIS).ToArray();

                        if (liveVaisState.Length == 0)
                            return false;

                        // The event fires on every pass, active or not, so listeners get the
                        // current state about once a second.
                        var state = (liveVaisState[0] == true) ? SenderStateKind.Active : SenderStateKind.Deactivated;
                        OnSenderStateChanged?.Invoke(null, new OnSenderStateChangedEventArgs(state));
                        return liveVaisState[0];
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerBase<SenderLogger>.Instance.Write(ex, nameof(IsVaisAllowed));
            }

            return false;
        }

        /// <summary>
        /// Returns true when an external id is known. It reads the first registration row only
        /// while the cache is empty, so a database change to that value after a successful read is
        /// not picked up.
        /// </summary>
        private static bool ApplyExternalSysId()
        {
            if (string.IsNullOrEmpty(_externalSysId))
            {
                using (IPOContextA db = new IPOContextA())
                {
                    _externalSysId = db.SEDINAIS_ITEMS.FirstOrDefault()?.SedIdFromAis;
                }
            }

            return !string.IsNullOrEmpty(_externalSysId);
        }

        /// <summary>
        /// Регистрация организации
        /// </summary>
        public static void Send_P0_RegistrationOrganization()
        {
            string orgId = string.Empty;
            string orgName = string.Empty;
            string unp = string.Empty;
            string unpf = string.Empty;

            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    SEDINAIS_ITEM sedExtSys = db.SEDINAIS_ITEMS.FirstOrDefault();
                    if (sedExtSys != null)
                        orgId = sedExtSys.SedIdFromIpo;
                    else
                        orgId = "00000000-0000-0000-0000-000000000000";

                    // First throws when the licence table is empty; the exception is logged and
                    // rethrown before anything is sent.
                    LICENSE_ITEM org = db.LICENCE_ITEMS.First();
                    if (org != null)
                    {
                        orgName = org.OrgName;
                        unp = org.UNP;
                        unpf = org.UNPF;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerBase<SenderLogger>.Instance.Write(ex, nameof(Send_P0_RegistrationOrganization));
                throw ex;
            }


            try
            {
                if (string.IsNullOrEmpty(orgId) ||
                    string.IsNullOrEmpty(orgName) ||
                    string.IsNullOrEmpty(unp) ||
                    string.IsNullOrEmpty(unpf))
                {
                    DialogFactory.ShowInfo("Не заполнены поля для пакета.", "Отправка пакета регистрации");
                    return;
                }

                // Uses the lazy AisSender getter, which returns null while no registration row
                // exists unless Start already built the sender.
                packageRegSystemResponse rspReg = AisSender.Send_RegistrationOrganization(orgId,
                    orgName, unp, unpf, out string dt, out string rid);

                // Only the first information item decides the outcome; a null response or an empty
                // list ends the method without a message.
                informationItem m = rspReg?.ListInformation?.FirstOrDefault();
                if (m != null)
                {
                    // "000" is the code treated as success throughout this class; any other code
                    // here ends the method silently.
                    if (m.errorcode == "000")
                    {
                        using (IPOContextA db = new IPOContextA())
                        {
                            SEDINAIS_ITEM sed;
                            sed = db.SEDINAIS_ITEMS.FirstOrDefault();
                            // A new row is written only when none exists. When a row is already
                            // present, nothing is stored but the success event is still raised.
                            if (sed == null)
                            {
                                sed = new SEDINAIS_ITEM();
                                db.SEDINAIS_ITEMS.Add(sed);

                                DatabaseLogic.FundNumberFromAis = m.fundNumber.ToString(); // получать после регистрации архива

                                sed.FundNumber = m.fundNumber.ToString();
                                sed.SedIdFromIpo = orgId;
                                sed.SedIdFromAis = m.idSystem;
                                // Guid.Parse throws unless rid and the response package id are
                                // GUID strings; such an exception is logged and rethrown. The
                                // timestamps, in contrast, are set only when they parse.
                                sed.RegRequestId = Guid.Parse(rid);

                                if (DateTime.TryParse(dt, out DateTime parsedTs))
                                    sed.RegRequestTs = parsedTs;
                                sed.RegResponseId = Guid.Parse(rspReg.idpackage);

                                if (DateTime.TryParse(rspReg.dateoftransmission, out DateTime parsedTs2))
                                    sed.RegResponseTs = parsedTs2;
                                db.SaveChanges();
                                // Filling the cache here lets the next passes send packages
                                // without reading the row again.
                                _externalSysId = sed.SedIdFromAis;
                            }
                        }

                        AfterSuccessRegistration?.Invoke(null, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerBase<SenderLogger>.Instance.Write(ex, nameof(Send_P0_RegistrationOrganization));
                throw ex;
            }
        }

        /// <summary>
        /// Пакет "Приемка описей"
        /// </summary>
        /// <param name="psoId"></param>
        public static bool Send_P1_AcceptanceInventory(int psoId, out string outErrors)
        {
            bool result = false;
            outErrors = null;
            Guid reqIds = Guid.Empty;

            using (IPOContextA db = new IPOContextA())
            {
                PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);
                LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P1_AcceptanceInventory));

                // ActualXml and its file chain are dereferenced without checks; a missing link
                // throws, and no catch exists in this method, so the exception reaches the loop.
                byte[] iflc = pso.ActualXml.IpoFile.FileContent.Content;
                IPO_FILE_EDS eds = pso.ActualXml.IpoFile.Edses.FirstOrDefault();
                // Only the first signature of the PSO file is sent.
                if (eds == null)
                {
                    outErrors = $"ПСО должна быть подписана.";
                    return false;
                }

                List<DELO_LIST_ITEM> delos = db.DELO_LIST_ITEMS.Where(x => x.Pso != null && x.Pso.Id == pso.Id).ToList();

                foreach (DELO_LIST_ITEM delo in delos)
                {
                    INNINV_XML_ITEM innInvXml = delo.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);
                    if (innInvXml == null)
                    {
                        outErrors = $"Актуальная опись дела '{delo.NumberIndex}' не найдена.";
                        return false;
                    }

                    if (innInvXml.GeneratedIpoFile.FileType == IpoFileTypeKind.InnerInventory &&
                        !innInvXml.GeneratedIpoFile.Edses.Any())
                    {
                        outErrors = $"У описи дела '{delo.NumberIndex}' отсутствует ЭЦП.";
                        return false;
                    }
                }

                // The in-process status is saved only by the final SaveChanges, together with the
                // response results.
                pso.SetStatus(PsoStatusKind.InProcess_110);

                // The sent elements are saved through their own contexts before the call, so they
                // exist even if the service call throws.
                List<int> allIds = AddSendElement_1_PsoXml(pso);

                saveInventoryResponse rsp = AisSender.Send_AcceptanceInventory(_externalSysId,
                                        iflc, eds.EdsContent, eds.EdsDate, eds.SignerFIO, eds.SignerPosition,
                                        pso?.Id, pso.ActualXml?.Id, allIds, out Guid reqId);

                if (rsp != null)
                {
                    // This early result is overwritten by the final decision below.
                    if (rsp.ListInformation.All(x => x.errorcode == "000"))
                        result = true;

                    foreach (informationItem i in rsp.ListInformation)
                    {
                        if (i.errorcode == "000")
                        {
                            // The inventory index is taken from the success item whose extIndex
                            // equals the PSO's NumberIndex as text; the VO, transfer-completed and
                            // status steps need it.
                            if (i.extIndex == pso.NumberIndex.ToString() && !string.IsNullOrEmpty(i.invIndex))
                            {
                                aisIndex = i.invIndex;
                                pso.AIS_invIndex = i.invIndex;
                                pso.ActualXml.AIS_invIndex = i.invIndex;
                            }

                            if (!string.IsNullOrEmpty(i.akIndex))
                            {
                                // Delos are matched to response items by NumberIndex ignoring
                                // case. Items with no matching delo are ignored.
                                DELO_LIST_ITEM delo = delos.FirstOrDefault(x => x.NumberIndex.Equals(i.extIndex, StringComparison.OrdinalIgnoreCase));
                                if (delo != null)
                                {
                                    delo.AIS_akIndex = i.akIndex;
                                    delo.DeloXml.AIS_akIndex = i.akIndex;
                                    delo.SetStatus(DeloItemStatusKind.SEND_OK_Process_040, true);
                                }
                            }
                        }
                        else
                        {
                            DELO_LIST_ITEM delo = delos.FirstOrDefault(x => x.NumberIndex.Equals(i.extIndex, StringComparison.OrdinalIgnoreCase));
                            if (delo != null)
                            {
                                delo.SetStatus(DeloItemStatusKind.SEND_ERROR_Process_041, true);
                            }
                        }
                    }

                    if (rsp != null)
                    {
                        // A single non-"000" item fails the whole PSO. Example: item texts "a",
                        // empty and "b" give outErrors "a; b". When every item succeeds the PSO is
                        // marked protected.
                        if (rsp.ListInformation.Any(x => x.errorcode != "000"))
                        {
                            pso.SetStatus(PsoStatusKind.ERROR_Process_120);

                            var errors = rsp.ListInformation.Where(x => !string.IsNullOrEmpty(x.errortext)).Select(x => x.errortext);
                            outErrors = string.Join("; ", errors);
                            result = false;
                        }
                        else
                        {
                            pso.IsProtected = true;
                            result = true;
                        }
                    }
                    else
                    {
                        pso.SetStatus(PsoStatusKind.ERROR_Process_120);
                        result = false;
                    }
                }
                else
                {
                    pso.SetStatus(PsoStatusKind.ERROR_Process_120);
                    result = false;
                }

                pso.RequestId = reqId;
                reqIds = reqId;

                db.SaveChanges();
                LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P1_AcceptanceInventory));
            }

            return result;
        }

        /// <summary>
        /// Пакет "Внутренние описи"
        /// </summary>
        /// <param name="psoId"></param>
        public static bool Send_P2_InnerInventory(int psoId, out string outErrors)
        {
            bool result = false;
            outErrors = null;

            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    List<innerInventory> invs = new List<innerInventory>();

                    PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                    if (string.IsNullOrEmpty(pso.AIS_invIndex))
                    {
                        outErrors = "Для данной ВО ещё не был отправлен пакет ПСО.";
                        return false;
                    }

                    LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета ВО для ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P2_InnerInventory));

                    List<DELO_LIST_ITEM> delos = db.DELO_LIST_ITEMS.Where(x => x.Pso != null && x.Pso.Id == pso.Id).ToList();

                    foreach (DELO_LIST_ITEM delo in delos)
                    {
                        // A delo without a non-deleted inner inventory makes the next line throw;
                        // the outer catch turns that into outErrors.
                        INNINV_XML_ITEM innInvXml = delo.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);

                        byte[] eflc = null;
                        DateTime edts = DateTime.Now;
                        string esfio = string.Empty;
                        string espos = string.Empty;

                        // Only an InnerInventory file with at least one signature passes;
                        // otherwise the whole VO send stops with no service call. The first
                        // signature is used.
                        if (innInvXml.GeneratedIpoFile.FileType == IpoFileTypeKind.InnerInventory &&
                            innInvXml.GeneratedIpoFile.Edses.Any())
                        {
                            IPO_FILE_EDS eds = innInvXml.GeneratedIpoFile.Edses.First();

                            eflc = eds.EdsContent;
                            edts = eds.EdsDate;
                            esfio = eds.SignerFIO;
                            espos = eds.SignerPosition;
                        }
                        else
                        {
                            outErrors = "Внутренняя опись не подписана.";
                            return false;
                        }

                        // The file content goes through a uniquely named temp file and is read
                        // back by GetContentFromFile, which returns the same bytes.
                        var fpath = Path.Combine(AppFolders.Folder_TEMP, $"innInvXmlDoc_{Guid.NewGuid()}.xml");
                        File.WriteAllBytes(fpath, innInvXml.GeneratedIpoFile.FileContent.Content);

                        var inv = new innerInventory()
                        {
                            ArchiveKeepingId = Convert.ToInt64(delo.AIS_akIndex),
                            Document = GetContentFromFile(fpath),
                            Signature = eflc,
                            SignatureTime = edts.ToString("yyyy-MM-dd HH:mm:ss"),
                            OrgApprovePerson = new orgApprovePerson
                            {
                                Name = esfio,
                                Position = espos,
                            }
                        };

                        invs.Add(inv);
                    }

                    List<int> allIds = AddSendElement_2_VoXml(pso);

                    innerInventoryResponse rsp =
                        AisSender.Send_InnerInventory(_externalSysId, invs.ToArray(), pso.ActualXml.RequestId.Value, pso?.Id, pso.ActualXml?.Id, allIds);

                    if (rsp != null)
                    {
                        // Fails only when every item has a non-"000" code. Example: codes "000"
                        // and "101" still count as success. All over an empty list is true, so an
                        // empty response list counts as failure.
                        if (rsp.ListInformation.All(x => x.errorcode != "000"))
                        {
                            pso.SetStatus(PsoStatusKind.ERROR_Process_120);

                            var errors = rsp.ListInformation
                                .Where(x => !string.IsNullOrEmpty(x.errortext))
                                .Select(x => x.errortext);

                            outErrors = string.Join("; ", errors);
                            result = false;
                        }
                        else
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        pso.SetStatus(PsoStatusKind.ERROR_Process_120);
                        result = false;
                    }


                    db.SaveChanges();
                    LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет ВО для ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P2_InnerInventory));
                }
            }
            catch (Exception ex)
            {
                // The root message reaches the caller, which appends nothing here but marks the
                // request Error in ProcessNextPackage_2_VO.
                outErrors = ex.GetRootMessage();
                return false;
            }

            return result;
        }

        /// <summary>
        /// Пакет "Электронное дело"
        /// </summary>
        private static async Task<SendP3Result> Send_P3_ElectronicObject_AutoAsync(int psoId, int deloId, int docXmlId, int numInPso)
        {
            var result = new SendP3Result();

            // Part counter shared by every attachment. Each increment gives the next cid, so
            // attachment numbers run 1, 2, 3 and so on, while the main XML part uses 0.
            int partNum = 0;

            List<WEB_SENT_PACKAGE_ELEMENT> sentPacksElems = new List<WEB_SENT_PACKAGE_ELEMENT>();
            using (IPOContextA db = new IPOContextA())
            {
                #region Признаки подписей для отправки
                AIS_ITEM ais = db.AIS_ITEMS.First();
                // Only file signatures whose kind is in this list are sent. An empty setting falls
                // back to the default pair of kind names below.
                string[] sigsKindsToSend = ais.SignsKindsToSendInEoPackageArray;
                if (sigsKindsToSend.Length == 0)
                    sigsKindsToSend = new string[] { "Не определен", "Утверждающая" };
                #endregion

                PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                // Early returns before any file or network work leave nothing written on disk or
                // in the database.
                DOC_XML_ITEM docXmlInDelo = db.DOC_XML_ITEMS.FirstOrDefault(x => x.Id == docXmlId);
                if (docXmlInDelo == null)
                {
                    result.ErrorText = "Не найден XML документ дела.";
                    result.IsSent = false;
                    return result;
                }

                // The delo's akIndex from the PSO step is required, because the package refers to
                // the delo by it.
                string archiveKeepingId = db.DELO_LIST_ITEMS.First(x => x.Id == deloId).AIS_akIndex;
                if (archiveKeepingId == null)
                {
                    result.ErrorText = "Не сформирован пакет 'Документы', не найден ID дела в АИС.";
                    result.IsSent = false;
                    return result;
                }

                DELO_LIST_ITEM deloToSend = db.DELO_LIST_ITEMS.First(x => x.Id == deloId);
                LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета ЭД для ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}. Дело: {deloToSend.NumberIndex} номер в ПСО: {deloToSend.IndexInInventory}", nameof(Send_P3_ElectronicObject_AutoAsync));

                // One new GUID serves as the package id in the XML and as the key used by
                // RequestProcessor and ResponseProcessor to record this exchange.
                var requestId = Guid.NewGuid();
                string requestIdStr = requestId.ToString().ToUpper();
                DateTime transmissionTs = DateTime.Now;
                // Shared suffix for all cids in this package. Example: with partNum 2 the cid is
                // the base URI, then "/2/", then this GUID.
                string cidId = Guid.NewGuid().ToString().ToUpper();
                // Maps each cid to the file whose bytes form that part. Dictionary.Add would throw
                // on a repeated cid, which the rising partNum keeps from happening.
                Dictionary<string, string> mulpiParts = new Dictionary<string, string>();
                string partCid = "";

                StringBuilder esb = new StringBuilder();

                // The envelope is assembled as raw text. Values are inserted as they are, except
                // file names, which SecurityElement.Escape makes XML-safe.
                esb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
                esb.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">");
                esb.Append("<s:Header/>");
                esb.Append("<s:Body xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
                esb.Append("<SavePackageEO xmlns=\"http://nvcm.net/projets/archive\">");
                esb.Append($"<Package dateoftransmission=\"{transmissionTs:yyyy-MM-dd HH:mm:ss}\" entry=\"Пакет документов\" idpackage=\"{requestIdStr}\" type=\"ELECTRONIC_OBJECT\">");
                esb.Append("<PackageBody>");
                // The system name holds quotation marks, so they are escaped as &quot; to keep the
                // attribute value well-formed.
                esb.Append("<System sysid=\"" + _externalSysId + "\" sysname=\"" + "Интеграционное ПО \"Электронное ДЕЛО – АИС Ведомственный архив\"".Replace("\"", "&quot;") + "\" sysversion=\"1.0\" url=\"url\"/>");
                esb.Append("<ElectronicObjectList>");
                esb.Append("<ElectronicObjectDocument>");
                esb.Append("<ArchiveKeepingId>" + archiveKeepingId + "</ArchiveKeepingId>");
                esb.Append("<Document>");

                // создание временного файла с локального файла ПВД в дело  
                partNum++;
                // The temp name starts with the part number and a GUID, so repeated sends of the
                // same file do not collide.
                var filePath = Path.Combine(AppFolders.Folder_TEMP, $"{partNum}_{Guid.NewGuid()}_{docXmlInDelo.GeneratedIpoFile.FullFileName}");
                try
                {
                    File.WriteAllBytes(filePath, docXmlInDelo.GeneratedIpoFile.FileContent.Content);
                }
                catch (Exception ex)
                {
                    LoggerBase<SenderLogger>.Instance.Write("Ошибка при выгрузке файла на диск:\r\n" + ex.GetRootMessage() + "\r\n" + filePath, nameof(Send_P3_ElectronicObject_AutoAsync));
                    // A write failure is logged with the path and rethrown; in the EO step the
                    // caller's transaction rolls back and the request is retried.
                    throw;
                }
                partCid = $"http://tempuri.org/{partNum}/{cidId}";
                esb.Append("<xop:Include xmlns:xop=\"http://www.w3.org/2004/08/xop/include\" href=\"cid:" + partCid + "\"/>");
                mulpiParts.Add(partCid, filePath);

                esb.Append("</Document>");
                esb.Append("<DocumentHash>" + docXmlInDelo.GeneratedIpoFile.Hash + "</DocumentHash>");

                // One document per package, so its element number is always 1. The element is
                // saved only just before the HTTP call.
                var sentPackElem = new WEB_SENT_PACKAGE_ELEMENT
                {
                    NumberInPackage = 1,
                    XmlPSO = pso.ActualXml,
                    XmlDelo = db.DELO_LIST_ITEMS.FirstOrDefault(x => x.Id == deloId)?.DeloXml,
                    XmlInnInv = db.DELO_LIST_ITEMS.FirstOrDefault(x => x.Id == deloId)?.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted),
                    XmlDoc = docXmlInDelo,
                };
                sentPacksElems.Add(sentPackElem);

                esb.Append("<Files>");

                EdRcOut rc;
                try
                {
                    // Failure to fetch the registration card stops this send with an error text
                    // before any file is unloaded.
                    rc = await ApiQueriesCustom.GetRcSafeAsync(docXmlInDelo.SedIsn);
                }
                catch (Exception ex)
                {
                    result.ErrorText = "Не отправлен пакет 'Документы': " + ex.GetRootMessage();
                    result.IsSent = false;
                    return result;
                }
                RcFileInfo[] rcFiles = await DeloProviderHolder.CurrentProvider.GetFileListAsync(docXmlInDelo.SedIsn, true);

                LoggerBase<SenderLogger>.Instance.Write($"Отправляется документ - дело: {deloToSend.NumberIndex}; порядковый номер в ВО: {docXmlInDelo.NumberInKeeping}; isn: {docXmlInDelo.SedIsn}; заголовок '{docXmlInDelo.Title}'", nameof(Send_P3_ElectronicObject_AutoAsync));
                // Files go out in DocumentHashNumber order. File-kind entries are matched to card
                // files by Isn; ED-kind entries are matched to signatures of the card's files.
                foreach (DOC_FILE docFile in docXmlInDelo.DocFiles.OrderBy(x => x.DocumentHashNumber))
                {
                    var fileFound = false;

                    if (docFile.FileKind == DocFileKind.File)
                    {
                        foreach (RcFileInfo rcFile in rcFiles)
                        {
                            if (rcFile.Isn == docFile.SedIsn)
                            {
                                fileFound = true;

                                // A fresh directory per file means the first file listed there is
                                // the one just unloaded.
                                var unloadPath = Path.Combine(AppFolders.Folder_RCFILES, Guid.NewGuid().ToString());
                                Directory.CreateDirectory(unloadPath);

                                int i = 0;
                                string unloadedFile;
                                // Retries until the unloaded file appears: up to 20 unload
                                // attempts, each followed by a one-second sleep when the directory
                                // is still empty. After the 20th empty listing, about 20 seconds
                                // in, the send fails with "file not found".
                                while (true)
                                {
                                    // A file whose content is unavailable stops the whole package,
                                    // with the card's number and date in the error.
                                    if (rcFile.IsContentUnavailable)
                                    {
                                        LoggerBase<SenderLogger>.Instance.Write($"Нет доступа к файлу {rcFile.DescriptFull} из РК №{rc.RegNum} от {rc.DocDate}", nameof(Send_P3_ElectronicObject_AutoAsync));
                                        result.ErrorText = $"Нет доступа к файлу {rcFile.DescriptFull} из РК №{rc.RegNum} от {rc.DocDate}";
                                        result.IsSent = false;
                                        return result;
                                    }

                                    await DeloProviderHolder.CurrentProvider.UnloadFileAsync(docXmlInDelo.SedIsn, rcFile.Isn, unloadPath, false);

                                    var unloadedFiles = Directory.GetFiles(unloadPath);
                                    if (unloadedFiles.Length == 0)
                                    {
                                        Thread.Sleep(1000);
                                        i++;
                                        if (i < 20) continue;

                                        LoggerBase<SenderLogger>.Instance.Write($"Файл не найден '{rcFile.DescriptFull}'", nameof(Send_P3_ElectronicObject_AutoAsync));
                                        result.ErrorText = $"Файл не найден '{rcFile.DescriptFull}'";
                                        result.IsSent = false;
                                        return result;
                                    }

                                    unloadedFile = unloadedFiles[0];
                                    break;
                                }

                                #region формировать часть пакета документов
                                esb.Append("<File>");
                                esb.Append("<FileName>" + SecurityElement.Escape(docFile.Name) + "</FileName>");
                                esb.Append($"<Volume>{docFile.Volume}</Volume>");
                                esb.Append("<Hash>" + docFile.HashCode + "</Hash>");
                                esb.Append($"<DocumentHashNumber>{docFile.DocumentHashNumber}</DocumentHashNumber>");
                                esb.Append($"<CreateTs>{docFile.CreateTs:yyyy-MM-dd HH:mm:ss}</CreateTs>");

                                // проверка хэша файла Белт
                                var fileHash = EdCryptoW.BeltCalculator.CalcBeltOfFile(unloadedFile);
                                if (fileHash != docFile.HashCode)
                                {
                                    result.ErrorText = $"Хеш файла '{docFile.Name}' из РК № {rc.RegNum} от {rc.DocDate} не соответствует выгруженному из СЭД.";
                                    LoggerBase<TraceLogger>.Instance.Write($"Файл '{docFile.Name}' (isn: {docFile.SedIsn}) из РК № {rc.RegNum} от {rc.DocDate}\r\n" +
                                                                             $"хеш предыдущий: '{docFile.HashCode}'\r\nхеш обновленый: '{fileHash}'", nameof(Send_P3_ElectronicObject_AutoAsync));
                                    result.IsSent = false;
                                    return result;
                                }

                                esb.Append("<Source>");
                                partNum++;
                                partCid = $"http://tempuri.org/{partNum}/{cidId}";
                                esb.Append("<xop:Include xmlns:xop=\"http://www.w3.org/2004/08/xop/include\" href=\"cid:" + partCid + "\"/>");
                                mulpiParts.Add(partCid, unloadedFile);
                                esb.Append("</Source>");

                                #region сертификаты для файла дела
                                // Writes a DigitalSignatures element whenever the list exists,
                                // even if no signature matches and it stays empty.
                                if (docFile.Edses != null)
                                {
                                    esb.Append("<DigitalSignatures>");
                                    // A stored signature is sent only when its kind is in the
                                    // allowed list, the card holds a signature with the same Isn
                                    // and the same kind name, and its content does not pass
                                    // IsSigContainsPkcs7Data.
                                    var edsesToSend = docFile.Edses.Where(x => sigsKindsToSend.Any(y => y.Equals(x.SignKind, StringComparison.OrdinalIgnoreCase)));
                                    foreach (DOC_FILE_EDS edsToSend in edsesToSend)
                                    {
                                        foreach (RkFileSign eds in rcFile.Sigs)
                                        {
                                            if (eds.Isn == edsToSend.FileEdsIsn)
                                            {
                                                if (!eds.SignKindName.EqualsIgnoreCase(edsToSend.SignKind))
                                                    continue;

                                                byte[] bytes = Convert.FromBase64String(eds.Content);
                                                if (SignUtils.IsSigContainsPkcs7Data(bytes))
                                                    continue;

                                                esb.Append("<DigitalSignature>");
                                                esb.Append("<Signature>");
                                                esb.Append(eds.Content);
                                                esb.Append("</Signature>");

                                                // The signature time comes from the signature
                                                // itself; failing that, from the card's sign date;
                                                // failing both, from the document's creation time.
                                                SignInfoNew sigInfo = SignUtils.GetSignInfoBySigFile(bytes);
                                                if (sigInfo.SignTime.HasValue)
                                                    esb.Append($"<SignatureTs>{sigInfo.SignTime.Value:yyyy-MM-dd HH:mm:ss}</SignatureTs>");
                                                else if (eds.SignDate.HasValue)
                                                    esb.Append($"<SignatureTs>{eds.SignDate.Value:yyyy-MM-dd HH:mm:ss}</SignatureTs>");
                                                else
                                                    esb.Append($"<SignatureTs>{docXmlInDelo.CreateTs:yyyy-MM-dd HH:mm:ss}</SignatureTs>");

                                                esb.Append("</DigitalSignature>");
                                            }
                                        }
                                    }
                                    esb.Append("</DigitalSignatures>");
                                }
                                #endregion

                                esb.Append("</File>");
                                #endregion
                            }
                        }

                        // Every File-kind entry must be found among the card's files, otherwise
                        // the package is not sent.
                        if (!fileFound)
                        {
                            result.ErrorText = $"Дело {deloToSend.NumberIndex}, Файл '{docFile.Name}' (isn {docFile.SedIsn}) " + 
                                               $"не найден в РК № {rc.RegNum} от {rc.DocDate.ToShortDateString()} (isn {rc.Isn}).";
                            result.IsSent = false;
                            return result;
                        }
                    }


                    // For ED-kind entries the signature content is written to a .sig file that
                    // becomes the attachment. If no card signature matches the entry's Isn, no
                    // File element is added and no error is raised.
                    if (docFile.FileKind == DocFileKind.ED)
                    {
                        foreach (EdFile edFile in rc.Files)
                        {
                            foreach (EdEds foundFileEds in edFile.EDSes)
                            {
                                if (docFile.SedIsn == foundFileEds.Isn)
                                {
                                    string edsFilePath = Path.Combine(AppFolders.Folder_RCFILES, Guid.NewGuid().ToString().ToUpper() + ".sig");

                                    string fileEdsContent = await DeloProviderHolder.CurrentProvider.GetEdsContentAsync(rc.Isn, edFile.Isn, foundFileEds.Isn);
                                    File.WriteAllText(edsFilePath, fileEdsContent);

                                    // The .sig file is processed by this check before hashing, so
                                    // the hash compared below is taken from the file as it stands
                                    // afterwards.
                                    SignUtils.CheckSigContentAndConvertToBase64(edsFilePath, true);

                                    #region формировать часть пакета документов
                                    esb.Append("<File>");
                                    esb.Append("<FileName>" + SecurityElement.Escape(docFile.Name) + "</FileName>");
                                    esb.Append($"<Volume>{docFile.Volume}</Volume>");
                                    esb.Append("<Hash>" + docFile.HashCode + "</Hash>");
                                    esb.Append($"<DocumentHashNumber>{docFile.DocumentHashNumber}</DocumentHashNumber>");
                                    esb.Append($"<CreateTs>{docFile.CreateTs:yyyy-MM-dd HH:mm:ss}</CreateTs>");

                                    // проверка хэша файла Белт
                                    var fileHash = EdCryptoW.BeltCalculator.CalcBeltOfFile(edsFilePath);
                                    // Same rule as for ordinary files: a hash mismatch stops the
                                    // package.
                                    if (fileHash != docFile.HashCode)
                                    {
                                        result.ErrorText = $"Хеш файла '{docFile.Name}' из РК № {rc.RegNum} от {rc.DocDate} не соответствует выгруженному из СЭД.";
                                        LoggerBase<TraceLogger>.Instance.Write($"Файл '{docFile.Name}' (isn: {docFile.SedIsn}) из РК № {rc.RegNum} от {rc.DocDate}\r\n" +
                                                                                 $"хеш предыдущий: '{docFile.HashCode}'\r\nхеш обновленый: '{fileHash}'", nameof(Send_P3_ElectronicObject_AutoAsync));
                                        result.IsSent = false;
                                        return result;
                                    }

                                    esb.Append("<Source>");
                                    partNum++;
                                    partCid = $"http://tempuri.org/{partNum}/{cidId}";
                                    esb.Append("<xop:Include xmlns:xop=\"http://www.w3.org/2004/08/xop/include\" href=\"cid:" + partCid + "\"/>");
                                    mulpiParts.Add(partCid, edsFilePath);
                                    esb.Append("</Source>");

                                    esb.Append("</File>");
                                    #endregion
                                }
                            }
                        }
                    }
                }

                esb.Append("</Files>");
                esb.Append("</ElectronicObjectDocument>");
                esb.Append("</ElectronicObjectList>");
                esb.Append("</PackageBody>");
                esb.Append("</Package>");
                esb.Append("</SavePackageEO>");
                esb.Append("</s:Body>");
                esb.Append("</s:Envelope>");

                // The whole XML body is logged before sending.
                string xmlText = esb.ToString();
                LoggerBase<SenderLogger>.Instance.Write("Пакет документов для отправки: \r\n" + xmlText, nameof(Send_P3_ElectronicObject_AutoAsync));

                #region Отправка пакета
                Uri _endpoint = new Uri(ais.URL_WebService);
                var requestMessage = new HttpRequestMessage(HttpMethod.Post, _endpoint);
                // The boundary contains a new GUID and the final part count, so it differs for
                // each package.
                string _boundary = $"----uuid:{Guid.NewGuid().ToString().ToLower()}+id={partNum}";

                var _multiPartcontent = new MultipartContent("Related", _boundary);
                #region Основной XML
                // The SOAP body is the first part and gets Content-ID 0, ahead of every
                // attachment.
                var _xmlContent = new StringContent(xmlText, Encoding.UTF8);
                _xmlContent.Headers.Add("Content-ID", "<http://tempuri.org/0>");
                _xmlContent.Headers.Add("Content-Transfer-Encoding", "8bit");
                _multiPartcontent.Add(_xmlContent);
                #endregion

                // Every attachment path is checked again; a missing file ends the send before
                // anything is posted.
                foreach (KeyValuePair<string, string> mp in mulpiParts)
                {
                    if (!File.Exists(mp.Value))
                    {
                        result.ErrorText = $"Пакет документы: файл '{mp.Value}' не найден.";
                        result.IsSent = false;
                        return result;
                    }
                    // Each part is streamed from disk, so the files must still exist until the
                    // request body has been sent.
                    var sc = new StreamContent(File.OpenRead(mp.Value));
                    sc.Headers.Add("Content-ID", mp.Key);
                    _multiPartcontent.Add(sc);
                }
                requestMessage.Content = _multiPartcontent;

                try
                {
                    using (var httpClient = new HttpClient())
                    {
                        // Large packages get up to 60 minutes before HttpClient gives up; the
                        // timeout then lands in the outer catch.
                        httpClient.Timeout = TimeSpan.FromMinutes(60);

                        // The elements are saved before the call so that their ids exist; the ids
                        // are passed to RequestProcessor below.
                        db.WEB_SENT_PACKAGES_ELEMENTS.AddRange(sentPacksElems);
                        db.SaveChanges();    
                        LoggerBase<SenderLogger>.Instance.Write("Отправка пакета " + requestIdStr, nameof(Send_P3_ElectronicObject_AutoAsync));
                    
                        // ResponseHeadersRead returns as soon as the headers arrive; the body is
                        // read afterwards.
                        HttpResponseMessage response = await httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead);
                        DateTime received = DateTime.Now;
                    
                        LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1420", nameof(Send_P3_ElectronicObject_AutoAsync));
                        // Runs after every completed HTTP call, before the status code is checked.
                        await NzeyArLogic.FillAfterRequestAsync(docXmlInDelo.SedIsn, transmissionTs, requestIdStr);
                        LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1422", nameof(Send_P3_ElectronicObject_AutoAsync));

                        var sentElmIds = sentPacksElems.Select(x => x.Id).ToList();
                        string responseMessage = await response.Content.ReadAsStringAsync();
                        try
                        {
                            // A second read of the body, in its own try, only logs the raw bytes
                            // as base64; its failure is logged and ignored.
                            var bytes = await response.Content.ReadAsByteArrayAsync();
                            LoggerBase<SenderLogger>.Instance.Write("arr:" + Convert.ToBase64String(bytes), nameof(Send_P3_ElectronicObject_AutoAsync));
                        }
                        catch (Exception ex)
                        {
                            LoggerBase<SenderLogger>.Instance.Write("Err 1445:" + ex.GetRootMessage(), nameof(Send_P3_ElectronicObject_AutoAsync));
                        }

                        LoggerBase<SenderLogger>.Instance.Write("Ответ:[" + responseMessage + "]", nameof(Send_P3_ElectronicObject_AutoAsync));
                        // On an HTTP success the request is recorded without response text, then
                        // ResponseProcessor parses the reply. A false parse makes the send a
                        // failure, although the package id is already set on the result.
                        if (response.IsSuccessStatusCode)
                        {
                            LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1324", nameof(Send_P3_ElectronicObject_AutoAsync));
                            RequestProcessor.ProcessRequest_ByManual(requestId, transmissionTs, pso.ActualXml?.RequestId, pso?.Id, pso.ActualXml?.Id, xmlText, null, sentElmIds, out int? sentPackageId);
                            result.SentPackageId = sentPackageId;
                            LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1433", nameof(Send_P3_ElectronicObject_AutoAsync));

                            bool respStatus = ResponseProcessor.ProcessEoResponse(responseMessage, requestId, received,
                                out int recpackId);
                            LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1435", nameof(Send_P3_ElectronicObject_AutoAsync));
                            if (!respStatus)
                            {
                                result.ErrorText = "Отправка прервана. Пакет содержит ошибки.";
                                result.IsSent = false;
                                return result;
                            }
                            result.IsSent = true;

                            // Steps after a confirmed send only update card data from the first
                            // information item of the received package; their errors are logged
                            // and do not change IsSent.
                            try
                            {
                                WEB_RECEIVED_PACKAGE respPackDb =
                                    db.WEB_RECEIVED_PACKAGES.FirstOrDefault(x => x.Id == recpackId);
                                if (respPackDb != null && respPackDb.InfoItems != null)
                                {
                                    WEB_RECEIVED_PACKAGE_ELEMENT f =
                                        respPackDb.InfoItems.FirstOrDefault();
                                    if (f != null)
                                    {
                                        LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1454", nameof(Send_P3_ElectronicObject_AutoAsync));
                                        await NzeyArLogic.FillAfterResponseAsync(rc, received, requestIdStr, f.AkIndexDelo,
                                            f.EoIndexDoc, f.ErrorCode, f.ErrorText, f.ExtIndexDoc, 
                                            deloToSend.NumberIndex, deloToSend.OpenTs.Year);
                                        
                                        // The document id returned by the service and the keeping
                                        // number are written to additional properties only when
                                        // the card has the NzeyIdDocument property.
                                        if (rc.IsRcContainsAddProp(AddPropsUtils.AP_NzeyIdDocument))
                                        {
                                            LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1458", nameof(Send_P3_ElectronicObject_AutoAsync));
                                            await AddPropsUtils.SetApValueAsync(rc.Isn, AddPropsUtils.AP_NzeyIdDocument, f.EoIndexDoc, DataTypeKind.String);
                                            LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1460", nameof(Send_P3_ElectronicObject_AutoAsync));
                                            await AddPropsUtils.SetApValueAsync(docXmlInDelo.SedIsn, AddPropsUtils.AP_NumInKeep, docXmlInDelo.NumberInKeeping.ToString(), DataTypeKind.Number);
                                        }
                                    }
                                }

                                LoggerBase<SenderLogger>.Instance.Write("Trace Send_P3_ElectronicObject_Auto 1465", nameof(Send_P3_ElectronicObject_AutoAsync));
                            }
                            catch (Exception ex2)
                            {
                                LoggerBase<SenderLogger>.Instance.Write(ex2, nameof(Send_P3_ElectronicObject_AutoAsync));
                            }
                        }
                        else
                        {
                            // The fault text is taken between the faultstring tags. Example:
                            // "...<faultstring>Denied</faultstring>..." gives "Denied". Without a
                            // closing tag, IndexOf returns -1, Substring throws, and the error
                            // text becomes a could-not-parse message.
                            string sendDenyExceptionMsg = "";
                            try
                            {
                                LoggerBase<TraceLogger>.Instance.Write("responseMessage 1483: " + responseMessage, nameof(Send_P3_ElectronicObject_AutoAsync));
                                var s1 = "<faultstring>";
                                var s2 = "</faultstring>";
                                sendDenyExceptionMsg = responseMessage.Substring(0, responseMessage.IndexOf(s2));
                                sendDenyExceptionMsg = sendDenyExceptionMsg.Substring(sendDenyExceptionMsg.IndexOf(s1) + s1.Length);
                                result.ErrorText = sendDenyExceptionMsg;
                            }
                            catch (Exception exx)
                            {
                                LoggerBase<TraceLogger>.Instance.Write("Exception 1483: " + exx.GetRootMessage(), nameof(Send_P3_ElectronicObject_AutoAsync));
                                sendDenyExceptionMsg = "Не удалось разобрать - " + exx.GetRootMessage() + ".";
                                result.ErrorText = sendDenyExceptionMsg;
                            }

                            // A failed exchange is also recorded, this time with the response
                            // text, before returning.
                            RequestProcessor.ProcessRequest_ByManual(requestId, transmissionTs, pso.ActualXml.RequestId, pso?.Id, pso.ActualXml?.Id, xmlText, responseMessage, sentElmIds, out int? sentPackageId);
                            result.SentPackageId = sentPackageId;

                            result.IsSent = false;
                            return result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the database save, the HTTP call or the recording ends
                    // the send with its root message.
                    LoggerBase<TraceLogger>.Instance.Write("Exception 1497: " + ex.GetRootMessage(), nameof(Send_P3_ElectronicObject_AutoAsync));
                    result.ErrorText = ex.GetRootMessage();
                    result.IsSent = false;
                    return result;
                }
                #endregion

                LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет ЭД для ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P3_ElectronicObject_AutoAsync));
            }

            return result;
        }



        /// <summary>
        /// Пакет "Передача ПСО завершена"
        /// </summary>
        /// <param name="psoId"></param>
        /// <returns></returns>
        public static bool Send_P4_InventoryTransferCompleted(int psoId, out string denyMsg)
        {
            denyMsg = null;

            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                    LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета завершения передачи ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P4_InventoryTransferCompleted));
                    if (string.IsNullOrEmpty(pso.AIS_invIndex))
                    {
                        LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}, не отправлялась.", nameof(Send_P4_InventoryTransferCompleted));
                        denyMsg = "ПСО '" + pso.NumberIndex + "' не отправлялась.";
                        return false;
                    }

                    // The inventory index is sent as a one-element array of longs, together with
                    // the PSO XML's request id, which must not be null.
                    AisSender.Send_InventoriesTransferCompleted(_externalSysId, new long[] { Convert.ToInt64(pso.AIS_invIndex) },
                        pso.ActualXml.RequestId.Value, pso?.Id, pso.ActualXml?.Id);

                    LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет завершения передачи ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P4_InventoryTransferCompleted));
                }
            }
            catch (Exception ex)
            {
                denyMsg = ex.GetRootMessage();
            }

            return true;
        }

        /// <summary>
        /// Пакет "Статус ПСО"
        /// </summary>
        /// <param name="psoId"></param>
        public static async Task<bool> Send_P5_StatusInventoryAsync(IPOContext db, int psoId)
        {
            var processSize = false;
            PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);
            bool applied = ApplyExternalSysId();
            if (!applied)
            {
                pso.Note = "Необходимо пройти регистрацию.";
                db.SaveChanges();
                return processSize;
            }

            if (pso.ActualXml == null)
            {
                pso.Note = "Отсутствует актуальный XML для ПСО. Запрос статуса ПСО в АИС невозможен.";
                db.SaveChanges();
                return processSize;
            }

            // A PSO that was never sent is marked ERROR_OnLoad_020 and its protection is lifted,
            // so it can be edited and sent again.
            if (string.IsNullOrEmpty(pso.AIS_invIndex))
            {
                LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}, не отправлялась.", nameof(Send_P5_StatusInventoryAsync));
                
                pso.Note = $"<{DateTime.Now}: ПСО '{pso.NumberIndex}' в АИС не передавалась. Проверка статуса ПСО невозможна./>";
                pso.SetStatus(PsoStatusKind.ERROR_OnLoad_020);
                pso.IsProtected = false;
                if (pso.ActualXml != null)
                    pso.ActualXml.IsProtected = false;
                
                db.SaveChanges();
                return processSize;
            }

            LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета запроса статуса ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P5_StatusInventoryAsync));

            getInventoryStatusResponse response =
                AisSender.Send_GetAcceptanceInventoryStatus(_externalSysId, Convert.ToInt64(pso.AIS_invIndex), pso.ActualXml.RequestId, pso?.Id, pso.ActualXml?.Id);

            LoggerBase<SenderLogger>.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет запроса статуса ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetCaption()}.", nameof(Send_P5_StatusInventoryAsync));

            // A null response returns without saving; the status call's logging has already
            // happened.
            if (response == null)
                return processSize;

            // The response counts only when its inventory id, as text, equals the stored index.
            // Other statuses, or a different id, change nothing before the save.
            if (response.Inventory != null && response.Inventory.InventoryId.ToString() == pso.AIS_invIndex)
                switch (response.Inventory.Status)
                {
                    case "FORMED": pso.SetStatus(PsoStatusKind.TransferedOK_Process_200); break;
                    case "ACCEPTED":
                        pso.SetStatus(PsoStatusKind.ACCEPTED_Process_220);
                        processSize = true;
                        await NzeyArLogic.FillOnAcceptedOrRejectedAsync(pso, PsoAisStatusKind.Accepted, response.dateoftransmission, response.idpackage);
                        break;
                    case "REJECTED":
                        pso.SetStatus(PsoStatusKind.REJECTED_Process_210);
                        // A rejected PSO gets its progress reset to 0 of 1, loses protection and
                        // keeps the service comment in its note.
                        pso.SentProgressTotal = 1;
                        pso.SentProgressValue = 0;
                        pso.UpdateIsProtected(SetProtectedKind.False);
                        pso.AppendNote("ПСО отклонена: "+response.Inventory.Comment);
                        await NzeyArLogic.FillOnAcceptedOrRejectedAsync(pso, PsoAisStatusKind.Rejected, response.dateoftransmission, response.idpackage);
                        break;
                }

            db.SaveChanges();
            return processSize;
        }

        /// <summary>
        /// Обработка параметра size из пакета
        /// </summary>
        public static void ProcessSize(int psoId)
        {
            using (IPOContextA db = new IPOContextA())
            {
                PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);
                // Only the PSO XML whose inventory index matches the PSO's counts; without one
                // nothing happens.
                PSO_XML_ITEM psoXml = pso.ActualXmls.FirstOrDefault(x => x.AIS_invIndex == pso.AIS_invIndex);
                if (psoXml != null && psoXml.Add_size == true)
                {
                    IQueryable<DELO_XML_ITEM> delosXml = db.DELO_XML_ITEMS.Where(x => x.PsoXml != null && x.PsoXml.Id == psoXml.Id);

                    long newVolume = delosXml.Sum(x => x.VolumeED);
                    int newQty = delosXml.Sum(x => x.AmountFile);

                    AIS_ITEM ais = db.AIS_ITEMS.FirstOrDefault();
                    if (ais == null)
                    {
                        ais = new AIS_ITEM();
                        db.AIS_ITEMS.Add(ais);
                    }

                    ais.IPO_FileSize += newVolume;
                    ais.IPO_FileCount += newQty;

                    psoXml.Add_size = false;

                    db.SaveChanges();
                }
            }
        }


        /// <summary>
        /// Получение IPOFileContent-строки из файла
        /// </summary>
        /// <param name="pathToXmlFile">Путь к файлу</param>
        /// <returns>Реализация для типа данных <b>base64binary</b></returns>
        private static byte[] GetContentFromFile(string pathToXmlFile)
        {
            // Reads the file and returns its bytes after a base64 round trip. The result has the
            // same content in a separate array.
            byte[] bytes = File.ReadAllBytes(pathToXmlFile);

            string base64String = Convert.ToBase64String(bytes);
            byte[] transportfile = Convert.FromBase64String(base64String);

            bytes = new byte[0];
            base64String = "";
            base64String = null;

            return transportfile;
        }

        private static void ApplyDocPacketSize()
        {
            using (IPOContextA db = new IPOContextA())
            {
                AIS_ITEM ais = db.AIS_ITEMS.FirstOrDefault();
                if (ais != null)
                    _docPacketSize = ais.Package_Size;
            }
        }

        /// <summary>
        /// Marks the request Error and removes every paused request for the same PSO XML, so
        /// nothing waits on a failed chain. It saves through the caller's context; a missing
        /// request changes nothing.
        /// </summary>
        private static void ProcessFailedRequest(IPOContext db, int webRequestId)
        {
            WEB_REQUEST failedRequest = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == webRequestId);
            if (failedRequest != null)
            {
                failedRequest.Status = RequestStatus.Error;

                var otherRequests = db.WEB_REQUESTS.Where(x => x.IDXmlPSO == failedRequest.IDXmlPSO && x.Status == RequestStatus.Pause);
                db.WEB_REQUESTS.RemoveRange(otherRequests);

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Counts the documents that the VO step will turn into delivery plan items, walking delos
        /// and non-deleted inner inventories the same way. The PSO step adds 3 to it for the
        /// progress total.
        /// </summary>
        private static int GetPacketsCount(int psoId)
        {
            int packetsNum = 0;

            using (IPOContextA db = new IPOContextA())
            {
                PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);
                List<DELO_LIST_ITEM> delos = db.DELO_LIST_ITEMS.Where(x => x.Pso != null && x.Pso.Id == pso.Id).OrderBy(x => x.IndexInInventory).ToList();

                foreach (DELO_LIST_ITEM delo in delos)
                {
                    INNINV_XML_ITEM innInvXml = delo.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);
                    List<DOC_XML_ITEM> docXmls = innInvXml?.DocXmls?.OrderBy(x => x.NumberInKeeping).ToList();

                    if (docXmls != null)
                    {
                        foreach (DOC_XML_ITEM docXml in docXmls)
                        {
                            packetsNum++;
                        }
                    }
                }
            }

            return packetsNum;
        }

        /// <summary>
        /// Queues a registration request unless a New one already exists; requests already InWork
        /// do not block a new one. IDXmlPSO and PsoId are set to -1 because registration belongs to
        /// no PSO. needInform is true only when a request was added.
        /// </summary>
        public static void AddRegPacketInRequest(out bool needInform)
        {
            needInform = false;

            using (IPOContextA db = new IPOContextA())
            {
                var regreq = db.WEB_REQUESTS.FirstOrDefault(x => x.PackageType == PackageType.SendRegistration && x.Status == RequestStatus.New);

                if (regreq == null)
                {
                    var wr = new WEB_REQUEST()
                    {
                        IDXmlPSO = -1,
                        PsoId = -1,
                        PackageType = PackageType.SendRegistration,
                        Status = RequestStatus.New
                    };

                    db.WEB_REQUESTS.Add(wr);
                    db.SaveChanges();
                    needInform = true;
                }
            }
        }

        /// <summary>
        /// Records one sent-package element per delo, in IndexInInventory order, for delos with a
        /// delo XML when the PSO has an actual XML. A new context and save per delo gives each
        /// element its id. The ids are returned for the PSO request.
        /// </summary>
        private static List<int> AddSendElement_1_PsoXml(PSO_LIST_ITEM psoSrc)
        {
            var webRequestIds = new List<int>();

            foreach (DELO_LIST_ITEM delo in psoSrc.Delos.OrderBy(x => x.IndexInInventory))
            {
                using (IPOContextA db = new IPOContextA())
                {
                    PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoSrc.Id);
                    
                    if (psoSrc.ActualXml != null && delo.DeloXml != null) // если пакет без ВО и УПВ, то пропускать не нужно
                    {
                        var wr_sent_element = new WEB_SENT_PACKAGE_ELEMENT
                        {
                            NumberInPackage = (int)delo.IndexInInventory,
                            XmlPSO = db.PSO_XML_ITEMS.First(x => x.Id == psoSrc.ActualXml.Id),
                            XmlDelo = db.DELO_XML_ITEMS.First(x => x.Id == delo.DeloXml.Id)
                        };

                        db.WEB_SENT_PACKAGES_ELEMENTS.Add(wr_sent_element);
                        db.SaveChanges();
                        webRequestIds.Add(wr_sent_element.Id);
                    }
                }
            }

            return webRequestIds;
        }

        /// <summary>
        /// Same as the PSO variant but for every delo, also linking its non-deleted inner
        /// inventory. It assumes the PSO has an actual XML and every delo a delo XML; a missing one
        /// throws inside Send_P2's try.
        /// </summary>
        private static List<int> AddSendElement_2_VoXml(PSO_LIST_ITEM psoSrc)
        {
            var webRequestIds = new List<int>();

            foreach (DELO_LIST_ITEM delo in psoSrc.Delos.OrderBy(x => x.IndexInInventory))
            {
                using (IPOContextA db = new IPOContextA())
                {
                    PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoSrc.Id);
                    DELO_LIST_ITEM deloother = db.DELO_LIST_ITEMS.First(x => x.Id == delo.Id);
                    INNINV_XML_ITEM innInvXml = deloother.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);
                    var wr_sent_element = new WEB_SENT_PACKAGE_ELEMENT
                    {
                        NumberInPackage = (int)delo.IndexInInventory,
                        XmlPSO = db.PSO_XML_ITEMS.First(x => x.Id == psoSrc.ActualXml.Id),
                        XmlDelo = db.DELO_XML_ITEMS.First(x => x.Id == delo.DeloXml.Id),
                        XmlInnInv = innInvXml
                    };

                    db.WEB_SENT_PACKAGES_ELEMENTS.Add(wr_sent_element);
                    db.SaveChanges();
                    webRequestIds.Add(wr_sent_element.Id);
                }
            }

            return webRequestIds;
        }
    }
}
