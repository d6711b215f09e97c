/*
 * Provides the single send path shared by every package type. SendRequest restamps the package,
 * calls the service, records the request, and then processes the response.
 */
namespace SolteTia
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using EdExtensions;
    using CommonUI;
    using Loggers;
    using WebService.IntegraService;

    public abstract class AisSenderBase : AisSenderBaseCreator
    {
        #region Methods

        /// <summary>
        /// A failing service call does not abort the method. The root message of the exception
        /// becomes netExeptionDescr, the request is still recorded, and the result stays null. With
        /// allowSend false, the service is not called but the package is still recorded. Errors
        /// from recording or response processing appear in an error dialog, and the method returns
        /// whatever result it has received by then.
        /// </summary>
        protected TA SendRequest<TQ, TA>(ref TQ packageToSend,
                  Func<TQ, TA> sendFunc, Guid? psoRequestId, int? psoId, int? psxId, List<int> sentElmIds, bool allowSend = true)
                  where TQ : abstractPackageRequest
                  where TA : abstractPackageResponse
        {
            TA result = default(TA);
            SenderLogger.Instance.Write($"Отправка пакета {packageToSend.type} - {packageToSend.idpackage}...", "SendRequest");
            try
            {

                // Restamping here makes the sent time reflect the moment of sending, not the
                // moment the package was built.
                packageToSend.dateoftransmission = ToPacketTs(DateTime.Now);

                string netExeptionDescr = null;
                if (allowSend)
                {
                    try
                    {
                        result = sendFunc(packageToSend);
                    }
                    catch (Exception exc)
                    {
                        netExeptionDescr = exc.GetRootMessage();
                        SenderLogger.Instance.Write($"Исключение при отправка пакета \'{packageToSend.type}\': {exc.GetRootMessage()}", "SendRequest");
                    }
                }


                RequestProcessor.ProcessRequest_ByService(packageToSend, psoRequestId, psoId, psxId, netExeptionDescr, sentElmIds);

                ResponseProcessor.ProcessResponseStandart(result, packageToSend.idpackage);
            }
            catch (Exception exc)
            {
                DialogFactory.ShowError(exc.GetRootMessage(), "Ошибка");
            }

            return result;
        }
        #endregion Methods

    }
}
