/*
 * Runs a background loop that takes queued WEB_REQUEST rows for a PSO through a fixed chain of AIS
 * packages and updates local records from each reply. Start launches DoWork on a task. Each cycle,
 * GetRequestsToSendIds claims rows in status _10 by setting them to _20, and ProcessSending
 * dispatches each one by its PackageType. A successful step usually deletes its request and queues
 * the next one: saveAcceptanceInventory, then saveInnerInventory, then an eo request that sends
 * one planned document per cycle, then inventoryTransferCompleted. Shared static state includes
 * the cached AisSender, the AIS organisation id in _externalSysId, and the token that Stop
 * cancels.
 */
using EdDelo;
using EdExtensions;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia;
using SolteTia.Loggers;
using SolteTia.WebService.IntegraService;
using SolteTia.CommonUI;
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static SolteTia.CommonUI.DialogFactory;

namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Класс исполняемой задачи автоматической отправки данных на сервер АИС.
    /// </summary>
    public static class PacketAutoSender
    {
        #region Свойства

        /// <summary>
        /// Время простоя потока, мс.
        /// </summary>
        private static int _sleepMillseconds;

        /// <summary>
        /// Токен для безопасного завершения потока.
        /// </summary>
        private static CancellationTokenSource _tokenSource;

        /// <summary>
        /// ID организации в АИС.
        /// </summary>
        private static string _externalSysId;

        /// <summary>
        /// Задержка перед продолжением работы потока, мс.
        /// </summary>
        private const int _restartMs = 30000;

        /// <summary>
        /// WCF-сервис смежной системы.
        /// </summary>
        private static AisSender _aisSender;

        /// <summary>
        /// АИС-индекс полученный при отправке первой ПСО.
        /// </summary>
        private static string aisIndex;

        /// <summary>
        /// WCF-сервис смежной системы для получения информации о интеграции
        /// </summary>
        private static AisSender AisSender
        {
            // Builds the sender lazily on first read. It is created only when both an AIS URL and
            // a SEDINAIS row exist, so before registration this getter keeps returning null and
            // repeats the database lookup on each read. Any exception during the lookup or
            // construction is swallowed, which leaves the field null.
            get
            {
                if (_aisSender == null)
                {
                    try
                    {
                        using (var db = new IPOContext())
                        {
                            var sedIsnInfo = db.SEDINAIS_ITEMS.FirstOrDefault();
                            var usrEntrypointUrlS = db.AIS_ITEMS.FirstOrDefault()?.URL_WebService;
                            if(!string.IsNullOrEmpty(usrEntrypointUrlS) && sedIsnInfo != null)
                                _aisSender = new AisSender(usrEntrypointUrlS);
                        }
                    }
                    catch
                    { }
                }

                return _aisSender;
            }
        }

        /// <summary>
        /// Start sets this to true when it launches the loop. DoWork sets it back to false when it
        /// sees cancellation, just before its final 30-second pause.
        /// </summary>
        public static bool IsWorking { get; set; }

        #endregion

        #region События

        /// <summary>
        /// Событие выполнения передачи пакета.
        /// </summary>
        public static event EventHandler OnCompleteCycleIteration;

        /// <summary>
        /// Событие выполнения передачи пакета ПСО.
        /// </summary>
        internal static event EventHandler<OnPsoSentProgressChangedEventArgs> OnPsoSentProgressChanged;

        /// <summary>
        /// Событие изменения состояния процесса передачи.
        /// </summary>
        internal static event EventHandler<OnSenderStateChangedEventArgs> OnSenderStateChanged;

        /// <summary>
        /// Успешное прохождение регистрации.
        /// </summary>
        public static event EventHandler AfterSuccessRegistration;
        #endregion

        #region Методы
        /// <summary>
        /// Размер одного документа
        /// </summary>
        private static int _docPacketSize { get; set; } = AppVariables.DefaultDocPacketSize;

        /// <summary>
        /// The static constructor fixes the pause between loop cycles at 1000 ms and creates an
        /// initial token source, so Stop can be called before any Start without a null reference.
        /// </summary>
        static PacketAutoSender()
        {
            _sleepMillseconds = 1000;
            _tokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Записать информацию в лог.
        /// </summary>
        /// <param name="msg">Сообщение.</param>
        private static void AppendTrace(string msg, [CallerMemberName] string callerMemberName = "")
        {
            // Prefixes the message with the calling member's name, which CallerMemberName
            // supplies. For example, a call from Stop writes "Stop: " followed by the message.
            SenderLogger.Instance.Write(callerMemberName + ": " + msg, nameof(AppendTrace));
        }

        /// <summary>
        /// Запуск потока передачи.
        /// </summary>
		public static void Start()
        {
            // Without a connection string, Start returns quietly: no sender is built and no thread
            // starts.
            if (string.IsNullOrEmpty(AppVariables.ActualConnStr))
                return;

            // The sender is built here only for a user whose VAIS flag is set. For other users the
            // field stays as it was, and the lazy AisSender getter may still build it later when a
            // registration row exists.
            if (_aisSender == null && DatabaseLogic.CurrentUser != null && DatabaseLogic.CurrentUser.VAIS)
            {
                using (var db = new IPOContext())
                {
                    string url_WS = db.AIS_ITEMS.FirstOrDefault()?.URL_WebService;

                    // A missing URL ends Start before the loop is launched, so the settings have
                    // to be filled in and the application restarted.
                    if (string.IsNullOrEmpty(url_WS))
                    {
                        ShowWarning("Не задан URL для взаимодействия в АИС Ведомственный Архив. Внесите данные в настройки и перезапустите приложение.", "Поток отправки");
                        return;
                    }

                    var isnInfo = db.SEDINAIS_ITEMS.FirstOrDefault();

                    // Missing registration only produces a warning, and Start goes on to create
                    // the sender. This matters because the lazy getter refuses to build a sender
                    // while no SEDINAIS row exists, and a queued registration request needs one.
                    if (isnInfo == null)
                    {
                        ShowWarning("Необходимо пройти регистрацию в АИС Ведомственный Архив.", "Предупреждение");
                    }

                    try
                    {
                        _aisSender = new AisSender(url_WS);
                    }
                    catch (Exception e)
                    {
                        // If construction fails, the root cause is shown and Start returns, so
                        // this path never launches the loop.
                        var err = e.GetRootMessage();
                        var msg = $"Ошибка при инициализации подсистемы передачи/приёма пакетов.\r\n\r\nПричина:\r\n{err}.";
                        ShowError(msg);
                        return;
                    }
                }
            }

            // With no current user, no loop starts. The first message appears only when INI
            // settings are loaded and their IPO_Base and IPO_Login values differ ignoring case. A
            // separate message appears when no INI settings are loaded at all.
            if (DatabaseLogic.CurrentUser == null)
            {
                if (IniSettingsHelper.IniSettings != null)
                {
                    if (!IniSettingsHelper.IniSettings.IPO_Base.EqualsIgnoreCase(IniSettingsHelper.IniSettings.IPO_Login))
                    {
                        ShowInfo("Для работы потока отправки необходимо активировать, сохранить пользователя и перезапустить модуль.");
                    }
                }
                else
                {
                    ShowInfo("Настройки не заданы. Поток отправки не будет запущен.");
                }
            }
            else
            {
                IsWorking = true;
                // Each start gets a new token source, so a token cancelled by an earlier Stop
                // does not end the new thread.
                _tokenSource = new CancellationTokenSource();
                // The task captures the token of the source just created. DoWork reads that token
                // only after a pass that finishes without an exception.
                Task.Run(() => DoWork(_tokenSource.Token));
            }
        }

        /// <summary>
		/// Остановка потока передачи.
		/// </summary>
		public static void Stop()
        {
            // Wait is announced at once, although the loop keeps running until it next checks the
            // token. That can be up to one full pass plus its 1-second pause later.
            OnSenderStateChanged?.Invoke(null, new OnSenderStateChangedEventArgs(SenderStateKind.Wait));

            if (DatabaseLogic.CurrentUser != null)
                AppendTrace($"Начало остановки потока отправки [{DatabaseLogic.CurrentUser.Login}].");

            // Cancel only sets a flag that DoWork polls, so a package already being sent is not
            // interrupted.
            _tokenSource.Cancel();
        }

        /// <summary>
        /// Основной метод выполнения потока.
        /// </summary>
        private static void DoWork(CancellationToken token)
        {
            // Relies on CurrentUser being set, which Start checks before it launches this method.
            AppendTrace($"Запущен поток отправки [{DatabaseLogic.CurrentUser.Login}] [VAIS: {DatabaseLogic.CurrentUser.VAIS}].");

            // Each pass either processes queued requests, when IsVaisAllowed returns true, or just
            // raises OnCompleteCycleIteration so subscribers are still notified while sending is
            // not allowed. Either way it then sleeps 1 s.
            while (true)
            {
                try
                {
                    if (IsVaisAllowed())
                        ProcessSending();
                    else
                        OnCompleteCycleIteration?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    // An exception that escapes a pass is logged, shown to the user and followed
                    // by a 30-second wait. This includes the one rethrown from a VO step. The
                    // continue then skips both the 1-second sleep and the cancellation check for
                    // that pass.
                    AppendTrace($"Поток отправки: {e.GetRootMessage()}.");
                    ShowUnhandledException(e, "Необработанное исключение");
                    Thread.Sleep(_restartMs);
                    continue;
                }

                Thread.Sleep(_sleepMillseconds);

                // Cancellation is checked only after a pass that ended normally. IsWorking is
                // cleared first, then the thread waits 30 s before leaving, so the closing log
                // line appears about 30 s after IsWorking turns false.
                if (token.IsCancellationRequested)
                {
                    IsWorking = false;
                    Thread.Sleep(_restartMs);
                    break;
                }
            }

            // Reached only through the break above, because the catch keeps the loop running after
            // exceptions.
            AppendTrace($"Остановлен поток отправки [{DatabaseLogic.CurrentUser.Login}].");
        }

        /// <summary>
        /// Направление обработки данных.
        /// </summary>
        private static void ProcessSending()
        {
            //Получить идентификаторы запросов на обработку
            int[] wrIds = GetRequestsToSendIds();

            // The ids were claimed in one batch before the loop. A request queued during this
            // pass, such as the next step created by a successful PSO or VO send, is therefore
            // picked up only on the next cycle.
            for (int i = 0; i < wrIds.Length; i++)
            {
                //Взять текущий из списка
                int wrId = wrIds[i];

                //Определить тип очередного пакета
                PackageType? nextPackageType = GetNextPackageType(wrId);

                // Null means the request row was not found or was just paused by
                // GetNextPackageType. The row is left as it is and nothing is sent for it.
                if (nextPackageType == null) //Не найдено
                {
                    OnCompleteCycleIteration?.Invoke(null, EventArgs.Empty);
                    continue;
                }

                // Registration is handled before ApplyExternalSysId because every other package
                // type is gated on the AIS organisation id, and a successful registration is what
                // stores that id.
                if (nextPackageType == PackageType.ПакетРегистрации)
                {
                    ProcessNextPackage_0_Reg(wrId);
                    continue;
                }

                //Применить идентификатор учреждения в АИС
                bool rc = ApplyExternalSysId();

                // Если что-то пошло не так - пропустить текущий запрос
                if (!rc)
                {
                    //Вернуть статус Готов к отправке, чтобы запрос ушел после регистрации
                    using (var db = new IPOContext(1))
                    {
                        // Only a request still in _20 is put back to _10. It is then claimed again
                        // on every later cycle until registration yields an id.
                        WEB_REQUEST webRequest = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == wrId);
                        if (webRequest != null && webRequest.Status == RequestStatus._20_ВзятВРаботу)
                        {
                            webRequest.Status = RequestStatus._10_ОжидаетОтправки;
                            db.SaveChanges();
                        }
                    }
                    OnCompleteCycleIteration?.Invoke(null, EventArgs.Empty);
                    continue;
                }

                //В зависимости от типа пакета
                switch (nextPackageType.Value)
                {
                    // On success the PSO step queues a saveInnerInventory request for the same PSO
                    // and deletes this one.
                    case PackageType.saveAcceptanceInventory: //ПС
                        //Обработать ПС
                        ProcessNextPackage_1_PSO(wrId);
                        break;
                    case PackageType.saveInnerInventory://ВО
                        // A failed VO send is handled inside the step, which marks the request
                        // _30. An exception thrown by the step instead lands here: the request
                        // goes back to _10 whatever its status, and the exception is rethrown.
                        // DoWork then logs it and waits 30 s, and the request is claimed again on
                        // a later cycle.
                        try
                        {
                            //Обработать ВО
                            ProcessNextPackage_2_VO(wrId);
                        }
                        catch (Exception exc)
                        {
                            //Вернуть статус Готов к отправке
                            using (var db = new IPOContext(1))
                            {
                                WEB_REQUEST webRequest = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == wrId);
                                if (webRequest != null)
                                {
                                    webRequest.Status = RequestStatus._10_ОжидаетОтправки;
                                    db.SaveChanges();
                                }
                            }

                            throw exc;
                        }
                        break;
                    case PackageType.eo://ЭО
                        ProcessNextPackage_3_EO(wrId);

                        // After each eo step the request moves from _20 back to _10, so the next
                        // cycle sends the next planned document. If the step marked it _30 on
                        // failure, or deleted it after the last document, this check leaves it
                        // alone. Example: with 5 planned documents the same request runs 5 times
                        // to send them, and a 6th time to find none left and queue
                        // inventoryTransferCompleted.
                        using (var db = new IPOContext(1))
                        {
                            WEB_REQUEST webRequest = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == wrId);
                            if (webRequest != null)
                            {
                                if (webRequest.Status == RequestStatus._20_ВзятВРаботу)
                                {
                                    webRequest.Status = RequestStatus._10_ОжидаетОтправки;
                                    db.SaveChanges();
                                }
                            }
                        }

                        break;
                    // On success the PSO is marked _160. The request is deleted whether or not the
                    // send succeeded.
                    case PackageType.inventoryTransferCompleted://ПЗ
                        ProcessNextPackage_4_PTC(wrId);
                        break;
                    // Status query. It may also add the PSO's volume and file counts to the AIS
                    // totals once AIS reports the PSO as ACCEPTED.
                    case PackageType.КодСоответствиеПФ://ЗС
                        ProcessNextPackage_5_STS(wrId);
                        break;
                }

                // Raised once for each dispatched request. The registration branch continues
                // before reaching this line and raises nothing.
                OnCompleteCycleIteration?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Получить тип пакета для отправки
        /// </summary>
        /// <param name="webRequestId">ID запроса на отправку</param>
        /// <returns>Тип пакета</returns>
        private static PackageType? GetNextPackageType(int webRequestId)
        {
            PackageType? packageType = null;

            try
            {
                using (var db = new IPOContext())
                {
                    WEB_REQUEST webRequestToSend = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == webRequestId);

                    if (webRequestToSend == null)
                    {
                        return null;
                    }

                    packageType = webRequestToSend.PackageType;

                    // A pause request (Tab050) for the same PSO XML acts as a pause marker. The PSO
                    // is marked paused by the user, the marker is removed, and the current request
                    // is parked as paused by the user. Null is returned so the caller skips it.
                    WEB_REQUEST webRequestToPause = db.WEB_REQUESTS.FirstOrDefault(x => x.IDXmlPSO == webRequestToSend.IDXmlPSO && x.Status == RequestStatus._50_ЗапросНаПриостановку);

                    // The PSO is looked up through the pause request's PsoId. The removal and both
                    // status changes are written together by the single SaveChanges below.
                    if (webRequestToPause != null)
                    {
                        PSO_LIST_ITEM psoToSetBreaked = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == webRequestToPause.PsoId);
                        psoToSetBreaked.SetStatus(PsoStatusKind._131_АвтОтпрПриостПольз);
                        db.WEB_REQUESTS.Remove(webRequestToPause);
                        webRequestToSend.Status = RequestStatus._40_ПриостановленПользователем;
                        packageType = null;
                        db.SaveChanges();
                    }

                    return packageType;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown. The caller gets null, or the type that was
                // read before the failure, and carries on.
                AppendTrace(e.GetRootMessage());
            }

            return packageType;
        }

        /// <summary>
        /// Удалить запрос из базы
        /// </summary>
        /// <param name="webRequestId">ID запроса</param>
        private static void DeleteWebRequest(int webRequestId)
        {
            try
            {
                using (var db = new IPOContext(1))
                {
                    // A request that is already gone is ignored. Errors are logged and rethrown;
                    // from ProcessSending they reach DoWork's catch and trigger its 30-second
                    // wait.
                    WEB_REQUEST request = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == webRequestId);
                    if (request != null)
                    {
                        db.WEB_REQUESTS.Remove(request);
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                AppendTrace(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Обновить состояние прогресса отправки ПСО.
        /// </summary>
        /// <param name="db">Контекст базы данных.</param>
        /// <param name="psoId">ID обработанного ПСО.</param>
        /// <param name="total">Общее количество документов в пакете.</param>
        private static void UpdatePsoSentProgress(IPOContext db, int psoId, int total)
        {
            var pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId);

            // A positive total starts a new count at 0 of that total, and a total of 0 means one
            // more step finished, so the value goes up by 1. Example: 5 documents give a total of
            // 8. The PSO, VO, five EO and PTC successes then take the value from 0 to 8.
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
            // The change is saved before the event is raised, so a listener that reads the PSO
            // from the database sees the new values.
            OnPsoSentProgressChanged?.Invoke(null, new OnPsoSentProgressChangedEventArgs(psoId));
        }

        /// <summary>
        /// Обработка очередного пакета для типа Регистрация
        /// </summary>
        /// <param name="webRequestId">ID запроса на обработку</param>
        private static void ProcessNextPackage_0_Reg(int webRequestId)
        {
            //Отправить пакет Регистрация
            Send_P0_RegistrationOrganization();

            //Удалить обработанное из очереди на обработку
            DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Обработка очередного пакета для типа ПС
        /// </summary>
        /// <param name="webRequestId">ID запроса на обработку</param>
        private static void ProcessNextPackage_1_PSO(int webRequestId)
        {
            bool isSuccess = false;

            using (var db = new IPOContext())
            {
                // First throws if the claimed request row no longer exists. The exception goes up
                // to DoWork.
                WEB_REQUEST webRequestToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);

                //Определить количество документов за пачку
                int packetsCount = GetPacketsCount(webRequestToSend.PsoId) + 3;

                int psoId = webRequestToSend.PsoId;

                // Resets progress to 0 of the new total before the send, so a PSO that is sent
                // again starts counting from zero.
                UpdatePsoSentProgress(db, webRequestToSend.PsoId, packetsCount);

                // Success needs both a true result and an empty error text. The early checks in
                // Send_P1_AcceptanceInventory return false with a message and never set _120.
                if (Send_P1_AcceptanceInventory(webRequestToSend.PsoId, out string outErr) && string.IsNullOrEmpty(outErr))
                {
                        UpdatePsoSentProgress(db, webRequestToSend.PsoId, 0);

                    //Создать запрос на обработку следующего шага: Отправка пакета ВО
                    WEB_REQUEST webRequestToDelete = new WEB_REQUEST();

                    webRequestToDelete.IDXmlPSO = webRequestToSend.IDXmlPSO;
                    webRequestToDelete.PsoId = webRequestToSend.PsoId;
                    webRequestToDelete.Status = RequestStatus._10_ОжидаетОтправки;
                    // The next-step row copies IDXmlPSO and PsoId, so pause requests and
                    // ProcessFailedRequest, which match on IDXmlPSO, still find the chain.
                    webRequestToDelete.PackageType = PackageType.saveInnerInventory;

                    db.WEB_REQUESTS.Add(webRequestToDelete);
                    db.SaveChanges();

                    isSuccess = true;
                }
                else
                {
                    // On failure the request is marked _30 and pending pause requests for the same
                    // PSO XML are removed. The request is not deleted, and since only _10 rows are
                    // claimed, it is not retried automatically.
                    ProcessFailedRequest(db, webRequestId);
                }

                var pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId);
                // The error text goes into the PSO note on both outcomes. After a success it is
                // null or empty.
                pso.AppendNote(outErr);
                db.SaveChanges();
            }

            //Удалить обработанное из очереди на обработку
            if (isSuccess)
                DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Обработка очередного пакета для типа ВО
        /// </summary>
        /// <param name="webRequestId">ID запроса на обработку</param>
        private static void ProcessNextPackage_2_VO(int webRequestId)
        {
            bool isSuccess = false;

            // Индикация "паузы"
            if (File.Exists($@"C:\11061987.txt"))
                throw new Exception("Pause test exception");

            using (var db = new IPOContext())
            {
                //Получить запрос к обработке
                WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);

                // Like the PSO step, success needs a true result and an empty error text. A failed
                // send marks the request _30 through ProcessFailedRequest.
                if (Send_P2_InnerInventory(wrToSend.PsoId, out string outErr) && string.IsNullOrEmpty(outErr))
                {
                    UpdatePsoSentProgress(db, wrToSend.PsoId, 0);

                    //Создать запрос на обработку следующего шага: Отправка пакета ЭО

                    WEB_REQUEST webRequestToDelete = new WEB_REQUEST();

                    webRequestToDelete.IDXmlPSO = wrToSend.IDXmlPSO;
                    webRequestToDelete.PsoId = wrToSend.PsoId;
                    webRequestToDelete.Status = RequestStatus._10_ОжидаетОтправки;
                    webRequestToDelete.PackageType = PackageType.eo;

                    db.WEB_REQUESTS.Add(webRequestToDelete);
                    db.SaveChanges();

                    // Plan numbering runs across all cases of the PSO: cases in IndexInInventory
                    // order, and documents within a case in NumberInKeeping order. Example: a
                    // first case with 2 documents and a second with 3 give NumberInPSO 1 and 2,
                    // then 3, 4 and 5.
                    int numberInPso = 1;

                    var pso = db.PSO_LIST_ITEMS.First(x => x.Id == wrToSend.PsoId);
                    var delos = db.DELO_LIST_ITEMS.Where(x => x.Pso != null && x.Pso.Id == pso.Id).OrderBy(x => x.IndexInInventory).ToList();

                    foreach (var delo in delos)
                    {
                        // A case without a non-deleted inner inventory adds no plan items.
                        // GetPacketsCount applies the same rule, so the progress total matches the
                        // plan.
                        var innInvXml = delo.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);

                        var xmlDocs = innInvXml?.DocXmls?.OrderBy(x => x.NumberInKeeping)?.ToList();

                        if (xmlDocs != null)
                        {
                            foreach (var xmlDoc in xmlDocs)
                            {
                                // SentPackage stays null until the EO step links the package that
                                // carried this document. Null is what marks an item as still
                                // unsent.
                                var newDeliveryPlanItem = new DELIVERY_PLAN_ITEM()
                                {
                                    DocXml = xmlDoc,
                                    NumberInKeeping = xmlDoc.NumberInKeeping,
                                    NumberInPSO = numberInPso,
                                    SentPackage = null,
                                    PacketIdPSO = pso.RequestId?.ToString()?.ToUpper(),
                                    PsoId = pso.Id,
                                    DeloId = delo.Id,
                                    VolumeFileDocument = xmlDoc.VolumeFileDocument
                                };

                                db.DELIVERY_PLAN_ITEMS.Add(newDeliveryPlanItem);
                                // Each item is saved as soon as it is added, so items already
                                // written stay in the table even if a later one fails.
                                db.SaveChanges();

                                numberInPso++;
                            }
                        }
                    }

                    db.SaveChanges();

                    isSuccess = true;
                }
                else
                    ProcessFailedRequest(db, webRequestId);
            }

            //Удалить обработанное из очереди на обработку
            if (isSuccess)
                DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Обработка очередного пакета для типа ЭО
        /// </summary>
        /// <param name="webRequestId">ID запроса на обработку</param>
        private static void ProcessNextPackage_3_EO(int webRequestId)
        {
            bool isSuccess = false;

            using (var db = new IPOContext())
            {
                // The transaction covers only this context. Send_P3_ElectronicObject_Auto and
                // DeleteWebRequest open their own contexts, so the rollback below does not undo
                // their writes.
                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);

                        // Takes the unsent item with the lowest NumberInPSO, so documents go out
                        // in plan order, one per call.
                        DELIVERY_PLAN_ITEM planItemToSend = db.DELIVERY_PLAN_ITEMS.Where(x => x.PsoId == wrToSend.PsoId && x.SentPackage == null).OrderBy(x => x.NumberInPSO).FirstOrDefault();

                        if (planItemToSend != null)
                        {
                            // The PSO, case and document ids and the plan number all come from the
                            // plan item, not from the request.
                            if (Send_P3_ElectronicObject_Auto(planItemToSend.PsoId, planItemToSend.DeloId, planItemToSend.DocXml.Id, planItemToSend.NumberInPSO, out int? sentPackageId, out string outErr) && string.IsNullOrEmpty(outErr))
                            {
                                UpdatePsoSentProgress(db, wrToSend.PsoId, 0);
                                // A null package id leaves the item unsent, so the same document
                                // is picked again on the next pass.
                                if (sentPackageId != null)
                                    planItemToSend.SentPackage = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == sentPackageId);
                            }
                            else
                            {
                                // On failure the PSO gets the error in its note and status _120.
                                // The request is marked _30, which stops ProcessSending from
                                // resending it each cycle.
                                var psoToSetError = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == wrToSend.PsoId);
                                psoToSetError.AppendNote(outErr);
                                psoToSetError.SetStatus(PsoStatusKind._120_АвтОтпрПриостСлужбой);
                                ProcessFailedRequest(db, wrToSend.Id);
                            }

                            db.SaveChanges();
                        }
                        else //все успешно отправлено -> запрос на обработку Отправка пакета ПЗ
                        {
                            // By this point every remaining item has a package, so this removes
                            // the PSO's whole plan.
                            var deliveryPlanItemsToDelete = db.DELIVERY_PLAN_ITEMS.Where(x => x.PsoId == wrToSend.PsoId && x.SentPackage != null);
                            db.DELIVERY_PLAN_ITEMS.RemoveRange(deliveryPlanItemsToDelete);

                            //Создать запрос на обработку следующего шага: Отправка пакета ПЗ
                            WEB_REQUEST webRequestToDelete = new WEB_REQUEST();

                            webRequestToDelete.IDXmlPSO = wrToSend.IDXmlPSO;
                            webRequestToDelete.PsoId = wrToSend.PsoId;
                            webRequestToDelete.Status = RequestStatus._10_ОжидаетОтправки;
                            webRequestToDelete.PackageType = PackageType.inventoryTransferCompleted;

                            db.WEB_REQUESTS.Add(webRequestToDelete);
                            db.SaveChanges();

                            isSuccess = true;
                        }

                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // An exception rolls back this context's changes and is only logged. The
                        // request stays _20, and ProcessSending then returns it to _10 for another
                        // try.
                        transaction.Rollback();
                        AppendTrace(e.Message);
                    }
                }
            }

            //Удалить обработанное из очереди на обработку
            if (isSuccess)
                DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Обработка очередного пакета для типа ПЗ
        /// </summary>
        /// <param name="webRequestId">ID запроса на обработку</param>
        private static void ProcessNextPackage_4_PTC(int webRequestId)
        {
            using (var db = new IPOContext())
            {
                //Получить запрос к обработке
                WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);

                //Отправить пакет и распознать ответ
                if (Send_P4_InventoryTransferCompleted(wrToSend.PsoId, out string outErr) && string.IsNullOrEmpty(outErr))
                {
                    // On success the PSO is marked _160, and the progress reaches its last step.
                    var psoToSetTransfer = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == wrToSend.PsoId);
                    psoToSetTransfer.SetStatus(PsoStatusKind._160_АвтОтпрУспешЗавершСлужбой);
                    UpdatePsoSentProgress(db, wrToSend.PsoId, 0);
                }

                else
                {
                    // On failure the request is marked _30 and the PSO is marked _120.
                    ProcessFailedRequest(db, webRequestId);
                    var pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == wrToSend.PsoId);
                    pso.SetStatus(PsoStatusKind._120_АвтОтпрПриостСлужбой);
                }

                // Saved before the request is deleted. The deletion that follows runs on both
                // outcomes, so a failed PTC is not queued again.
                db.SaveChanges();
            }

            //Удалить обработанное из очереди на обработку
            DeleteWebRequest(webRequestId);
        }

        /// <summary>
        /// Обработка очередного пакета для типа ЗС
        /// </summary>
        /// <param name="webRequestId">ID запроса на обработку</param>
        private static void ProcessNextPackage_5_STS(int webRequestId)
        {
            try
            {
                using (var db = new IPOContext())
                {
                    //Получить запрос к обработке
                    WEB_REQUEST wrToSend = db.WEB_REQUESTS.First(x => x.Id == webRequestId);

                    int psoId = wrToSend.PsoId;

                    //Отправить пакет и распознать ответ
                    Send_P5_StatusInventory(db, wrToSend.PsoId, out bool processSize);
                    // processSize is set only for an ACCEPTED reply. In that case
                    // Send_P5_StatusInventory has already saved its changes before ProcessSize
                    // opens its own context.
                    if (processSize)
                        ProcessSize(psoId);
                }
            }
            catch (Exception e)
            {
                // Errors are only logged. The request is deleted after this block in both cases.
                AppendTrace(e.GetRootMessage());
            }

            //Удалить обработанное из очереди на обработку
            DeleteWebRequest(webRequestId);
        }

        #endregion

        #region Send Packages

        /// <summary>
        /// Проверка пользователя на использование сервисов АИС.
        /// </summary>
        /// <returns>Используется ли АИС.</returns>
        private static bool IsVaisAllowed()
        {
            try
            {
                // The database owner account never sends: false is returned without raising a
                // state event. The same happens when there is no current user.
                if (DatabaseLogic.CurrentUser != null && !DatabaseLogic.CurrentUserIsDbOwner)
                {
                    using (var db = new IPOContext(1))
                    {
                        int currentUserId = DatabaseLogic.CurrentUser.Id;
                        // VAIS is read fresh from IPO_USERS on each check, not from the cached
                        // CurrentUser, so switching it off takes effect on the next pass.
                        bool[] vAISArray = db.IPO_USERS.Where(u => u.Id == currentUserId).Select(u => u.VAIS).ToArray();

                        if (vAISArray.Length == 0)
                            return false;

                        // Work or Wait is raised on every check, including when the value has not
                        // changed.
                        SenderStateKind kind = vAISArray[0] ? SenderStateKind.Work : SenderStateKind.Wait;
                        OnSenderStateChanged?.Invoke(null, new OnSenderStateChangedEventArgs(kind));
                        return vAISArray[0];
                    }
                }
            }
            catch (Exception e)
            {
                AppendTrace(e.GetRootMessage());
            }

            return false;
        }

        /// <summary>
        /// Применить идентификатор учреждения в АИС.
        /// </summary>
        /// <returns>Получен ли идентификатор.</returns>
        private static bool ApplyExternalSysId()
        {
            // The id is cached in the static field after the first non-empty read. An empty or
            // missing value is looked up again on each call, so a new registration is seen without
            // a restart.
            if (string.IsNullOrEmpty(_externalSysId))
            {
                using (var db = new IPOContext(1))
                {
                    _externalSysId = db.SEDINAIS_ITEMS.FirstOrDefault()?.SedIdFromAis;
                }
            }

            return !string.IsNullOrEmpty(_externalSysId);
        }

        /// <summary>
		/// Взять идентификаторы заявок на обработку.
		/// </summary>
		/// <returns>Перечень идентификаторов заявок на отправку.</returns>
		private static int[] GetRequestsToSendIds()
        {
            // Starts empty, so a failed query returns no work to the loop instead of throwing.
            int[] webRequestIds = new int[0];

            try
            {
                using (var db = new IPOContext(1))
                {
                    //Взять запросы для формирования пакетов
                    var webRequestsToSend =
                        from x in db.WEB_REQUESTS
                        where x.Status == RequestStatus._10_ОжидаетОтправки
                        select x;

                    var webRequestsToSendList = webRequestsToSend.ToList();
                    webRequestIds = webRequestsToSendList.Select(x => x.Id).ToArray();

                    //Установить статусы обрабатываемым запросам
                    webRequestsToSendList.ForEach(x => x.Status = RequestStatus._20_ВзятВРаботу);

                    // Rows are marked _20 before any sending, so a claimed request is not picked
                    // up again while it is in progress. Its handler later deletes it or gives it
                    // another status.
                    db.SaveChanges();
                }
            }
            catch (Exception e)
            {
                AppendTrace(e.GetRootMessage());
            }

            return webRequestIds;
        }

        /// <summary>
        /// Отправка пакета регистрации организации.
        /// </summary>
        public static void Send_P0_RegistrationOrganization()
        {
            // The fields start empty, so the emptiness check below catches any value the database
            // did not supply.
            string sedIdFromIpoRaw = string.Empty;
            string orgName = string.Empty;
            string unp = string.Empty;
            string unpf = string.Empty;
            SEDINAIS_ITEM existingIsnInfo;
            LICENSE_ITEM licenseInfo;


            try
            {
                using (var db = new IPOContext(1))
                {
                    existingIsnInfo = db.SEDINAIS_ITEMS.FirstOrDefault();
                    // An existing registration row supplies its SedIdFromIpo. Otherwise a fixed
                    // constant is used.
                    if (existingIsnInfo != null)
                        sedIdFromIpoRaw = existingIsnInfo.SedIdFromIpo;
                    else
                        sedIdFromIpoRaw = "358FE4E6-92EA-458E-964F-AB99494637F2";

                    // First throws when the licence table is empty. The catch below logs the
                    // exception and rethrows it.
                    licenseInfo = db.LICENCE_ITEMS.First();
                    if (licenseInfo != null)
                    {
                        orgName = licenseInfo.OrgName;
                        unp = licenseInfo.UNP;
                        unpf = licenseInfo.UNPF;
                    }
                }
            }
            catch (Exception e)
            {
                AppendTrace(e.Message);
                throw e;
            }

            try
            {
                // If any field is empty, a message is shown and the method returns without
                // sending. ProcessNextPackage_0_Reg still deletes the registration request, so it
                // has to be queued again through AddRegPacketInRequest.
                if (string.IsNullOrEmpty(sedIdFromIpoRaw) ||
                    string.IsNullOrEmpty(orgName) ||
                    string.IsNullOrEmpty(unp) ||
                    string.IsNullOrEmpty(unpf))
                {
                    ShowInfo("Не заполнены поля для пакета.", header: "Отправка пакета регистрации");
                    return;
                }

                string sentPackageRegDate = string.Empty;
                string sentPackageRegId = string.Empty;

                //Отправить пакет и распознать ответ
                var responseObject = AisSender.Send_RegistrationOrganization(
                                                    sedIdFromIpoRaw,
                                                    orgName,
                                                    unp,
                                                    unpf,
                                                    out sentPackageRegDate,
                                                    out sentPackageRegId);

                var information = responseObject?.ListInformation?.FirstOrDefault();

                // Only the first information item is checked, and only error code 000 counts as
                // success.
                if (information != null && information.errorcode == "000") //Если ответ есть
                {
                    //Сохранить данные для взаимодействия
                    using (var db = new IPOContext(1))
                    {
                        var regInfo = db.SEDINAIS_ITEMS.FirstOrDefault();

                        // A row is written only when none exists. If one is already present,
                        // nothing is updated, yet AfterSuccessRegistration is still raised below.
                        if (regInfo == null)
                        {
                            regInfo = new SEDINAIS_ITEM();

                            db.SEDINAIS_ITEMS.Add(regInfo);

                            // Установка нового номера фонда если до этого он был '-1'
                            if ((DatabaseLogic.FundNumberFromAis == null || DatabaseLogic.FundNumberFromAis == @"-1") && 
                                information.fundNumber != null && information.fundNumber != -1)
                            {
                                // The shared fund number is replaced only when it was null or "-1"
                                // and the reply carries a value other than null or -1.
                                DatabaseLogic.FundNumberFromAis = information.fundNumber.ToString();
                            }

                            regInfo.FundNumber = information.fundNumber.ToString();
                            regInfo.SedIdFromIpo = sedIdFromIpoRaw;
                            regInfo.SedIdFromAis = information.idSystem;
                            // Guid.Parse throws on text that is not a GUID. The exception is
                            // logged and rethrown, and the row added above is never saved because
                            // SaveChanges comes later.
                            regInfo.RegRequestId = Guid.Parse(sentPackageRegId);
                            // Интерфейс сервиса на отдачу: regDate=2020-08-20 12:30:15
                            if (DateTime.TryParse(sentPackageRegDate, out DateTime dt))
                                regInfo.RegRequestTs = dt;
                            regInfo.RegResponseId = Guid.Parse(responseObject.idpackage);
                            // If TryParse fails, the matching timestamp is simply left unset.
                            if (DateTime.TryParse(responseObject.dateoftransmission, out DateTime aisSedResponseTs))
                                regInfo.RegResponseTs = aisSedResponseTs;

                            db.SaveChanges();

                            // Caching the id here lets ApplyExternalSysId succeed on the next
                            // request without reading the database again.
                            _externalSysId = regInfo.SedIdFromAis;
                        }
                    }

                    AfterSuccessRegistration?.Invoke(null, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                AppendTrace(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Отроавить пакет приема описи.
        /// </summary>
        /// <param name="psoId">Идентификатор ПС.</param>
        /// <param name="outErrors">Выходная строка сообщения об ошибках.</param>
        /// <returns>Успешность отправки.</returns>
        public static bool Send_P1_AcceptanceInventory(int psoId, out string outErrors)
        {
            Guid tempPacketId;
            bool isSuccessForAll = false;
            outErrors = null;
            Guid pkgIdReceived = Guid.Empty;

            using (var db = new IPOContext())
            {
                // First throws for an unknown psoId. This method has no catch, so the exception
                // reaches the caller.
                var pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");

                byte[] pso_bin = pso.ActualXml.IpoFile.FileContent.Content;

                var psoBinEds = pso.ActualXml.IpoFile.Edses.FirstOrDefault();

                // The PSO's actual XML file must carry at least one signature. The first one is
                // sent with the file bytes, together with its date and signer details.
                if (psoBinEds == null)
                {
                    outErrors = "ПСО должна быть подписана.";
                    return false;
                }

                var delos = db.DELO_LIST_ITEMS.Where(x => x.Pso != null && x.Pso.Id == pso.Id).ToList();

                // Each case needs a non-deleted inner inventory, and one whose file type is
                // InnInvXml must also be signed. The first case that fails returns false before
                // any status change, history record or send.
                foreach (var delo in delos)
                {
                    var innInvXml = delo.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);

                    if (innInvXml == null)
                    {
                        outErrors = $"Актуальная опись дела '{delo.NumberIndex}' не найдена.";
                        return false;
                    }

                    if (innInvXml.GeneratedIpoFile.FileType == IpoFileTypeKind.InnInvXml)
                    {
                        if (!innInvXml.GeneratedIpoFile.Edses.Any())
                        {
                            outErrors = $"У описи дела '{delo.NumberIndex}' отсутствует ЭЦП.";
                            return false;
                        }
                    }
                }

                // Status _110 is set only after all checks pass. It is written together with the
                // other changes by the SaveChanges near the end.
                pso.SetStatus(PsoStatusKind._110_ИдетАвтОтпрПакетов);

                //Сохранить историю редактирования
                var psoHistory = AddSendElement_1_PsoXml(pso);

                //Отправить пакет и получить ответ
                var externalSysPackage = AisSender.Send_AcceptanceInventory(
                                                _externalSysId, pso_bin,

                                                psoBinEds.EdsContent,
                                                psoBinEds.EdsDate,
                                                psoBinEds.SignerFIO,
                                                psoBinEds.SignerPosition,
                                                pso?.Id, pso?.ActualXml?.Id, psoHistory,
                                                out tempPacketId);

                // A null reply marks the PSO _120 and returns false. The request id is still
                // stored below.
                if (externalSysPackage != null)
                {
                    if (externalSysPackage.ListInformation.All(x => x.errorcode == "000"))
                    {
                        isSuccessForAll = true;
                    }

                    foreach (informationItem ii in externalSysPackage.ListInformation)
                    {
                        if (ii.errorcode == "000")
                        {
                            // The PSO's own entry is recognised by an extIndex equal to its
                            // NumberIndex. Its invIndex is stored on the PSO and on its actual
                            // XML, and the VO, PTC and status steps all require that AIS_invIndex.
                            if (ii.extIndex == pso.NumberIndex.ToString() && !string.IsNullOrEmpty(ii.invIndex))
                            {
                                aisIndex = ii.invIndex;
                                pso.AIS_invIndex = ii.invIndex;
                                pso.ActualXml.AIS_invIndex = ii.invIndex;
                            }

                            if (!string.IsNullOrEmpty(ii.akIndex))
                            {
                                // Case entries are matched by NumberIndex, ignoring case. The
                                // akIndex is stored on both the case and its DeloXml, and the VO
                                // and EO packages read it from the case.
                                var correspondingState = delos.FirstOrDefault(x => x.NumberIndex.Equals(ii.extIndex, StringComparison.OrdinalIgnoreCase));
                                if (correspondingState != null)
                                {
                                    correspondingState.AIS_akIndex = ii.akIndex;
                                    correspondingState.DeloXml.AIS_akIndex = ii.akIndex;
                                    correspondingState.SetStatus(DeloItemStatusKind.УспешнОтправПакетПСОсXmlДляДела, true);
                                }
                            }
                        }
                        else
                        {
                            // A case whose entry has an error code gets the error status. Entries
                            // that match no case are ignored.
                            var correspondingState = delos.FirstOrDefault(x => x.NumberIndex.Equals(ii.extIndex, StringComparison.OrdinalIgnoreCase));
                            if (correspondingState != null)
                            {
                                correspondingState.SetStatus(DeloItemStatusKind.ОшибкаПриОтправПакетаПСОсXmlДляДела, true);
                            }
                        }
                    }

                    if (externalSysPackage != null)
                    {
                        // Any code other than 000 marks the whole PSO _120 and joins the non-empty
                        // error texts with "; ". Indexes already stored from the good entries are
                        // kept. When every code is 000, or the list is empty, the PSO is protected
                        // and the send counts as a success.
                        if (externalSysPackage.ListInformation.Any(x => x.errorcode != "000"))
                        {
                            pso.SetStatus(PsoStatusKind._120_АвтОтпрПриостСлужбой);
                            outErrors = String.Join("; ", externalSysPackage.ListInformation.Where(x => !string.IsNullOrEmpty(x.errortext)).Select(x => x.errortext));
                            isSuccessForAll = false;
                        }
                        else
                        {
                            pso.IsProtected = true;
                            isSuccessForAll = true;
                        }
                    }
                    else
                    {
                        pso.SetStatus(PsoStatusKind._120_АвтОтпрПриостСлужбой);
                        isSuccessForAll = false;
                    }
                }
                else
                {
                    pso.SetStatus(PsoStatusKind._120_АвтОтпрПриостСлужбой);
                    isSuccessForAll = false;
                }

                // The request id is stored whether or not the send succeeded; the next steps
                // read it from the actual XML.
                pso.RequestId = tempPacketId;
                pso.ActualXml.RequestId = tempPacketId;

                pkgIdReceived = tempPacketId;

                // One SaveChanges writes the status, the indexes, the protection flag and the
                // request id together.
                db.SaveChanges();

                AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");
            }

            return isSuccessForAll;
        }

        /// <summary>
        /// Отправить пакет ВО для выбранного ПС.
        /// </summary>
        /// <param name="psoId">Идентификатор ПС.</param>
        /// <param name="outErrors">Выходная строка сообщения об ошибках.</param>
        /// <returns>Успешность отправки.</returns>
        public static bool Send_P2_InnerInventory(int psoId, out string outErrors)
        {
            bool retVal = false;
            outErrors = null;

            try
            {
                //Получить данные на вход
                using (var db = new IPOContext())
                {
                    var doInventoriesOfSelectedPso = new List<innerInventory>();

                    var pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                    // Requires the invIndex stored by a successful PSO send. Without it the method
                    // returns false before sending anything.
                    if (string.IsNullOrEmpty(pso.AIS_invIndex))
                    {
                        outErrors = "Для данной ВО ещё не был отправлен пакет ПСО.";
                        return false;
                    }

                    AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета ВО для ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");

                    var delos = db.DELO_LIST_ITEMS.Where(x => x.Pso != null && x.Pso.Id == pso.Id).ToList();

                    foreach (var delo in delos)
                    {
                        var innInvXml = delo.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);

                        byte[] doInventoryEntity = null;
                        DateTime doInventoryEntityEsDateTime = DateTime.Now;
                        string doInventoryEntityEsFio = string.Empty;
                        string doInventoryEntityEsPosition = string.Empty;

                        // Only a signed file of type InnInvXml is accepted. Its first signature
                        // supplies the signature bytes, time, signer name and position; any other
                        // case returns false for the whole PSO.
                        if (innInvXml.GeneratedIpoFile.FileType == IpoFileTypeKind.InnInvXml && innInvXml.GeneratedIpoFile.Edses.Any())
                        {
                            var currDeloInnInvEds = innInvXml.GeneratedIpoFile.Edses.First();
                            doInventoryEntity = currDeloInnInvEds.EdsContent;
                            doInventoryEntityEsDateTime = currDeloInnInvEds.EdsDate;
                            doInventoryEntityEsFio = currDeloInnInvEds.SignerFIO;
                            doInventoryEntityEsPosition = currDeloInnInvEds.SignerPosition;
                        }
                        else
                        {
                            outErrors = "Внутренняя опись не подписана.";
                            return false;
                        }

                        //Сохранить готовый content из XML-описи во временный документ для того, чтобы в нём же подменять значения кавычек на специальные символы для корректной передачи в АИС
                        string filePathOfTempXmlDoc = Path.Combine(AppFolders.Folder_TEMP, $"innInvXmlDoc_{Guid.NewGuid()}.xml");
                        // The XML bytes are written to a uniquely named temp file, and
                        // GetContentFromFile reads them back as the Document content.
                        File.WriteAllBytes(filePathOfTempXmlDoc, innInvXml.GeneratedIpoFile.FileContent.Content);

                        var currentInnerInventory = new innerInventory()
                        {
                            ArchiveKeepingId = Convert.ToInt64(delo.AIS_akIndex),
                            Document = GetContentFromFile(filePathOfTempXmlDoc),
                            Signature = doInventoryEntity,
                            SignatureTime = doInventoryEntityEsDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                            OrgApprovePerson = new orgApprovePerson()
                            {
                                Name = doInventoryEntityEsFio,
                                Position = doInventoryEntityEsPosition
                            }
                        };

                        doInventoriesOfSelectedPso.Add(currentInnerInventory);

                    }

                    //Сохранить во внутреннюю историю редактирования (Форма 170) версию, которая отсылается в АИС
                    List<int> psoHistory = AddSendElement_2_VoXml(pso);

                    //Отправить пакет, и получить ответ
                    var externalSysPackage = AisSender.Send_InnerInventory(_externalSysId,
                                                                           doInventoriesOfSelectedPso.ToArray(),
                                                                           pso.ActualXml.RequestId.Value,
                                                                           pso?.Id, pso?.ActualXml?.Id, psoHistory);

                    if (externalSysPackage != null)
                    {
                        // Failure here needs every information item to carry a code other than
                        // 000, so one item with 000 makes the send a success. An empty list counts
                        // as failure, because All is true when there are no items. The PSO step is
                        // stricter: one bad code is enough to fail.
                        if (externalSysPackage.ListInformation.All(x => x.errorcode != "000"))
                        {
                            pso.SetStatus(PsoStatusKind._120_АвтОтпрПриостСлужбой);
                            outErrors = String.Join("; ", externalSysPackage.ListInformation.Where(x => !string.IsNullOrEmpty(x.errortext)).Select(x => x.errortext));
                            retVal = false;
                        }
                        else
                        {
                            retVal = true;
                        }
                    }
                    else
                    {
                        pso.SetStatus(PsoStatusKind._120_АвтОтпрПриостСлужбой);
                        retVal = false;
                    }

                    // Saves only the _120 status set on failure. The history elements were already
                    // saved by AddSendElement_2_VoXml.
                    db.SaveChanges();

                    AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет ВО для ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");
                }


            }
            catch (Exception e)
            {
                // Any exception becomes the error text and the method returns false. That includes
                // a null RequestId on the actual XML when Value is read.
                outErrors = e.Message;
                return false;
            }

            return retVal;
        }

        /// <summary>
        /// Отправить пакет ЭД для выбранного ПС.
        /// </summary>
        /// <returns>Успешность отправки.</returns>
        private static bool Send_P3_ElectronicObject_Auto(int psoId, int deloId, int docXmlId, int numInPso, out int? sentPackageId, out string outError)
        {
            // Counts attachments and numbers their content ids: the document XML is 1, and each
            // attached file takes the next number.
            int filesCountInSendedPackage = 0;

            bool result = false;
            sentPackageId = null;
            outError = null;

            using (var db = new IPOContext())
            {
                var sendList = new List<WEB_SENT_PACKAGE_ELEMENT>();

                // First throws when no AIS settings row exists. Nothing here catches it, so
                // ProcessNextPackage_3_EO's catch logs it and rolls back.
                var aisParams = db.AIS_ITEMS.First();
                string[] sigsKindsToSend = aisParams.SignsKindsToSendInEoPackageArray;

                // An empty setting falls back to the two default sign kinds, so the signature
                // filter below never runs with an empty list.
                if (sigsKindsToSend.Length == 0)
                    sigsKindsToSend = new string[] { AppVariables.SK_НеОпределен, AppVariables.SK_Утверждающая };

                var pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                var submittedDocXml = db.DOC_XML_ITEMS.FirstOrDefault(x => x.Id == docXmlId);

                if (submittedDocXml == null)
                {
                    outError = "Не найден XML документ дела.";
                    return false;
                }

                string akIndex = db.DELO_LIST_ITEMS.First(x => x.Id == deloId).AIS_akIndex;

                // Without the akIndex from the PSO step, there is no ArchiveKeepingId to send, so
                // the method stops with an error.
                if (akIndex == null)
                {
                    outError = "Не сформирован пакет 'Документы', не найден ID дела в АИС.";
                    return false;
                }

                var deloItem = db.DELO_LIST_ITEMS.First(x => x.Id == deloId);

                AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета ЭД для ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}. Дело: {deloItem.NumberIndex} номер в ПСО: {deloItem.IndexInInventory}");

                // One GUID identifies the package; it appears upper case in the XML and is also
                // used to record the request and match the reply. A second GUID names this batch's
                // attachment ids.
                var newPacketIdEo = Guid.NewGuid();
                string requestIdEo = newPacketIdEo.ToString().ToUpper();

                DateTime requestDtEo = DateTime.Now;

                string elEntityDocsBatch = Guid.NewGuid().ToString().ToUpper();

                var elEntityXmlDocsToUploadAtFtp = new Dictionary<string, string>();

                string lastElEntityXmlDocCid = String.Empty;

                // Quotes in the system name become &quot; because the name is written inside an
                // attribute value.
                string externalSystemName = AppVariables.SysName.Replace("\"", "&quot;");

                var sb = new StringBuilder();

                // The SOAP envelope is built as text. Each attachment appears as an xop:Include
                // whose cid must equal the Content-ID of a multipart part added later.
                sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?>");
                sb.Append(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">");
                sb.Append("<s:Header/>");
                sb.Append(@"<s:Body xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">");
                sb.Append(@"<SavePackageEO xmlns=""http://norvoro.net/projets/archive"">");
                sb.Append($@"<Package dateoftransmission=""{requestDtEo:yyyy-MM-dd HH:mm:ss}"" entry=""Пакет документов"" idpackage=""{requestIdEo}"" type=""ELECTRONIC_OBJECT"">");
                sb.Append("<PackageBody>");
                sb.Append($@"<System sysid=""{_externalSysId}"" sysname=""{externalSystemName}"" sysversion=""{AppVariables.SysVersionForPackets}"" url=""url""/>");
                sb.Append("<ElectronicObjectList>");
                sb.Append("<ElectronicObjectDocument>");
                sb.Append($@"<ArchiveKeepingId>{akIndex}</ArchiveKeepingId>");
                sb.Append("<Document>");

                filesCountInSendedPackage++;

                // The counter prefix plus a new GUID keeps temp file names unique, even when two
                // document files have the same name.
                FileInfo docXmlToUploadAtFtp = new FileInfo(Path.Combine(AppFolders.Folder_TEMP, $@"{filesCountInSendedPackage}_{Guid.NewGuid()}_{submittedDocXml.GeneratedIpoFile.FullFileName}"));

                File.WriteAllBytes(docXmlToUploadAtFtp.FullName, submittedDocXml.GeneratedIpoFile.FileContent.Content);

                lastElEntityXmlDocCid = $@"http://tempuri.org/{filesCountInSendedPackage}/{elEntityDocsBatch}";

                sb.Append($@"<xop:Include xmlns:xop=""http://www.w3.org/2004/08/xop/include"" href=""cid:{lastElEntityXmlDocCid}""/>");

                // Maps each cid to the local file whose bytes become that attachment part.
                elEntityXmlDocsToUploadAtFtp.Add(lastElEntityXmlDocCid, docXmlToUploadAtFtp.FullName);

                sb.Append("</Document>");
                sb.Append($@"<DocumentHash>{submittedDocXml.GeneratedIpoFile.Hash}</DocumentHash>");
                // This element is saved just before the HTTP call. Its id is then passed to
                // ProcessRequest_ByManual as the send history of this package.
                var newSentPackageElementDoc = new WEB_SENT_PACKAGE_ELEMENT()
                {
                    NumberInPackage = 1,
                    XmlPSO = pso.ActualXml,
                    XmlDelo = db.DELO_LIST_ITEMS.FirstOrDefault(x => x.Id == deloId)?.DeloXml,
                    XmlInnInv = db.DELO_LIST_ITEMS.FirstOrDefault(x => x.Id == deloId)?.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted),
                    XmlDoc = submittedDocXml
                };

                sendList.Add(newSentPackageElementDoc);

                sb.Append("<Files>");

                // Two RC lookups are made: the safe one supplies register data and the signature
                // files, and the raw one supplies the file list with contents. Only a null from
                // the safe lookup stops the send here.
                EdRcOut docFilesRcXml = SolteTia.TelleNor.ApiQueriesCustom.GetRcSafe(submittedDocXml.SedIsn, out string msg);

                var currentDeloRk = EdDelo.EosLogic.GetRc(submittedDocXml.SedIsn);

                if (docFilesRcXml == null)
                {
                    outError = $"Не отправлен пакет 'Документы': {msg}";
                    return false;
                }

                SenderLogger.Instance.Write($"Отправляется документ - дело: {deloItem.NumberIndex}; порядковый номер в ВО: {submittedDocXml.NumberInKeeping}; isn: {submittedDocXml.SedIsn}; заголовок '{submittedDocXml.Title}'", nameof(Send_P3_ElectronicObject_Auto));

                // Files are processed in DocumentHashNumber order. A document file is matched by
                // Isn in the raw RC's file list; a signature file is matched among the signatures
                // of the safe RC's files.
                foreach (DOC_FILE docFileDb in submittedDocXml.DocFiles.OrderBy(x => x.DocumentHashNumber))
                {
                    bool isFound = false;

                    //Если файл - основной
                    if (docFileDb.FileKind == DocFileKind.Файл_Документа)
                    {
                        for (int i = 0; i < currentDeloRk.FilesCnt; i++)
                        {
                            //Если найден документ в РК по ISN, добавить этот документ в список файлов на пересылку
                            if (docFileDb.SedIsn == currentDeloRk.Files[i].Isn)
                            {
                                isFound = true;

                                // Each file is extracted into its own new folder, so the first
                                // file found there is this file's content.
                                string copyOfAddedFilePath = Path.Combine(AppFolders.Folder_RCFILES, System.Guid.NewGuid().ToString());
                                Directory.CreateDirectory(copyOfAddedFilePath);
                                int counter = 0;

                                string newRcFilePath = null;
                                // A DBNull content fails at once. Otherwise, after each Prepare an
                                // empty folder triggers a 1-second wait and another try, up to 20
                                // times. That gives about 20 s before the package fails with a
                                // not-found error.
                                while (true)
                                {
                                    if (currentDeloRk.Files[i].Contents is DBNull)
                                    {
                                        SenderLogger.Instance.Write($"Нет доступа к файлу {currentDeloRk.Files[i].Descript} из РК №{docFilesRcXml.RegNum} от {docFilesRcXml.DocDate}", nameof(Send_P3_ElectronicObject_Auto));
                                        outError = $"Нет доступа к файлу {currentDeloRk.Files[i].Descript} из РК №{docFilesRcXml.RegNum} от {docFilesRcXml.DocDate}";
                                        return false;
                                    }

                                    currentDeloRk.Files[i].Contents.Prepare(copyOfAddedFilePath);
                                    string[] fileNames = Directory.GetFiles(copyOfAddedFilePath);
                                    if (fileNames.Length == 0)
                                    {
                                        Thread.Sleep(1000);
                                        counter++;
                                        if (counter < 20)
                                        {
                                            continue;
                                        }

                                        SenderLogger.Instance.Write($"Файл не найден '{currentDeloRk.Files[i].Descript}'");
                                        outError = $"Файл не найден '{currentDeloRk.Files[i].Descript}'";
                                        return false;
                                    }

                                    newRcFilePath = fileNames[0];
                                    break;
                                }

                                sb.Append(@"<File>");
                                sb.Append($@"<FileName>{System.Security.SecurityElement.Escape(docFileDb.Name)}</FileName>");
                                sb.Append($@"<Volume>{docFileDb.Volume}</Volume>");
                                sb.Append($@"<Hash>{docFileDb.HashCode}</Hash>");
                                sb.Append($@"<DocumentHashNumber>{docFileDb.DocumentHashNumber}</DocumentHashNumber>");
                                sb.Append($@"<CreateTs>{docFileDb.CreateTs:yyyy-MM-dd HH:mm:ss}</CreateTs>");
                                // The hash of the extracted file must equal the stored HashCode.
                                // Content that changed since the hash was recorded therefore stops
                                // the whole package, and the change is traced.
                                string rcFileHash = EdCryptoW.BeltCalculator.CalcBeltOfFile(newRcFilePath);
                                if (rcFileHash != docFileDb.HashCode)
                                {
                                    outError = $"Хеш файла '{docFileDb.Name}' из РК № {docFilesRcXml.RegNum} от {docFilesRcXml.DocDate} не соответствует выгруженному из СЭД.";

                                    TraceLogger.Instance.Write($"Файл '{docFileDb.Name}' (isn: {docFileDb.SedIsn}) из РК № {docFilesRcXml.RegNum} от {docFilesRcXml.DocDate}\r\n" +
                                                      $"хеш предыдущий: '{docFileDb.HashCode}'\r\n" +
                                                      $"хеш обновленый: '{rcFileHash}'");
                                    return false;
                                }

                                sb.Append("<Source>");

                                filesCountInSendedPackage++;

                                lastElEntityXmlDocCid = $@"http://tempuri.org/{filesCountInSendedPackage}/{elEntityDocsBatch}";

                                sb.Append($@"<xop:Include xmlns:xop=""http://www.w3.org/2004/08/xop/include"" href=""cid:{lastElEntityXmlDocCid}""/>");

                                elEntityXmlDocsToUploadAtFtp.Add(lastElEntityXmlDocCid, newRcFilePath);

                                sb.Append("</Source>");

                                // A signature is kept only when its SignKind is in the allowed
                                // list (ignoring case), the RC signature with the same Isn has
                                // exactly that kind name, and the saved file contains no PKCS7
                                // data.
                                if (docFileDb.Edses != null)
                                {
                                    sb.Append("<DigitalSignatures>");

                                    var fileEdses = docFileDb.Edses.Where(x => sigsKindsToSend.Any(y => y.Equals(x.SignKind, StringComparison.OrdinalIgnoreCase)));

                                    foreach (var fileEds in fileEdses)
                                    {
                                        foreach (var rcFileEds in currentDeloRk.Files[i].EDS)
                                        {
                                            if (rcFileEds.Isn == fileEds.FileEdsIsn)
                                            {
                                                if (rcFileEds.SignKind.Name != fileEds.SignKind)
                                                {
                                                    continue;
                                                }

                                                string rcFileEdsPath = Path.Combine(AppFolders.Folder_RCFILES, $"{Guid.NewGuid().ToString().ToUpper()}.sig");
                                                rcFileEds.SaveToFile(rcFileEdsPath);

                                                // The saved .sig file goes through
                                                // CheckSigContentAndConvertToBase64 before its text
                                                // is read into the Signature element.
                                                SignUtils.CheckSigContentAndConvertToBase64(rcFileEdsPath, true);

                                                if (SignUtils.IsSigContainsPkcs7Data(rcFileEdsPath))
                                                {
                                                    continue;
                                                }

                                                sb.Append("<DigitalSignature>");
                                                sb.Append("<Signature>");
                                                sb.Append(File.ReadAllText(rcFileEdsPath));
                                                sb.Append("</Signature>");

                                                // SignDate is an object. When it is not a DateTime,
                                                // the document's SourceApproveTs is written as the
                                                // timestamp instead.
                                                object signDate = rcFileEds.SignDate;

                                                if (signDate is DateTime rcSignTimestamp)
                                                    sb.Append($"<SignatureTs>{rcSignTimestamp:yyyy-MM-dd HH:mm:ss}</SignatureTs>");
                                                else
                                                    sb.Append($"<SignatureTs>{submittedDocXml.SourceApproveTs:yyyy-MM-dd HH:mm:ss}</SignatureTs>");
                                                sb.Append("</DigitalSignature>");
                                            }
                                        }
                                    }

                                    sb.Append("</DigitalSignatures>");
                                }

                                sb.Append(@"</File>");
                            }
                        }

                        // A document file with no matching RC file aborts the package and names
                        // the case, the file and the RC.
                        if (!isFound)
                        {
                            outError = $"Дело {deloItem.NumberIndex}, Файл '{docFileDb.Name}' (isn {docFileDb.SedIsn}) " +
                                       $"не найден в РК № {docFilesRcXml.RegNum} от {docFilesRcXml.DocDate.ToShortDateString()} (isn {docFilesRcXml.Isn}).";
                            return false;
                        }
                    }

                    // A signature file is searched across all files of the RC by signature Isn. It
                    // is saved, converted and hash-checked like a document file, then attached as
                    // its own File entry without DigitalSignatures. A signature file that matches
                    // nothing is skipped without an error.
                    if (docFileDb.FileKind == DocFileKind.Файл_Подписи)
                    {
                        foreach (EdFile item in docFilesRcXml.Files)
                        {
                            foreach (EdEds ap in item.EDSes)
                            {
                                if (docFileDb.SedIsn == ap.Isn)
                                {
                                    string path = Path.Combine(AppFolders.Folder_RCFILES, $"{Guid.NewGuid().ToString().ToUpper()}.sig");
                                    bool isExpired = false;
                                    ap.SaveToFile(path, ref isExpired);

                                    SignUtils.CheckSigContentAndConvertToBase64(path, true);

                                    sb.Append(@"<File>");
                                    sb.Append($@"<FileName>{System.Security.SecurityElement.Escape(docFileDb.Name)}</FileName>");
                                    sb.Append($@"<Volume>{docFileDb.Volume}</Volume>");
                                    sb.Append($@"<Hash>{docFileDb.HashCode}</Hash>");
                                    sb.Append($@"<DocumentHashNumber>{docFileDb.DocumentHashNumber}</DocumentHashNumber>");
                                    sb.Append($@"<CreateTs>{docFileDb.CreateTs:yyyy-MM-dd HH:mm:ss}</CreateTs>");
                                    string hash = EdCryptoW.BeltCalculator.CalcBeltOfFile(path);
                                    if (hash != docFileDb.HashCode)
                                    {
                                        outError = $"Хеш файла '{docFileDb.Name}' из РК № {docFilesRcXml.RegNum} от {docFilesRcXml.DocDate} не соответствует выгруженному из СЭД.";

                                        TraceLogger.Instance.Write($"Файл '{docFileDb.Name}' (isn: {docFileDb.SedIsn}) из РК № {docFilesRcXml.RegNum} от {docFilesRcXml.DocDate}\r\n" +
                                                          $"хеш предыдущий: '{docFileDb.HashCode}'\r\n" +
                                                          $"хеш обновленый: '{hash}'");

                                        return false;
                                    }

                                    sb.Append("<Source>");

                                    filesCountInSendedPackage++;

                                    lastElEntityXmlDocCid = $@"http://tempuri.org/{filesCountInSendedPackage}/{elEntityDocsBatch}";

                                    sb.Append($@"<xop:Include xmlns:xop=""http://www.w3.org/2004/08/xop/include"" href=""cid:{lastElEntityXmlDocCid}""/>");

                                    elEntityXmlDocsToUploadAtFtp.Add(lastElEntityXmlDocCid, path);

                                    sb.Append("</Source>");
                                    sb.Append(@"</File>");
                                }
                            }
                        }
                    }
                }

                sb.Append("</Files>");
                sb.Append("</ElectronicObjectDocument>");
                sb.Append("</ElectronicObjectList>");
                sb.Append("</PackageBody>");
                sb.Append("</Package>");
                sb.Append("</SavePackageEO>");
                sb.Append("</s:Body>");
                sb.Append("</s:Envelope>");

                // Формирование запроса
                var serviceApiUrl = new Uri(aisParams.URL_WebService);

                var httpRequestEo = new HttpRequestMessage(HttpMethod.Post, serviceApiUrl);

                // The multipart boundary embeds a new GUID and the final attachment count. For
                // example, a document XML with two files gives id=3.
                var publicBatchId = $"----uuid:{Guid.NewGuid().ToString().ToLower()}+id={filesCountInSendedPackage}";
                MultipartContent content = new MultipartContent("Related", publicBatchId);

                var soapContent = new StringContent(sb.ToString(), Encoding.UTF8);
                // The SOAP part takes content id 0, and attachments start at 1, so the ids never
                // clash.
                soapContent.Headers.Add("Content-ID", "<http://tempuri.org/0>");
                soapContent.Headers.Add("Content-Transfer-Encoding", "8bit");
                content.Add(soapContent);

                foreach (KeyValuePair<string, string> cidDocPathPair in elEntityXmlDocsToUploadAtFtp)
                {
                    // Every attachment file is checked for existence before anything is recorded
                    // or sent.
                    if (!File.Exists(cidDocPathPair.Value))
                    {
                        outError = $"Пакет документы: файл '{cidDocPathPair.Value}' не найден.";
                        return false;
                    }

                    var docContent = new StreamContent(File.OpenRead(cidDocPathPair.Value));
                    docContent.Headers.Add("Content-ID", cidDocPathPair.Key);
                    content.Add(docContent);
                }

                httpRequestEo.Content = content;

                //Отправка
                using (var httpClient = new HttpClient())
                {
                    // A 60-minute timeout replaces the HttpClient default.
                    httpClient.Timeout = TimeSpan.FromMinutes(60);
                    try
                    {
                        string sentPackageContent = sb.ToString();
                        //В базу добавляется информация о пакете
                        db.WEB_SENT_PACKAGES_ELEMENTS.AddRange(sendList);
                        // The package elements are saved before the HTTP call, so their generated
                        // ids exist for ProcessRequest_ByManual on either outcome.
                        db.SaveChanges();

                        SenderLogger.Instance.Write($"Отправка пакета {requestIdEo}", nameof(Send_P3_ElectronicObject_Auto));

                        // Result blocks this background thread. ResponseHeadersRead returns once
                        // the headers arrive, and the body is read afterwards.
                        var aisSedHttpResponseMessage = httpClient.SendAsync(httpRequestEo, HttpCompletionOption.ResponseHeadersRead).Result;

                        var aisSedResponseTs = DateTime.Now;

                        // NzeyArLogic is told about the request as soon as any HTTP response
                        // arrives, whether it reports success or not.
                        NzeyArLogic.FillAfterRequest(submittedDocXml.SedIsn, requestDtEo, requestIdEo);

                        //Занести данные о ОФП
                        List<int> sendElementsIds = sendList.Select(x => x.Id).ToList();

                        string aisIpoHttpResponse = aisSedHttpResponseMessage.Content.ReadAsStringAsync().Result;

                        if (aisSedHttpResponseMessage.IsSuccessStatusCode)
                        {
                            int recpackId = 0;
                            // Records the sent package against the PSO's RequestId and the element
                            // ids, and returns its id. The EO step then links that id to the plan
                            // item.
                            RequestProcessor.ProcessRequest_ByManual(newPacketIdEo, requestDtEo, pso.ActualXml?.RequestId, pso?.Id, pso?.ActualXml?.Id, sentPackageContent, null, sendElementsIds,
                                        out sentPackageId);

                            //Обработка ответа, сохранение сообщений в БД.
                            bool rc = ResponseProcessor.ProcessEoResponse(aisIpoHttpResponse, newPacketIdEo, aisSedResponseTs,
                                                                          out recpackId);

                            // A false result from ProcessEoResponse means the reply carried
                            // errors. The package stays recorded, but the document counts as not
                            // sent.
                            if (!rc) //Если при обработке ответа возникли ошибки-замечания, прервать
                            {
                                outError = "Отправка прервана. Пакет содержит ошибки.";
                                result = false;
                            }
                            else
                            {
                                /************************************************************/
                                //Сохранить информацию о результате отправки

                                result = true;

                                //Загрузка информации об ответе на пакет
                                try
                                {
                                    // The reply details are extras: any failure while applying
                                    // them is logged, and the send still counts as a success.
                                    var recvPacket = db.WEB_RECEIVED_PACKAGES.FirstOrDefault(x => x.Id == recpackId);
                                    if (recvPacket != null && recvPacket.InfoItems != null)
                                    {
                                        var packInfoAnswer = recvPacket.InfoItems.FirstOrDefault();

                                        if (packInfoAnswer != null)
                                        {
                                            NzeyArLogic.FillAfterResponse(docFilesRcXml, aisSedResponseTs, requestIdEo,
                                                                          packInfoAnswer.AkIndexDelo, packInfoAnswer.EoIndexDoc, packInfoAnswer.ErrorCode, packInfoAnswer.ErrorText,
                                                                          packInfoAnswer.ExtIndexDoc,
                                                                          deloItem.NumberIndex, deloItem.OpenTs.Year);

                                            // The add-prop and the keeping number are updated only
                                            // when the RC already has the Nzey document add-prop.
                                            // The async setter is waited on so it finishes before
                                            // the method continues.
                                            if (SolteTia.TelleNor.AddPropsUtils.IsRcContainsAddProp(docFilesRcXml, SolteTia.TelleNor.AddPropsUtils.AP_NzeyIdDocument))
                                            {
                                                Task.Run(() => SolteTia.TelleNor.AddPropsUtils.SetApValueAsync(docFilesRcXml.Isn, "Nzey_Id_Document", packInfoAnswer.EoIndexDoc, DataTypeKind.String)).GetAwaiter().GetResult();

                                                EdDelo.StoredProcs.EDIT_AR(submittedDocXml.SedIsn, "NumInKeep", null, submittedDocXml.NumberInKeeping.ToString());
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    SenderLogger.Instance.Write(e);
                                }
                            }
                        }
                        else
                        {
                            // For a non-success status, the text between <faultstring> and
                            // </faultstring> becomes the error; for example, "<faultstring>Bad
                            // id</faultstring>" yields "Bad id". If the closing tag is missing,
                            // IndexOf returns -1, Substring throws, and the fallback message is
                            // used.
                            string result_error = "";
                            try
                            {
                                string faultstring_start = "<faultstring>";
                                string faultstring_end = "</faultstring>";

                                result_error = aisIpoHttpResponse.Substring(0, aisIpoHttpResponse.IndexOf(faultstring_end));
                                result_error = result_error.Substring(result_error.IndexOf(faultstring_start) + faultstring_start.Length);
                                outError = result_error;

                            }
                            catch (Exception e)
                            {
                                result_error = $"Не удалось разобрать - {e.GetRootMessage()}.";
                                outError = result_error;
                            }

                            // The failed exchange is still recorded, this time with the raw
                            // response text.
                            RequestProcessor.ProcessRequest_ByManual(newPacketIdEo, requestDtEo, pso.ActualXml.RequestId, pso?.Id, pso?.ActualXml?.Id, sentPackageContent, aisIpoHttpResponse, sendElementsIds,
                                    out sentPackageId);
                            result = false;
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions from recording, sending or parsing set the error text and
                        // make the result false. The element rows saved above are kept.
                        outError = e.GetRootMessage();
                        result = false;
                    }
                }

                AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет ЭД для ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");
            }

            return result;
        }

        /// <summary>
        /// Приём/отправка пакета ПЗ - успешное завершение передачи.
        /// </summary>
        /// <param name="psoId">ID ПСО в локальной (клиентской) базе СП</param>
        /// <param name="denyMsg">Сообщение об отказе</param>
        /// <returns>Успешность отправки.</returns>
        public static bool Send_P4_InventoryTransferCompleted(int psoId, out string denyMsg)
        {
            denyMsg = null;
            PSO_LIST_ITEM pso;

            // Отправляем
            // ════════════════════════════════════════════════════════════
            try
            {
                using (var db = new IPOContext())
                {
                    pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                    AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета завершения передачи ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");

                    // Requires the invIndex from a successful PSO send. Otherwise the method
                    // returns false with a deny message and sends nothing.
                    if (string.IsNullOrEmpty(pso.AIS_invIndex))
                    {
                        AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}, не отправлялась.");
                        denyMsg = $"ПСО '{pso.NumberIndex}' не отправлялась.";
                        return false;
                    }

                    // The AIS inventory id is parsed from AIS_invIndex. A non-numeric value
                    // throws, and the message is returned as denyMsg.
                    var aisIdsOfInvToSend = new long[] { Convert.ToInt64(pso.AIS_invIndex) };

                    // Only an exception can make this call count as a failure. The method returns
                    // true once the call completes.
                    AisSender.Send_InventoriesTransferCompleted(_externalSysId,
                                                                aisIdsOfInvToSend,
                                                                pso.ActualXml.RequestId.Value,
                                                                pso?.Id, pso?.ActualXml?.Id);

                    AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет завершения передачи ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");
                }
            }
            catch (Exception e)
            {
                denyMsg = e.GetRootMessage();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Отправить пакет запроса статуса ВО.
        /// </summary>
        /// <param name="psoId">ID ПСО в локальной (клиентской) базе СП</param>
        public static void Send_P5_StatusInventory(IPOContext db, int psoId, out bool processSize)
        {
            processSize = false;
            var pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

            // Применить идентификатор учреждения в АИС
            bool rc = ApplyExternalSysId();
            // Each early exit writes its reason to the PSO note and saves, leaving processSize
            // false.
            if (!rc)
            {
                pso.Note = "Необходимо пройти регистрацию.";
                db.SaveChanges();
                return;
            }

            //Текущий ПСО (актуальный XML) не должен быть пустым
            if (pso.ActualXml == null)
            {
                pso.Note = "Отсутствует актуальный XML для ПСО. Запрос статуса ПСО в АИС невозможен.";
                db.SaveChanges();
                return;
            }

            //Если ещё не отослана или не получен пакет info, нельзя запрашивать ВО
            if (string.IsNullOrEmpty(pso.AIS_invIndex))
            {
                AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}, не отправлялась.");
                pso.Note = $"<{DateTime.Now}: ПСО '{pso.NumberIndex}' в АИС не передавалась. Проверка статуса ПСО невозможна./>";
                // Status cannot be checked for a PSO that was never transferred. It is reset to
                // its signed XML and unprotected so it can be sent again.
                pso.SetStatus(PsoStatusKind._020_XmlДляПСОПодпЭЦП);
                pso.IsProtected = false;
                if (pso.ActualXml != null)
                    pso.ActualXml.IsProtected = false;

                db.SaveChanges();
                return;
            }

            AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправка пакета запроса статуса ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");

            var respPackage =
                    AisSender.Send_GetAcceptanceInventoryStatus(_externalSysId,
                                                                Convert.ToInt64(pso.AIS_invIndex),
                                                                pso.ActualXml.RequestId,
                                                                pso.Id, pso.ActualXml.Id);

            AppendTrace($"{DatabaseLogic.CurrentUser.FIO}: Отправлен пакет запроса статуса ПСО '{pso.NumberIndex}' за {pso.Year} год, {pso.StoreAttribute.GetDescription()}.");

            // A null reply returns without saving and without changing the PSO.
            if (respPackage == null)
                return;

            // The reply is applied only when its inventory id matches this PSO's AIS_invIndex. Any
            // status other than the three below changes nothing before the save.
            if (respPackage.Inventory != null && respPackage.Inventory.InventoryId.ToString() == pso.AIS_invIndex)
            {
                switch (respPackage.Inventory.Status)
                {
                    case "FORMED": //Сформирован
                        pso.SetStatus(PsoStatusKind._200_СтатусПСОвАИССформирована);
                        break;
                    case "ACCEPTED": //Принят
                        pso.SetStatus(PsoStatusKind._220_СтатусПСОвАИСПринята);
                        // Only ACCEPTED asks the caller to add the PSO's sizes to the AIS totals.
                        processSize = true;
                        NzeyArLogic.FillOnAcceptedOrRejected(pso, PsoAisStatusKind.ACCEPTED,
                                                             respPackage.dateoftransmission, respPackage.idpackage);
                        break;
                    case "REJECTED": //Отклонен
                        //В статус ПС записать RJCT
                        pso.SetStatus(PsoStatusKind._210_СтатусПСОвАИСОтклонена);
                        // A rejected PSO shows progress 0 of 1. Its protection is updated with the
                        // rejected kind, and the AIS comment is added to its note.
                        pso.SentProgressTotal = 1;
                        pso.SentProgressValue = 0;
                        //В запись ПС в Доставках в Примечания записать Комментарий приложенный в пакете
                        pso.UpdateIsProtected(SetProtectedKind.ОписьОтклонена);
                        pso.AppendNote("ПСО отклонена: " + respPackage.Inventory.Comment);
                        NzeyArLogic.FillOnAcceptedOrRejected(pso, PsoAisStatusKind.REJECTED,
                                                             respPackage.dateoftransmission, respPackage.idpackage);
                        break;
                }
            }

            db.SaveChanges();
        }

        /// <summary>
        /// Adds the volume and file count of one accepted PSO to the running totals on the AIS
        /// settings row, at most once per PSO XML.
        /// </summary>
        public static void ProcessSize(int psoId)
        {
            using (var db = new IPOContext())
            {
                PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);

                // Uses the PSO XML that carries the same AIS_invIndex as the PSO; the PSO step
                // stored that value on both.
                var psoXml = pso.ActualXmls.FirstOrDefault(x => x.AIS_invIndex == pso.AIS_invIndex);

                // Add_size works as a once-only flag. It is cleared in the same save as the
                // totals, so repeated ACCEPTED replies do not add the sizes again.
                if (psoXml != null && psoXml.Add_size)
                {
                    var deloXml =
                                from x in db.DELO_XML_ITEMS
                                where x.PsoXml != null && x.PsoXml.Id == psoXml.Id
                                select x;

                    // Totals come from the DELO_XML rows of this PSO XML. Example: cases with
                    // VolumeED 300 and 200 and a stored IPO_FileSize of 1000 leave 1500.
                    long volumeED = deloXml.Sum(x => x.VolumeED);

                    int amountFile = deloXml.Sum(x => x.AmountFile);

                    var aisitem = db.AIS_ITEMS.FirstOrDefault();

                    // A missing settings row is created, so the totals have somewhere to be
                    // stored.
                    if (aisitem == null)
                    {
                        aisitem = new AIS_ITEM();
                        db.AIS_ITEMS.Add(aisitem);
                    }

                    aisitem.IPO_FileSize = aisitem.IPO_FileSize + volumeED;
                    aisitem.IPO_FileCount = aisitem.IPO_FileCount + amountFile;

                    // Установить сброс флага только когда все процесс отправки пакетов пройдет успешно
                    psoXml.Add_size = false;

                    db.SaveChanges();
                }
            }
         }

        #endregion

        #region Helpers

        /// <summary>
        /// Читает содержимое файла по относительному пути в ByteArray
        /// </summary>
        /// <param name="pathToXmlFile">Путь к файлу, lowerCamelCase</param>
        /// <returns>Содержимое файла.</returns>
        private static byte[] GetContentFromFile(string pathToXmlFile)
        {
            var fileContents = File.ReadAllBytes(pathToXmlFile);

            // Encoding to Base64 and decoding again gives back the same bytes, so the result
            // equals the file's contents.
            var docTxt = Convert.ToBase64String(fileContents);
            var bytes = Convert.FromBase64String(docTxt);

            // free
            fileContents = new byte[] { };
            docTxt = "";
            docTxt = null;

            return bytes;
        }

        /// <summary>
        /// Применить размер пакета для отправки и количество документов за раз
        /// </summary>
        private static void ApplyDocPacketSize()
        {
            using (var db = new IPOContext())
            {
                // Package_Size replaces the default only when a settings row exists.
                AIS_ITEM aIS_Item = db.AIS_ITEMS.FirstOrDefault();
                if (aIS_Item !=null)
                      _docPacketSize = aIS_Item.Package_Size;
            }
        }

        /// <summary>
        /// Обработать ошибку выполнения запроса
        /// </summary>
        /// <param name="db">Контекст базы данных.</param>
        /// <param name="webRequestId">ID запроса.</param>
        private static void ProcessFailedRequest(IPOContext db, int webRequestId)
        {
            //Получить запрос, вызвавший ошибку
            WEB_REQUEST failedRequest = db.WEB_REQUESTS.FirstOrDefault(x => x.Id == webRequestId);

            // The failed request is kept with status _30, which GetRequestsToSendIds never claims.
            // Pending pause requests with the same IDXmlPSO are removed in the same save.
            if (failedRequest != null)
            {
            //Установить статус Error
                failedRequest.Status = RequestStatus._30_ПриостановленСлужбой;

                //Получить остальные запросы у той же ПСО
                var otherRequests = db.WEB_REQUESTS.Where(x => x.IDXmlPSO == failedRequest.IDXmlPSO && x.Status == RequestStatus._50_ЗапросНаПриостановку);

                //Удалить найденные
                db.WEB_REQUESTS.RemoveRange(otherRequests);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Get number of documents to send in loop
        /// </summary>
        /// <param name="psoId">PSO X</param>
        /// <returns>Number of documents.</returns>
        private static int GetPacketsCount(int psoId)
        {
            // Counts the same documents that ProcessNextPackage_2_VO turns into plan items: those
            // in each case's non-deleted inner inventory. Example: cases with 2 and 3 documents
            // give 5.
            int docsCnt = 0;
            using (var db = new IPOContext())
            {
                PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == psoId);
                var delos = db.DELO_LIST_ITEMS.Where(x => x.Pso != null && x.Pso.Id == pso.Id).OrderBy(x => x.IndexInInventory).ToList();
                foreach (var delo in delos)
                {
                    var innInvXml = delo.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);

                    var xmlDocs = innInvXml?.DocXmls?.OrderBy(x => x.NumberInKeeping)?.ToList();

                    if (xmlDocs != null)
                    {
                        foreach (var xmlDoc in xmlDocs)
                            docsCnt++;
                    }
                }
            }

            return docsCnt;
        }

        /// <summary>
        /// Добавить запрос на отправку пакета регистрации.
        /// </summary>
        /// <param name="needInform">Оповещать ли.</param>
		public static void AddRegPacketInRequest(out bool needInform)
        {
            needInform = false;

            using (var db = new IPOContext(1))
            {
                // Only a pending (_10) registration request blocks a new one, so at most one waits
                // in the queue. needInform is true only when a row was added.
                WEB_REQUEST reg = db.WEB_REQUESTS.FirstOrDefault(x => x.PackageType == PackageType.ПакетРегистрации && x.Status == RequestStatus._10_ОжидаетОтправки);

                if (reg == null)
                {
                    WEB_REQUEST regRequest = new WEB_REQUEST();
                    // Registration requests carry -1 for both PSO ids, because they belong to no
                    // PSO.
                    regRequest.IDXmlPSO = -1;
                    regRequest.PsoId = -1;
                    regRequest.PackageType = PackageType.ПакетРегистрации;
                    regRequest.Status = RequestStatus._10_ОжидаетОтправки;
                    db.WEB_REQUESTS.Add(regRequest);
                    db.SaveChanges();
                    needInform = true;
                }
            }
        }

        /// <summary>
        /// Добавить (или получить) ИД элемента истории отправки (и версии описи).
        /// </summary>
        /// <param name="psoSrc">Исходный объект ПС.</param>
        /// <returns>Идентификатор элемента истории отправки.</returns>
        private static List<int> AddSendElement_1_PsoXml(PSO_LIST_ITEM psoSrc)
        {
            var psoHistory = new List<int>();

            // Adds one element per case in inventory order, each saved in its own short context to
            // get its id. A case without DeloXml, or a PSO without an actual XML, adds nothing.
            foreach (var delo in psoSrc.Delos.OrderBy(x => x.IndexInInventory))
            {
                using (var db = new IPOContext(1))
                {
                    var psoFromDb = db.PSO_LIST_ITEMS.First(x => x.Id == psoSrc.Id);

                    if (psoSrc.ActualXml != null && delo.DeloXml != null)
                    {
                        // NumberInPackage takes the case's IndexInInventory, and Value throws when
                        // that is null.
                        var packageElement = new WEB_SENT_PACKAGE_ELEMENT()
                        {
                            NumberInPackage = delo.IndexInInventory.Value,
                            XmlPSO = db.PSO_XML_ITEMS.First(x => x.Id == psoSrc.ActualXml.Id),
                            XmlDelo = db.DELO_XML_ITEMS.First(x => x.Id == delo.DeloXml.Id),
                        };

                        db.WEB_SENT_PACKAGES_ELEMENTS.Add(packageElement);
                        db.SaveChanges();
                        psoHistory.Add(packageElement.Id);
                    }
                }
            }

            return psoHistory;
        }

        /// <summary>
        /// Добавить (или получить) ИД элемента истории отправки (и версии описи).
        /// </summary>
        /// <param name="psoSrc">Исходный объект ПС.</param>
        /// <returns>Идентификатор элемента истории отправки.</returns>
        private static List<int> AddSendElement_2_VoXml(PSO_LIST_ITEM psoSrc)
        {
            var psoHistory = new List<int>();

            foreach (var delo in psoSrc.Delos.OrderBy(x => x.IndexInInventory))
            {
                using (var db = new IPOContext(1))
                {
                    var psoFromDb = db.PSO_LIST_ITEMS.First(x => x.Id == psoSrc.Id);
                    var deloFromDb = db.DELO_LIST_ITEMS.First(x => x.Id == delo.Id);
                    var delInnInvXml = deloFromDb.LinkedInnInvXml.FirstOrDefault(x => !x.IsDeleted);

                    // Unlike the PSO version, this adds an element for every case without checking
                    // for a DeloXml, and also links the case's non-deleted inner inventory.
                    var packageElement = new WEB_SENT_PACKAGE_ELEMENT()
                    {
                        NumberInPackage = delo.IndexInInventory.Value,
                        XmlPSO = db.PSO_XML_ITEMS.First(x => x.Id == psoSrc.ActualXml.Id),
                        XmlDelo = db.DELO_XML_ITEMS.First(x => x.Id == delo.DeloXml.Id),
                        XmlInnInv = delInnInvXml,
                    };

                    db.WEB_SENT_PACKAGES_ELEMENTS.Add(packageElement);
                    db.SaveChanges();
                    psoHistory.Add(packageElement.Id);
                }
            }

            return psoHistory;
        }
        #endregion
    }
}
